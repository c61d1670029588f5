/*
 * Fetches a per-map binary node catalogue in two steps: a version manifest names the catalogue
 * path, which is validated and then downloaded. Each result is kept in memory and persisted as
 * JSON, so a restart reuses the last good copy. A single semaphore serializes every Read, guarding
 * both the dictionary and the file writes. When fetching fails, the last cached copy is returned
 * marked stale rather than discarded.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Seltatra.Tools;
internal sealed class ResourceAtlas : IDisposable
{
    private readonly HttpClient client;
    private readonly string directory;
    /// <summary>
    /// Held for the whole of Read, so concurrent callers never touch the non-thread-safe dictionary
    /// or write the same file at once.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Dictionary<string, AtlasResponse> cache = new();
    internal ResourceAtlas(string directory, HttpClient? http = null)
    {
        this.directory = directory;
        // With redirects off, a 3xx reply fails EnsureSuccessStatusCode and is handled like any
        // other download failure. An injected client keeps its own settings.
        client = http ?? new(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = System.Net.DecompressionMethods.All });
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 SeltatraTools/0.40.59");
    }
    /// <summary>
    /// An unknown map throws before the gate is taken and outside Read's catch, so it reaches the
    /// caller.
    /// </summary>
    internal static string World(string map) => map switch { "verteron" => "World_L_A", "altgard" => "World_D_A", "abyss" => "Abyss_Reshanta_A", _ => throw new FormatException("Carte de récolte inconnue.") };
    /// <summary>
    /// Accepts only /nodes/&lt;world&gt;.&lt;32 lowercase hex&gt;.&lt;raw&gt;; anything else throws
    /// FormatException, which Read catches.
    /// </summary>
    internal static string ValidatePath(string world, string value) => Regex.IsMatch(value, "^/nodes/" + Regex.Escape(world) + "\\.[a-f0-9]{32}\\.raw$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)) ? value : throw new FormatException("Chemin de catalogue non reconnu.");
    private string PathFor(string map) => Path.Combine(directory, "resources-" + map + ".json");
    internal async Task<AtlasResponse> Read(string map, bool refresh = false)
    {
        string world = World(map);
        await gate.WaitAsync();
        try
        {
            // Reprend l'ultime catalogue persiste meme apres redemarrage.
            if (!cache.ContainsKey(map) && File.Exists(PathFor(map)))
            {
                try
                {
                    AtlasResponse? saved = JsonSerializer.Deserialize<AtlasResponse>(File.ReadAllText(PathFor(map)));
                    // Base64 of at most 8,000,000 downloaded bytes is about 10.67 million
                    // characters, so the 11,000,000 limit admits any copy Download could have
                    // produced.
                    if (saved is not null && saved.Available && saved.Bytes is not null && saved.Bytes.Length > 0 && saved.Map == map && saved.Bytes.Length < 11_000_000) cache[map] = saved;
                }
                catch (Exception caught) when (caught is IOException or JsonException) { }
            }
            // Cache memoire pendant 24 heures.
            if (!refresh && cache.TryGetValue(map, out AtlasResponse? cached) && DateTimeOffset.UtcNow - cached.FetchedAt is { } age && age < TimeSpan.FromHours(24)) return cached;
            using CancellationTokenSource deadline = new(TimeSpan.FromSeconds(25));
            // Both downloads share the 25-second deadline. Any listed exception falls back to the
            // cached copy or an unavailable reply.
            try
            {
                byte[] bytes = await Download("https://cdn.th.gl/aion2/version.json", 1_000_000, deadline.Token);
                using JsonDocument version = JsonDocument.Parse(bytes);
                // A missing key throws KeyNotFoundException and a non-string throws
                // InvalidOperationException. A null becomes "" and fails validation.
                string path = ValidatePath(world, version.RootElement.GetProperty("more").GetProperty("nodes").GetProperty(world).GetString() ?? "");
                byte[] data = await Download("https://cdn.th.gl/aion2" + path, 8_000_000, deadline.Token);
                // Leading-byte check that rejects an unexpected payload before it is cached or
                // saved.
                if (data.Length < 3 || data[0] != 216 || data[1] != 51) throw new FormatException("Catalogue de coordonnées non reconnu.");
                AtlasResponse reply = new(true, false, map, DateTimeOffset.UtcNow, Convert.ToBase64String(data), null);
                Directory.CreateDirectory(directory); string temporary = PathFor(map) + ".tmp";
                // Writing to a temporary file and then moving it over the target means a failed
                // write never leaves a partial file at the real path.
                File.WriteAllText(temporary, JsonSerializer.Serialize(reply)); File.Move(temporary, PathFor(map), true);
                // The cache is updated only after persisting, so a write failure leaves the
                // previous entry in place for the stale fallback.
                cache[map] = reply; return reply;
            }
            catch (Exception caught) when (caught is HttpRequestException or IOException or OperationCanceledException or JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
            {
                // Ne masque jamais le catalogue anterieur lorsque le referentiel distant echoue.
                return cache.TryGetValue(map, out AtlasResponse? saved) ? saved with { Stale = true, Error = "Catalogue conservé hors connexion." } : new(false, false, map, null, null, "Catalogue étendu indisponible. Les anciens points partiels restent affichés.");
            }
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Reads the headers first so a declared Content-Length over the limit is rejected before the
    /// body is read.
    /// </summary>
    private async Task<byte[]> Download(string url, int maximum, CancellationToken token)
    {
        using HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // A missing length compares as false, leaving the streamed count below to enforce the cap.
        if (response.Content.Headers.ContentLength > maximum) throw new FormatException("Catalogue trop volumineux.");
        using Stream stream = await response.Content.ReadAsStreamAsync(token);
        using MemoryStream memory = new();
        byte[] buffer = new byte[32768];
        for (int read; (read = await stream.ReadAsync(buffer, token)) > 0;)
        {
            // Checked before writing: with a 1,000,000 cap, 990,000 bytes held plus a 32,768-byte
            // read throws without buffering the excess.
            if (memory.Length + read > maximum) throw new FormatException("Catalogue trop volumineux.");
            memory.Write(buffer, 0, read);
        }
        return memory.ToArray();
    }
    /// <summary>
    /// Disposes the client even when it was supplied by the caller.
    /// </summary>
    public void Dispose() { client.Dispose(); gate.Dispose(); }
}
