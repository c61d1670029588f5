// Stands in for the community sites: the legion page (legion.json), the class-average and server
// pages with their population history (population.json), the census page (census.json), and the
// damage ranking's index and cache file (ranking.json).
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Seltatra.Tools.WebServices;

internal static class Community
{
    const string Panel = "<p>Characters with 50,000 combat power or more.</p>";

    internal static void Map(WebApplication app, Data data)
    {
        // legion.json maps each legion name to its members; the page lists them with their profile links.
        app.MapGet("/{lang}/guild/{region}/{server}/{name}", (string lang, string region, string server, string name) => data.Use("legion.json", legions =>
        {
            if (legions[name] is not JsonArray members) return null;
            var html = new StringBuilder($"<h1>{E(name)}</h1><div class=\"guild-facts\"><span>{members.Count} membres vus</span></div><ul>");
            foreach (var m in members)
                html.Append($"<li class=\"rk\"><a href=\"{E($"/{lang}/{region}/{server}/{Uri.EscapeDataString((string)m!["name"]!)}")}\">{E((string)m["name"]!)}</a>")
                    .Append($"<span class=\"sub\">{E((string)m["class"]!)}</span><span class=\"v lv\">{m["level"]}</span><span class=\"v cp\">{m["power"]}</span>")
                    .Append($"<span class=\"v il\">{m["itemLevel"]}</span><span class=\"v gain\">{((long?)m["gain"] is { } gain ? gain.ToString("+0;-0;0") : "—")}</span></li>");
            return Html(html.Append("</ul>").ToString());
        }));
        // population.json "classes": one row per class for the all-servers page and its region table.
        app.MapGet("/classes", () => data.Use("population.json", population =>
        {
            var rows = population["classes"]!.AsArray();
            return Html(Panel
                + Table(["Class", "Characters", "50k+", "Avg. CP", "Avg. Item Lv", "Top 100 CP", "Avg. CP since Nov 14"],
                    rows.Select(r => new[] { (string)r!["class"]!, N(r["characters"]), N(r["over50k"]), N(r["cp"]), N(r["itemLevel"]), N(r["top100"]), N(r["sinceStart"]) }))
                + Table(["Class", "All", "Europe", "North America East", "North America West", "South America", "Asia"],
                    rows.Select(r => new[] { (string)r!["class"]!, N(r["cp"]), N(r["europe"]), "—", "—", "—", "—" })));
        }));
        // population.json "servers": per slug, its class rows and its dated population counts, on one page.
        app.MapGet("/servers/{region}/{slug}", (string region, string slug) => data.Use("population.json", population =>
        {
            if (population["servers"]?[slug] is not JsonObject server) return null;
            return Html(Panel + $"<a href=\"/rankings?region={region}&amp;server={slug}&amp;class=gladiator\">Classements</a>"
                + Table(["Class", "Characters", "Avg. CP", "Avg. Item Lv", "Strongest character"],
                    server["classes"]!.AsArray().Select(r => new[] { (string)r!["class"]!, N(r["characters"]), N(r["cp"]), N(r["itemLevel"]), E((string?)r["strongest"] ?? "") }))
                + "<section class=\"sv-hist\">" + string.Concat(server["history"]!.AsObject().Select(p =>
                    $"<span title=\"{DateOnly.Parse(p.Key, CultureInfo.InvariantCulture).ToString("MMM d, yyyy", CultureInfo.InvariantCulture)}: {N(p.Value)}\"></span>")) + "</section>");
        }));
        // census.json: per server its class counts now and 45 days ago, embedded as the page's data script.
        app.MapGet("/population", () => data.Use("census.json", census => Html(
            $"<p>Recensement du {DateTime.UtcNow:yyyy-MM-dd}</p><script type=\"application/json\" id=\"pop-cls-data\">"
            + new JsonObject { ["servers"] = new JsonArray(census["servers"]!.AsArray().Select(s => (JsonNode)new JsonObject {
                ["name"] = s!["name"]!.DeepClone(), ["r"] = s["region"]!.DeepClone(), ["n"] = s["current"]!.DeepClone(), ["n45"] = s["recent"]!.DeepClone() }).ToArray()) }.ToJsonString()
            + "</script>")));
        // The index names where the ranking cache lives: ranking.json "pagesRoot", given as the
        // program accepts it. Without it the index is missing.
        app.MapGet("/data/client/{index}.json", (string index) => data.Use("ranking.json", ranking =>
            ranking["pagesRoot"] is JsonValue root ? new { pagesRoot = root.DeepClone() } : null));
        // The cache file: ranking.json "rows", under a header that names the file's own schema.
        app.MapGet("/{root}/g/{id}/data/{file}.json", (string file) => data.Use("ranking.json", ranking => new
        {
            schema = file, serviceRegion = "WW", version = 2, limit = 50, generatedAt = DateTimeOffset.UtcNow.ToString("O"),
            weekStart = DateTime.UtcNow.Date.AddDays(-(int)DateTime.UtcNow.DayOfWeek).ToString("yyyy-MM-dd"),
            weekEnd = DateTime.UtcNow.Date.AddDays(6 - (int)DateTime.UtcNow.DayOfWeek).ToString("yyyy-MM-dd"), rows = ranking["rows"]
        }));
    }

    static IResult Html(string body) => Results.Content($"<!doctype html><html><body>{body}</body></html>", "text/html; charset=utf-8");
    static string E(string text) => WebUtility.HtmlEncode(text);
    static string N(JsonNode? value) => value is null ? "—" : ((double)value).ToString("#,0", CultureInfo.InvariantCulture);
    static string Table(string[] headers, IEnumerable<string[]> rows) =>
        "<table><tr>" + string.Concat(headers.Select(h => $"<th>{h}</th>")) + "</tr>"
        + string.Concat(rows.Select(r => "<tr>" + string.Concat(r.Select(c => $"<td>{c}</td>")) + "</tr>")) + "</table>";
}
