/*
 * Builds a snapshot of the European server region and its optional faction-balance chart for
 * callers of ReadAsync. ReadAsync loads the disk cache while no fetch has succeeded, limits
 * network reads to one per 60 seconds unless forced, tries the JSON feed through Parse, then the
 * HTML page through ParseHtml. If both fail, it keeps the previous snapshot, marked stale, with
 * both error descriptions. Both parsers unpack encoded strings with Decode and pass them to Build,
 * which validates the server list and ages the result through WithAge.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Seltatra.Tools;

internal sealed record EuropeSnapshot(bool Available, bool Stale, DateTimeOffset? FetchedAt,
    JsonElement? Region, JsonElement? Balance, string Source, string Error, string? Transport = null);

internal sealed class EuropeStatus
{
    /// <summary>
    /// Repeating XOR key for Decode; the modulo index lets it cover payloads of any length.
    /// </summary>
    private static readonly byte[] Mask = [0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00];
    internal const string Source = "https://aion2.gaming.tools/server-status?region=EU";
    internal const string Feed = "https://aion2.gaming.tools/server-status/__data.json?region=EU&view=balance";
    private HttpClient http;
    /// <summary>
    /// Earliest time for the next network read. It is set before fetching, so a failed fetch is
    /// also throttled for 60 seconds.
    /// </summary>
    private DateTimeOffset next;
    private EuropeSnapshot snapshot;
    private readonly string? cache;
    public EuropeStatus(HttpClient client, string? directory = null)
    { http = client; snapshot = new(false, true, null, null, null, Source, null!); cache = directory is null ? null : Path.Combine(directory, "server-eu.json"); }
    internal async Task<EuropeSnapshot> ReadAsync(DateTimeOffset now, bool force = false)
    {
        // Cached data is always marked stale. A null result keeps the current snapshot, and IO or
        // JSON errors are ignored.
        if (snapshot.FetchedAt is null && cache is not null && File.Exists(cache))
        { try { snapshot = (JsonSerializer.Deserialize<EuropeSnapshot>(File.ReadAllText(cache), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? snapshot) with { Stale = true }; } catch (Exception readError) when (readError is IOException or JsonException) { } }
        // A call 30 seconds after the last fetch makes no network request; it only re-checks the
        // age of the current snapshot.
        if (!force && now < next) return WithAge(snapshot, now);
        next = now.AddSeconds(60);
        // Each attempt gets its own 12-second timeout.
        try { using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(12)); snapshot = Parse(await HomeNews.ReadPublicAsync(http, Feed, timeout.Token), now); }
        catch (Exception problem) when (FetchError(problem))
        {
            // The HTML fallback runs only for exceptions accepted by FetchError. Any other
            // exception reaches the caller.
            try { using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(12)); snapshot = ParseHtml(Encoding.UTF8.GetString((await HomeNews.ReadPublicAsync(http, Source + "&view=balance", timeout.Token)).Span), now); }
            catch (Exception fallback) when (FetchError(fallback)) { snapshot = snapshot with { Stale = true, Error = "Relevé Europe indisponible : " + Describe(problem) + " ; secours : " + Describe(fallback) + ". Utilisez Actualiser pour réessayer." }; }
        }
        snapshot = WithAge(snapshot, now);
        // Only available, fresh data is cached. It is written to a .tmp file and then moved over
        // the cache, so the cache is replaced in one step. Write failures are ignored.
        if (snapshot.Available && !snapshot.Stale && cache is not null)
        { try { string temp = cache + ".tmp"; File.WriteAllText(temp, JsonSerializer.Serialize(snapshot, new JsonSerializerOptions(JsonSerializerDefaults.Web))); File.Move(temp, cache, true); } catch (Exception problem) when (problem is IOException or UnauthorizedAccessException) { } }
        return snapshot;
    }
    /// <summary>
    /// Turns a fetch failure into the user-facing French text, including the HTTP status code when
    /// one is present.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        HttpRequestException http => http.StatusCode is { } code ? "HTTP " + (int)code : "connexion HTTPS impossible",
        OperationCanceledException => "délai dépassé (12 s)",
        JsonException or FormatException or KeyNotFoundException or InvalidOperationException => "format du relevé non reconnu",
        _ => ex.GetType().Name
    };
    /// <summary>
    /// Exceptions listed here lead to the fallback or to the stale-error snapshot instead of
    /// propagating.
    /// </summary>
    private static bool FetchError(Exception ex) => ex is HttpRequestException or IOException or OperationCanceledException or JsonException or FormatException or
        InvalidOperationException or KeyNotFoundException or IndexOutOfRangeException or ArgumentException or RegexMatchTimeoutException;
    /// <summary>
    /// Sets Stale when the region's lastChecked is more than three minutes before now. A missing or
    /// unreadable lastChecked leaves the value unchanged, and Stale is never cleared here.
    /// </summary>
    private static EuropeSnapshot WithAge(EuropeSnapshot value, DateTimeOffset now)
    { if (value.Region is { } region && region.TryGetProperty("lastChecked", out JsonElement checkedAt) && checkedAt.TryGetDateTimeOffset(out DateTimeOffset moment) && now - moment > TimeSpan.FromMinutes(3)) return value with { Stale = true }; return value; }
    internal static JsonElement Decode(string text)
    {
        // Rejects input over 1,048,576 characters before any decoding work.
        if (text.Length > 1_048_576) throw new FormatException("Données trop volumineuses.");
        // The text is Base64 with its characters in reverse order.
        char[] characters = text.ToCharArray(); Array.Reverse(characters);
        byte[] bytes = Convert.FromBase64CharArray(characters, 0, characters.Length);
        for (int i = 0; i < bytes.Length; ++i) bytes[i] ^= Mask[i % Mask.Length];
        using JsonDocument document = JsonDocument.Parse(bytes);
        // Clone keeps the element valid after the document is disposed.
        return document.RootElement.Clone();
    }
    internal static EuropeSnapshot Parse(ReadOnlyMemory<byte> bytes, DateTimeOffset now)
    {
        using JsonDocument document = JsonDocument.Parse(bytes);
        // Uses the first node whose data array starts with an object that has a payload property.
        foreach (JsonElement node in document.RootElement.GetProperty("nodes").EnumerateArray())
        {
            if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Array
                || data.GetArrayLength() == 0 || data[0].ValueKind != JsonValueKind.Object || !data[0].TryGetProperty("payload", out _)) continue;
            // payload is an index into the same data array. For example, payload 3 reads the
            // encoded string at data[3].
            JsonElement root = data[0], encodedPayload = data[root.GetProperty("payload").GetInt32()];
            JsonElement value = Decode(encodedPayload.GetString()!); JsonElement? balance = null;
            // Balance is optional; a missing, negative or non-string entry leaves it null.
            if (root.TryGetProperty("balance", out JsonElement balanceIndex) && balanceIndex.TryGetInt32(out int index) && index >= 0 && data[index].ValueKind == JsonValueKind.String)
                balance = Decode(data[index].GetString()!);
            return Build(value, balance, now, "json");
        }
        throw new FormatException("Flux Europe inconnu.");
    }
    internal static EuropeSnapshot ParseHtml(string html, DateTimeOffset now)
    {
        // Payload is required, while balance may be absent.
        string payload = field("payload") ?? throw new FormatException("Page sans relevé.");
        string? balance = field("balance");
        JsonElement value = Decode(payload); JsonElement? decodedBalance = balance is null ? null : Decode(balance);
        return Build(value, decodedBalance, now, "html");

        // Matches key: followed by a quoted string with escapes, within a one-second regex
        // timeout. JSON deserialisation then unescapes it.
        string? field(string key)
        { var match = Regex.Match(html, "\\b" + key + ":(\"(?:\\\\.|[^\"\\\\])*\")", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)); return match.Success ? JsonSerializer.Deserialize<string>(match.Groups[1].Value) : null; }
    }
    private static EuropeSnapshot Build(JsonElement data, JsonElement? balance, DateTimeOffset now, string transport)
    {
        // Single throws InvalidOperationException when there is no EU entry or more than one.
        JsonElement region = data.GetProperty("regions").EnumerateArray().Single(r => r.GetProperty("code").GetString() == "EU").Clone();
        JsonElement servers = region.GetProperty("servers");
        if (servers.GetArrayLength() is < 1 or > 100) throw new FormatException("Liste Europe invalide.");
        foreach (JsonElement server in servers.EnumerateArray())
        {
            // Server ids must lie between 1000 and 2999, names must have 1 to 79 characters, and
            // faction must be Elyos or Asmodian.
            if (server.GetProperty("serverId").GetInt32() is < 1000 or > 2999 || server.GetProperty("name").GetString() is not ({ Length: > 0 and < 80 })
                || server.GetProperty("faction").GetString() is not ("Elyos" or "Asmodian")) throw new FormatException("Serveur invalide.");
            // A load may be null. Otherwise it must be a finite number from 0 to 1.
            JsonElement load = server.GetProperty("load"); if (load.ValueKind != JsonValueKind.Null && (!load.TryGetDouble(out double value) || !double.IsFinite(value) || value is < 0 or > 1)) throw new FormatException("Charge invalide.");
        }
        JsonElement? chart = null;
        if (balance is JsonElement payload)
        {
            // Keeps only the pairs whose names start with EU:.
            var pairs = payload.GetProperty("pairs").EnumerateObject().Where(p => p.Name.StartsWith("EU:", StringComparison.Ordinal))
                .ToDictionary(p => p.Name, p => p.Value.Clone());
            chart = JsonSerializer.SerializeToElement(new { europe = payload.GetProperty("regions").TryGetProperty("EU", out JsonElement value) ? (JsonElement?)value.Clone() : null,
                pairs, period = payload.GetProperty("period").GetString(), periodHours = payload.GetProperty("periodHours").GetInt32() });
        }
        // Transport records which parser produced the snapshot.
        return WithAge(new(true, false, now, region, chart, Source, null!, transport), now);
    }
}
