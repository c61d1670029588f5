/*
 * Polls a per-server JSON feed of boss timers over HTTPS every five seconds, keeps the last
 * accepted snapshot, and passes response Date headers to the reference clock. The timer calls
 * Refresh, which reads the current server from the delegate and starts RefreshAsync without
 * awaiting it. The gate lock guards the snapshot, busy flag, requested server and retry deadline.
 * Parse turns confirmed field-boss slots into readings, and Snapshot hands the stored snapshot out
 * only for the server it was fetched for.
 */
using System.Text.Json;

namespace Seltatra.Tools;

/// <summary>Boss timers imported independently from the community HTTPS feed.</summary>
internal sealed class BossCommunityFeed : IDisposable
{
    private readonly HttpClient http;
    private readonly object gate = new();
    private readonly BossReferenceClock clock;
    private readonly TimeProvider time;
    private readonly Func<int> server;
    private readonly System.Threading.Timer timer;
    private BossCommunitySnapshot? snapshot;
    private int requestedServer;
    private bool busy;
    private bool disposed;
    /// <summary>
    /// Deadline in TimeProvider timestamp units before the same server may be fetched again.
    /// </summary>
    private long nextAttempt;

    internal BossCommunityFeed(BossReferenceClock clock, Func<int> server, HttpClient? http = null, TimeProvider? time = null, bool start = true)
    {
        this.clock = clock;
        this.server = server;
        this.time = time ?? TimeProvider.System;
        // An injected client is used as given; the default one does not follow redirects and gives
        // up after 10 seconds.
        this.http = http ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
        this.http.DefaultRequestHeaders.UserAgent.ParseAdd("SeltatraTools/0.40.68");
        // With start set, the first tick runs at once and then every 5000 ms; otherwise the timer
        // never fires.
        timer = new System.Threading.Timer(_ => Refresh(), null, start ? 0 : Timeout.Infinite, 5000);
    }

    /// <summary>
    /// Fire-and-forget: the task is discarded, so failures surface only through the stored
    /// snapshot.
    /// </summary>
    internal void Refresh() => _ = RefreshAsync(server());

    internal async Task RefreshAsync(int selected)
    {
        if (selected < 1301 || selected > 1399) { return; }
        lock (gate)
        {
            // Overlapping refreshes are dropped while one is busy; switching to another server
            // skips the retry deadline.
            if (disposed || busy || requestedServer == selected && time.GetTimestamp() < nextAttempt) { return; }
            busy = true;
            requestedServer = selected;
        }
        bool accepted = false;
        try
        {
            long sent = time.GetTimestamp();
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
            using HttpResponseMessage response = await http.GetAsync($"https://cdn.a2tools.app/feeds/boss-timers/{selected}.json", HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            long received = time.GetTimestamp();
            // The Date header is fed to the clock only when Age is absent or zero, and sent and
            // received bracket the round trip.
            if (response.IsSuccessStatusCode && response.Headers.Date is { } responseTime && (response.Headers.Age is not { } age || age.Ticks <= 0))
            {
                clock.Observe(responseTime, sent, received, true);
            }
            response.EnsureSuccessStatusCode();
            // The declared length is checked first, but the loop below repeats the limit because a
            // response may not declare one.
            if (response.Content.Headers.ContentLength > 256 * 1024) { throw new InvalidDataException("Réponse des timers trop volumineuse."); }
            await using Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using MemoryStream data = new();
            byte[] buffer = new byte[8192];
            int read;
            while ((read = await input.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) > 0)
            {
                if (data.Length + read > 256 * 1024) { throw new InvalidDataException("Réponse des timers trop volumineuse."); }
                data.Write(buffer, 0, read);
            }
            // Parsing runs outside the lock; only the assignment of the result is guarded.
            BossCommunitySnapshot observed = Parse(data.ToArray(), selected, clock.UtcNowMs);
            lock (gate)
            {
                snapshot = observed;
                accepted = true;
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or IOException or InvalidDataException or JsonException or ObjectDisposedException)
        {
            lock (gate)
            {
                // Earlier readings survive a failure only when they belong to the same server;
                // otherwise the snapshot is empty with zero times and carries the message.
                BossCommunitySnapshot? retain = snapshot?.Server == selected ? snapshot : null;
                snapshot = new BossCommunitySnapshot(selected, retain?.Readings ?? Array.Empty<BossReading>(), retain?.UpdatedMs ?? 0, retain?.ReceivedMs ?? 0, "Partage des boss indisponible ; les relevés locaux restent actifs.");
            }
        }
        finally
        {
            lock (gate)
            {
                // Example: at a frequency of 10,000,000 per second, success waits 100,000,000
                // ticks (10 s) and failure waits 600,000,000 ticks (60 s).
                nextAttempt = time.GetTimestamp() + (accepted ? 10 : 60) * time.TimestampFrequency;
                busy = false;
            }
        }
    }

    internal BossCommunitySnapshot? Snapshot(int selected)
    {
        lock (gate)
        {
            return snapshot?.Server == selected ? snapshot : null;
        }
    }

    internal static BossCommunitySnapshot Parse(ReadOnlyMemory<byte> bytes, int selected, long now)
    {
        using JsonDocument document = JsonDocument.Parse(bytes);
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !Int(root, "format", out long format) || format != 1 || !Int(root, "server", out long responseServer) || responseServer != selected || selected is < 1301 or > 1399 || !Int(root, "updated", out long updated))
        {
            throw new InvalidDataException("Serveur ou format des timers partagés incorrect.");
        }
        long updatedMs = Milliseconds(updated);
        // The feed time may be at most 30 s ahead of now and at most 48 hours (172,800,000 ms)
        // behind it.
        if (updatedMs <= 0 || updatedMs > now + 30000 || updatedMs < now - 172800000 || !root.TryGetProperty("bosses", out JsonElement bosses) || bosses.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Relevé partagé périmé ou incomplet.");
        }
        List<BossReading> readings = new();
        foreach (JsonProperty property in bosses.EnumerateObject())
        {
            // Keys are six digits: "101007" gives key/100 = 1010 and slot 7. Bad keys are
            // skipped, not treated as errors.
            if (!int.TryParse(property.Name, out int encoded) || encoded / 100 != BossKind.Field) { continue; }
            int slot = encoded % 100;
            if (slot is < 1 or > 24) { continue; }
            JsonElement slotValue = property.Value;
            // Unconfirmed slots or slots without a reportedAt number are ignored.
            if (slotValue.ValueKind != JsonValueKind.Object || !slotValue.TryGetProperty("confirmed", out JsonElement confirmed) || confirmed.ValueKind != JsonValueKind.True || !Int(slotValue, "reportedAt", out long reported)) { continue; }
            long reportedMs = Milliseconds(reported);
            if (reportedMs <= 0 || reportedMs > now + 30000 || reportedMs < now - 172800000 || !slotValue.TryGetProperty("state", out JsonElement state) || state.ValueKind != JsonValueKind.String) { continue; }
            bool up = state.GetString() == "up";
            if (!up && state.GetString() != "dead") { continue; }
            long respawnMs = 0;
            if (!up)
            {
                if (!Int(slotValue, "nextSpawn", out long next)) { continue; }
                respawnMs = Milliseconds(next);
                // A dead boss needs a positive nextSpawn no more than 48 hours ahead; a respawn
                // time already past is still accepted.
                if (respawnMs <= 0 || respawnMs > now + 172800000) { continue; }
            }
            readings.Add(new BossReading(selected, BossKind.Field, slot, up, respawnMs, reportedMs, null, null, "a2tools"));
        }
        // RefreshAsync catches this and turns it into a failure snapshot.
        if (readings.Count == 0) { throw new InvalidDataException("Aucun timer confirmé pour ce serveur."); }
        return new BossCommunitySnapshot(selected, readings.ToArray(), updatedMs, now, null);
    }

    private static bool Int(JsonElement value, string key, out long number)
    {
        number = 0;
        return value.TryGetProperty(key, out JsonElement element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out number);
    }

    /// <summary>
    /// Only second counts from 1,600,000,000 to 2,600,000,000 convert, e.g. 1,700,000,000 gives
    /// 1,700,000,000,000 ms; anything else gives 0, which callers reject.
    /// </summary>
    private static long Milliseconds(long seconds) => seconds is >= 1600000000 and <= 2600000000 ? seconds * 1000 : 0;

    public void Dispose()
    {
        // The client is disposed even when injected; a refresh in flight then fails with
        // ObjectDisposedException, which RefreshAsync catches.
        lock (gate)
        {
            disposed = true;
            timer.Dispose();
            http.Dispose();
        }
    }
}
