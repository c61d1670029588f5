/*
 * Fetches a population census embedded in a web page and a ranking feed, checks each one, and
 * reduces it to trimmed JSON. Each kind is cached in memory and in a JSON file. ReadAsync runs
 * under one lock: it loads the disk copy once, uses the entry's age to decide whether to refetch
 * through Get and the matching Parse method, limits fetch attempts per kind, and returns a copy. A
 * failed fetch keeps the last good data and marks it stale instead of throwing.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Seltatra.Tools;

internal sealed class ServerAnalytics : IDisposable
{
    readonly HttpClient client;
    readonly string cache;
    /// <summary>
    /// Serializes ReadAsync calls, so the dictionaries and cache files are touched by one caller at
    /// a time.
    /// </summary>
    readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Holds the last entry for each kind, shaped as data, fetchedAt and stale, plus error after a
    /// failed fetch.
    /// </summary>
    readonly Dictionary<string, JsonObject> memory = [];
    /// <summary>
    /// Holds the earliest time another network attempt is allowed for each kind.
    /// </summary>
    readonly Dictionary<string, DateTimeOffset> next = [];
    internal ServerAnalytics(string directory, HttpClient? http = null)
    {
        cache = Path.Combine(directory, "server-analytics");
        client = http ?? new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All }) { Timeout = TimeSpan.FromSeconds(25) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 SeltatraTools/0.40.68");
    }
    /// <summary>
    /// Reads the body as UTF-8 and throws FormatException once more than maximum bytes arrive. The
    /// byte count is checked while streaming as well as in Content-Length. The 25-second token also
    /// bounds the body read.
    /// </summary>
    async Task<string> Get(string url, int maximum = 24_000_000)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > maximum) throw new FormatException("Réponse trop volumineuse.");
        await using var input = await response.Content.ReadAsStreamAsync();
        using var output = new MemoryStream();
        var buffer = new byte[16384]; int read;
        while ((read = await input.ReadAsync(buffer, timeout.Token)) > 0)
        {
            if (output.Length + read > maximum) throw new FormatException("Réponse trop volumineuse.");
            await output.WriteAsync(buffer.AsMemory(0, read));
        }
        return System.Text.Encoding.UTF8.GetString(output.ToArray());
    }
    /// <summary>
    /// Extracts the JSON inside the pop-cls-data script element and rejects the whole page if any
    /// server fails validation.
    /// </summary>
    internal static JsonObject ParsePopulation(string html)
    {
        var match = Regex.Match(html, "<script[^>]*id=[\"']pop-cls-data[\"'][^>]*>(.*?)</script>", RegexOptions.IgnoreCase | RegexOptions.Singleline, TimeSpan.FromSeconds(1));
        if (!match.Success) throw new FormatException("Recensement JSON absent.");
        var data = JsonNode.Parse(match.Groups[1].Value)?.AsObject() ?? throw new FormatException();
        if (data["servers"] is not JsonArray servers || servers.Count is < 1 or > 300) throw new FormatException();
        string[] classes = ["gladiator", "templar", "assassin", "ranger", "sorcerer", "spiritmaster", "chanter", "cleric"];
        foreach (var node in servers)
        {
            string region = node?["r"]?.GetValue<string>() ?? "";
            if (region is not ("eu" or "nae" or "naw" or "la" or "as") || string.IsNullOrWhiteSpace(node?["name"]?.GetValue<string>())) throw new FormatException("Région non Global.");
            foreach (var cls in classes)
            {
                long? current = node?["n"]?[cls]?.GetValue<long>(), day = node?["n45"]?[cls]?.GetValue<long>();
                // For each of the eight classes, n must be between 0 and 10,000,000 and n45
                // between 0 and n; for example, n 500 with n45 600 throws.
                if (current is null or < 0 or > 10_000_000 || day is null or < 0 || day > current) throw new FormatException("Effectif invalide.");
            }
        }
        var stamp = Regex.Match(html, @"\b20\d{2}-\d{2}-\d{2}\b", RegexOptions.None, TimeSpan.FromSeconds(1));
        // DeepClone is needed because servers still belongs to the parsed document, and a node can
        // have only one parent.
        return new JsonObject { ["servers"] = servers.DeepClone(), ["sourceDate"] = stamp.Success ? stamp.Value : null, ["source"] = "https://aion2tierlist.com/population" };
    }
    /// <summary>
    /// Accepts only the expected schema, region, version and limit. It then merges the rows from
    /// each listed array that is present into one deduplicated list.
    /// </summary>
    internal static JsonObject ParseDps(string json)
    {
        var root = JsonNode.Parse(json)?.AsObject() ?? throw new FormatException();
        if (root["schema"]?.GetValue<string>() != "notmeter-global-ranking-regional-v2" || root["serviceRegion"]?.GetValue<string>() != "WW" || root["version"]?.GetValue<int>() != 2 || root["limit"]?.GetValue<int>() != 50 || root["rows"] is not JsonArray rows || rows.Count > 200000) throw new FormatException("Flux Global invalide.");
        var output = new JsonArray();
        var keys = new HashSet<string>();
        string[] sources = ["rows", "expandedServerRows", "additionalRows", "trainingDummyRows", "hardDungeonRows", "hardDungeonRowsV2", "hardDungeonRowsV3", "sanctuaryRows"];
        foreach (var row in sources.Where(key => root[key] is JsonArray).SelectMany(key => root[key]!.AsArray()))
        {
            string? region = row?["globalRegion"]?.GetValue<string>();
            // One row with an unknown region or period rejects the whole feed. A missing dps or
            // duration reads as 0 and is rejected below.
            if (region is not ("eu" or "nae" or "naw" or "la" or "as") || row?["period"]?.GetValue<string>() is not ("all" or "weekly")) throw new FormatException("Région ou période invalide.");
            double dps = row?["dps"]?.GetValue<double>() ?? 0, duration = row?["durationSeconds"]?.GetValue<double>() ?? 0;
            if (!double.IsFinite(dps) || dps <= 0 || !double.IsFinite(duration) || duration <= 0) throw new FormatException("DPS invalide.");
            // Two rows count as identical when these six fields have the same JSON text. Missing
            // fields join as empty, and the first row in source order is kept.
            string key = string.Join(":", new[] { "period", "bossKey", "serverId", "identityKey", "battleEnd", "dps" }.Select(k => row?[k]?.ToJsonString()));
            if (!keys.Add(key)) continue;
            // A name counts as masked when nameHidden is true or the name is three asterisks. A
            // masked name is replaced by a fixed label.
            bool hidden = row?["nameHidden"]?.GetValue<bool>() == true || row?["name"]?.GetValue<string>() == "***";
            var result = new JsonObject();
            foreach (var field in new[] { "period", "bossKey", "job", "serverId", "globalRegion", "battleEnd", "durationSeconds", "dps", "combatPower", "identityKey" })
                result[field] = row?[field]?.DeepClone();
            result["name"] = hidden ? "Personnage masqué" : row?["name"]?.GetValue<string>();
            result["nameHidden"] = hidden;
            output.Add(result);
        }
        return new JsonObject { ["rows"] = output, ["generatedAt"] = root["generatedAt"]?.DeepClone(), ["weekStart"] = root["weekStart"]?.DeepClone(), ["weekEnd"] = root["weekEnd"]?.DeepClone(), ["limit"] = 50, ["source"] = "https://notmeter.com/?view=ranking&region=ww" };
    }
    internal async Task<JsonObject> ReadAsync(string kind, bool force = false)
    {
        if (kind is not ("population" or "dps")) throw new ArgumentException(nameof(kind));
        await gate.WaitAsync();
        try
        {
            DateTimeOffset now = DateTimeOffset.UtcNow; string file = Path.Combine(cache, kind + ".json");
            // The disk copy is read only while memory holds nothing for this kind. Unreadable
            // files, and files without a data object, are ignored.
            if (!memory.ContainsKey(kind) && File.Exists(file))
            {
                try
                {
                    var saved = JsonNode.Parse(await File.ReadAllTextAsync(file))!.AsObject();
                    if (saved["data"] is JsonObject) memory[kind] = saved;
                }
                catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException) { }
            }
            memory.TryGetValue(kind, out var current);
            var last = current?["fetchedAt"]?.GetValue<DateTimeOffset>();
            var maxAge = kind == "population" ? TimeSpan.FromMinutes(30) : TimeSpan.FromMinutes(10);
            // Refreshes when the entry has never been fetched, is older than 30 minutes for
            // population or 10 for dps, or is forced and older than one minute. For example, a dps
            // entry 5 minutes old refreshes only when forced.
            if (last is null || now - last.Value > maxAge || (force && now - last.Value > TimeSpan.FromMinutes(1)))
            {
                if (!next.TryGetValue(kind, out var retry) || now >= retry)
                {
                    // This is set before the attempt, so either success or failure blocks another
                    // fetch of this kind for one minute.
                    next[kind] = now.AddMinutes(1);
                    try
                    {
                        JsonObject data;
                        if (kind == "population") data = ParsePopulation(await Get("https://aion2tierlist.com/population", 3_000_000));
                        else
                        {
                            // The small metadata file supplies pagesRoot, which must match the
                            // allowed pattern before the large file is requested from it.
                            string meta = await Get("https://notmeter.com/data/client/notmeter-ranking-latest.json", 10_000);
                            var metaNode = JsonNode.Parse(meta)!;
                            string root = metaNode["pagesRoot"]?.GetValue<string>() ?? "";
                            // L'adresse de redirection devient l'hôte autorisé pour le fichier volumineux.
                            if (!Regex.IsMatch(root, @"^https://not4you-dev\.github\.io/NotMeter-Cache/g/[a-f0-9]{16}$", RegexOptions.None, TimeSpan.FromSeconds(1))) throw new FormatException("Adresse du cache non autorisée.");
                            data = ParseDps(await Get(root + "/data/notmeter-global-ranking-regional-v2.json"));
                        }
                        var fresh = new JsonObject { ["data"] = data, ["fetchedAt"] = now, ["stale"] = false };
                        Directory.CreateDirectory(cache);
                        // Writing to a temporary file and then moving it over the old one avoids
                        // leaving a half-written cache file.
                        string temporary = file + ".tmp";
                        await File.WriteAllTextAsync(temporary, fresh.ToJsonString());
                        File.Move(temporary, file, true);
                        memory[kind] = current = fresh;
                    }
                    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or FormatException or JsonException or InvalidOperationException or IOException or UnauthorizedAccessException)
                    {
                        // The previous data stays in place with stale set and an error message.
                        // With no prior data, the entry holds only those two fields.
                        current ??= new JsonObject();
                        memory[kind] = current;
                        current["stale"] = true;
                        current["error"] = "Source temporairement indisponible. Les dernières données valides sont conservées.";
                    }
                }
            }
            current ??= new JsonObject();
            var result = current.DeepClone().AsObject();
            // A skipped or failed fetch leaves fetchedAt unchanged. An entry already past its
            // maximum age is then reported as stale, even if its stored flag says false.
            if (last is not null && now - last.Value > maxAge && result["fetchedAt"]?.GetValue<DateTimeOffset>() == last) result["stale"] = true;
            result["checkedAt"] = now;
            return result;
        }
        finally { gate.Release(); }
    }
    public void Dispose() { client.Dispose(); gate.Dispose(); }
}
