/*
 * Scrapes class averages and server population history from two public web pages, validates them
 * strictly, and caches each scope's result in memory and as a JSON file under the data directory.
 * The constructor turns a catalog file into the set of allowed EU server scopes. ReadAsync is the
 * entry point: a one-slot semaphore serializes it, and it either reuses a recent result or fetches
 * both pages at once through Get, ParseAverages and ParseHistory. TryFetch absorbs the failure of
 * either source, so the last good values stay and the result is flagged stale. Callers get a deep
 * copy or a new object, never the cached instance.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Seltatra.Tools;

/// <summary>Cache public des classements Siel et des tendances Aion2Tierlist.</summary>
internal sealed class PopulationMetrics : IDisposable
{
    /// <summary>
    /// Maps visible class names, ignoring case, to the eight keys used in output rows. Both parsers
    /// reject a row whose first cell is not one of these names and require exactly eight rows.
    /// </summary>
    private static readonly Dictionary<string, string> Classes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Gladiator"] = "gladiator", ["Templar"] = "templar", ["Assassin"] = "assassin", ["Ranger"] = "ranger",
        ["Sorcerer"] = "sorcerer", ["Spiritmaster"] = "spiritmaster", ["Chanter"] = "chanter", ["Cleric"] = "cleric"
    };
    /// <summary>
    /// Passed to most regex calls here so that odd page content cannot keep a match running without
    /// limit.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);
    private readonly string directory;
    private readonly HttpClient client;
    /// <summary>
    /// Keyed by catalog id as text. Only EU entries with a slug of 1 to 60 lowercase letters,
    /// digits or hyphens are kept, so any slug placed in a URL fits that pattern. The keys are also
    /// the valid per-server scopes.
    /// </summary>
    private readonly Dictionary<string, (string Slug, string Faction)> servers = new();
    /// <summary>
    /// Lets one ReadAsync run at a time, which guards the two dictionaries below and the cache
    /// files.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Last result per scope. The retry dictionary holds, per scope, the earliest time a new fetch
    /// may start.
    /// </summary>
    private readonly Dictionary<string, JsonObject> cached = new();
    private readonly Dictionary<string, DateTimeOffset> retry = new();

    internal PopulationMetrics(string data, string catalog, HttpClient? http = null)
    {
        directory = Path.Combine(data, "server-analytics");
        // The catalog must be a JSON array. An entry that passes the filter must also carry an id
        // and a faction.
        foreach (JsonNode? item in JsonNode.Parse(File.ReadAllText(catalog))!.AsArray())
            if (item?["region"]?.GetValue<string>() == "eu" &&
                item["slug"]?.GetValue<string>() is { } slug && Regex.IsMatch(slug, "^[a-z0-9-]{1,60}$", RegexOptions.None, RegexTimeout))
                servers[item["id"]!.ToString()] = (slug, item["faction"]!.GetValue<string>());
        // A client created here does not follow redirects, so a 3xx response fails
        // EnsureSuccessStatusCode. Response bodies are decompressed automatically.
        client = http ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.All });
        // This also runs on an injected client.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 SeltatraTools/0.40.68");
    }

    private async Task<string> Get(string url)
    {
        // One token covers both the headers and the body, so the whole download gets 20 seconds.
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
        response.EnsureSuccessStatusCode();
        // The declared length is checked first. The loop below still counts bytes, because the
        // header may be missing or wrong.
        if (response.Content.Headers.ContentLength > 3_000_000) throw new FormatException("Statistiques trop volumineuses.");
        await using Stream input = await response.Content.ReadAsStreamAsync(cancel.Token);
        using var output = new MemoryStream();
        var buffer = new byte[16_384];
        int read;
        while ((read = await input.ReadAsync(buffer, cancel.Token)) > 0)
        {
            // The check runs before each write, so a body of exactly 3,000,000 bytes passes and
            // one more byte fails.
            if (output.Length + read > 3_000_000) throw new FormatException();
            await output.WriteAsync(buffer.AsMemory(0, read), cancel.Token);
        }
        return Encoding.UTF8.GetString(output.ToArray());
    }

    /// <summary>
    /// Each tag becomes a space so the text of neighbouring cells does not merge. Entities are
    /// decoded afterwards.
    /// </summary>
    private static string Text(string html) => WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " ", RegexOptions.Singleline, RegexTimeout)).Trim();
    private static double? Number(string html)
    {
        // Takes the leading digits and commas of the visible text, so "12,345 chars" gives 12345.
        // Text that does not start with a digit gives null.
        Match match = Regex.Match(Text(html), @"^\s*([0-9][0-9,]*)", RegexOptions.None, RegexTimeout);
        return match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double value) ? value : null;
    }

    /// <summary>
    /// Checks the page before trusting its numbers: the panel definition text, the server link for
    /// per-server scopes, the exact header list, and eight distinct known classes. Any mismatch
    /// throws FormatException, which ReadAsync treats as a failed fetch.
    /// </summary>
    internal static JsonObject ParseAverages(string html, string scope, string? slug = null)
    {
        string visible = Text(html);
        if (!visible.Contains("50,000", StringComparison.Ordinal) || !visible.Contains("combat power or more", StringComparison.OrdinalIgnoreCase))
            throw new FormatException("Définition du panel absente.");
        // Any scope other than eu or global is a server id. That page has five columns instead of
        // seven.
        bool detail = scope is not ("eu" or "global");
        // The page must contain a class link for this slug in HTML-escaped query form, which keeps
        // another server's page from being parsed as this one.
        if (detail && (slug is null || !html.Contains($"region=eu&amp;server={slug}&amp;class=", StringComparison.Ordinal)))
            throw new FormatException("Mauvais serveur pour les moyennes.");
        MatchCollection tables = Regex.Matches(html, @"<table\b[^>]*>.*?</table>", RegexOptions.IgnoreCase | RegexOptions.Singleline, RegexTimeout);
        string table = tables.Select(m => m.Value).FirstOrDefault(t => Text(t).Contains("Avg. CP", StringComparison.Ordinal) && Text(t).Contains("Avg. Item Lv", StringComparison.Ordinal))
            ?? throw new FormatException("Tableau des moyennes absent.");
        string[] headers = Regex.Matches(table, @"<th\b[^>]*>(.*?)</th>", RegexOptions.Singleline, RegexTimeout)
            .Select(m => Regex.Replace(Text(m.Groups[1].Value).Replace("▼", ""), @"\s+", " ").Trim()).ToArray();
        string[] expected = detail
            ? ["Class", "Characters", "Avg. CP", "Avg. Item Lv", "Strongest character"]
            : ["Class", "Characters", "50k+", "Avg. CP", "Avg. Item Lv", "Top 100 CP", "Avg. CP since Nov 14"];
        if (!headers.SequenceEqual(expected)) throw new FormatException("Colonnes des moyennes inconnues.");
        var rows = new JsonArray();
        var seen = new HashSet<string>();
        foreach (Match row in Regex.Matches(table, @"<tr\b[^>]*>(.*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline, RegexTimeout))
        {
            string[] cells = Regex.Matches(row.Value, @"<td\b[^>]*>(.*?)</td>", RegexOptions.IgnoreCase | RegexOptions.Singleline, RegexTimeout)
                .Select(m => m.Groups[1].Value).ToArray();
            // Header rows have th cells but no td cells, so they are skipped.
            if (cells.Length == 0) continue;
            if (cells.Length < 5 || !Classes.TryGetValue(Text(cells[0]), out string? key) || !seen.Add(key!)) throw new FormatException("Classe inattendue.");
            // On per-server pages CP is in column 2 and item level in column 3. On region-wide
            // pages a 50k+ column shifts them to 3 and 4.
            int cpIndex = detail ? 2 : 3, gsIndex = detail ? 3 : 4;
            double? averageCp = Number(cells[cpIndex]), averageItemLevel = Number(cells[gsIndex]), indexed = Number(cells[1]);
            // A null CP or item level passes these checks, but a null character count fails the
            // range test. An average CP of 49,999 throws.
            if (indexed is not (>= 0 and <= 10_000_000) || averageCp is < 50_000 or > 10_000_000 || averageItemLevel is <= 0 or > 20_000) throw new FormatException("Moyenne invalide.");
            rows.Add(new JsonObject { ["key"] = key, ["cp"] = averageCp, ["gs"] = averageItemLevel, ["indexedCharacters"] = indexed });
        }
        if (rows.Count != 8) throw new FormatException("Huit classes sont attendues.");
        // For eu, the rows come from the same all-classes table as global. Their CP is then
        // replaced by the Europe column of the regional table, and gs and indexedCharacters become
        // null.
        if (scope == "eu")
        {
            string region = tables.Select(m => m.Value).FirstOrDefault(t => Text(t).Contains("North America East", StringComparison.Ordinal) && Text(t).Contains("Europe", StringComparison.Ordinal))
                ?? throw new FormatException("Tableau régional absent.");
            string[] regionHeaders = Regex.Matches(region, @"<th\b[^>]*>(.*?)</th>", RegexOptions.Singleline, RegexTimeout).Select(m => Text(m.Groups[1].Value)).ToArray();
            if (!regionHeaders.AsSpan().SequenceEqual(["Class", "All", "Europe", "North America East", "North America West", "South America", "Asia"]))
                throw new FormatException("Colonnes régionales inconnues.");
            var values = new Dictionary<string, double?>();
            foreach (Match row in Regex.Matches(region, @"<tr\b[^>]*>(.*?)</tr>", RegexOptions.Singleline, RegexTimeout))
            {
                string[] cells = Regex.Matches(row.Value, @"<td\b[^>]*>(.*?)</td>", RegexOptions.Singleline, RegexTimeout).Select(m => m.Groups[1].Value).ToArray();
                if (cells.Length == 0) continue;
                if (cells.Length != 7 || !Classes.TryGetValue(Text(cells[0]), out string? key) || values.ContainsKey(key!)) throw new FormatException("Région non reconnue.");
                // The Europe column is at index 2. A null value is accepted; only an out-of-range
                // number throws.
                double? value = Number(cells[2]); if (value is < 50_000 or > 10_000_000) throw new FormatException(); values[key!] = value;
            }
            if (values.Count != 8) throw new FormatException();
            // Every row key is found in values, because both loops accept only the eight class
            // keys and both counts were checked to be eight.
            foreach (JsonNode? node in rows) { node!["cp"] = values[node["key"]!.GetValue<string>()]; node["gs"] = null; node["indexedCharacters"] = null; }
        }
        return new JsonObject { ["scope"] = scope, ["minimumCp"] = 50_000, ["levelScope"] = "all", ["rows"] = rows };
    }

    /// <summary>
    /// Reads points from the sv-hist section up to the next closing section tag, each taken from a
    /// title of the form "MMM d, yyyy: count". Points are sorted by date. A duplicate date, an
    /// unparsable entry or a count outside 0 to 10,000,000 throws, and 2 to 400 points are
    /// required.
    /// </summary>
    internal static JsonArray ParseHistory(string html)
    {
        int start = html.IndexOf("class=\"sv-hist\"", StringComparison.Ordinal); if (start < 0) throw new FormatException("Historique absent.");
        int end = html.IndexOf("</section>", start, StringComparison.Ordinal); if (end < 0) throw new FormatException();
        var points = new SortedDictionary<DateOnly, long>();
        foreach (Match match in Regex.Matches(html[start..end], @"title=""([A-Za-z]{3} [0-9]{1,2}, [0-9]{4}): ([0-9,]+)""", RegexOptions.None, RegexTimeout))
        {
            if (!DateOnly.TryParseExact(match.Groups[1].Value, "MMM d, yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly date) ||
                !long.TryParse(match.Groups[2].Value, NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out long count) || count is < 0 or > 10_000_000 ||
                !points.TryAdd(date, count)) throw new FormatException("Historique invalide.");
        }
        if (points.Count is < 2 or > 400) throw new FormatException("Historique insuffisant.");
        return new JsonArray(points.Select(p => (JsonNode)new JsonObject { ["date"] = p.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["count"] = p.Value }).ToArray());
    }

    /// <summary>
    /// Network, timeout, parsing and file errors count as temporary failures. Any other exception
    /// propagates to the caller.
    /// </summary>
    private static bool Recoverable(Exception e) => e is HttpRequestException or OperationCanceledException or FormatException or IOException or UnauthorizedAccessException or JsonException or InvalidOperationException;
    /// <summary>
    /// Turns a fetch into a value and a success flag. ReadAsync uses Ok with a null value to mean
    /// "no history for this scope".
    /// </summary>
    internal static async Task<(JsonNode? Value, bool Ok)> TryFetch(Func<Task<JsonNode?>> request)
    {
        try { return (await request(), true); }
        catch (Exception e) when (Recoverable(e)) { return (null, false); }
    }
    internal async Task<JsonObject> ReadAsync(string scope, bool force = false)
    {
        // The scope is checked before the gate is taken, and unknown server ids are refused.
        if (scope is not ("eu" or "global") && !servers.ContainsKey(scope)) throw new ArgumentException("Périmètre invalide.");
        await gate.WaitAsync();
        try
        {
            string file = Path.Combine(directory, $"population-metrics-{scope}.json");
            var now = DateTimeOffset.UtcNow;
            // The disk copy is read only when memory has nothing for the scope. A file that cannot
            // be read, or that was written for another scope, is ignored.
            if (!cached.ContainsKey(scope) && File.Exists(file))
                try
                {
                    JsonObject old = JsonNode.Parse(await File.ReadAllTextAsync(file))!.AsObject();
                    if (old["scope"]?.GetValue<string>() == scope) cached[scope] = old;
                }
                catch (Exception e) when (Recoverable(e)) { }
            cached.TryGetValue(scope, out JsonObject? current);
            DateTimeOffset? checkedAt = current?["checkedAt"]?.GetValue<DateTimeOffset>();
            // A result is reused for 30 minutes, for 2 minutes if it was stale, or for 1 minute
            // when forced. For example, a stale result checked 90 seconds ago, without force, is
            // returned as is. An open retry window also returns the cached copy.
            if (checkedAt is { } last && (now - last < TimeSpan.FromMinutes(force ? 1 : (current?["stale"]?.GetValue<bool>() == true ? 2 : 30))) ||
                (retry.TryGetValue(scope, out DateTimeOffset wait) && now < wait))
            {
                // With nothing cached, a placeholder marked stale is returned.
                return current?.DeepClone().AsObject() ?? new JsonObject { ["scope"] = scope, ["stale"] = true };
            }
            // This is set before fetching, so each scope starts at most one fetch every two
            // minutes, whatever the outcome.
            retry[scope] = now.AddMinutes(2);
            // The new result starts from the previous one, so the fields of a failing source keep
            // their last values.
            JsonObject result = current?.DeepClone().AsObject() ?? new JsonObject { ["scope"] = scope };
            string? slug = servers.TryGetValue(scope, out var server) ? server.Slug : null;
            // eu and global have no slug and read the all-classes page. Server scopes read their
            // own page.
            Task<(JsonNode? Value, bool Ok)> averagesWork = TryFetch(async () => ParseAverages(await Get(slug is null ? "https://siel.tools/classes" : $"https://siel.tools/servers/eu/{slug}"), scope, slug));
            // Only servers have history. For eu and global, this is an already-completed success
            // with no value.
            Task<(JsonNode? Value, bool Ok)> historyWork = slug is null ? Task.FromResult<(JsonNode? Value, bool Ok)>((null, true)) :
                TryFetch(async () => ParseHistory(await Get($"https://aion2tierlist.com/servers/eu/{slug}")));
            // Both requests run at the same time. TryFetch catches their recoverable errors, so
            // WhenAll does not throw for those.
            await Task.WhenAll(averagesWork, historyWork);
            var averages = await averagesWork;
            var history = await historyWork;
            if (averages.Ok) { result["data"] = averages.Value; result["averagesAt"] = now; result["averagesStale"] = false; }
            else result["averagesStale"] = true;
            if (history.Ok && history.Value is not null) { result["history"] = history.Value; result["historyAt"] = now; result["historyStale"] = false; }
            else if (slug is not null) result["historyStale"] = true;
            if (slug is not null) result["faction"] = server.Faction;
            result["stale"] = !averages.Ok || !history.Ok;
            result["checkedAt"] = now;
            result["error"] = averages.Ok && history.Ok ? null : "Une partie des statistiques est indisponible ; derniers relevés conservés.";
            // Both branches cache the result, so even a fully failed pass records checkedAt and
            // stale, which opens the 2-minute window. The file is written only when new data
            // arrived. Writing to a temp file and then moving it leaves the previous file intact
            // if the write fails.
            if (averages.Ok || history.Value is not null)
            {
                try { Directory.CreateDirectory(directory); await File.WriteAllTextAsync(file + ".tmp", result.ToJsonString()); File.Move(file + ".tmp", file, true); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { result["error"] = "Données reçues, mais cache local non enregistré."; }
                cached[scope] = result;
            }
            else cached[scope] = result;
            return result.DeepClone().AsObject();
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Disposes the client even when it was injected.
    /// </summary>
    public void Dispose() { client.Dispose(); gate.Dispose(); }
}
