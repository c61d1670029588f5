// Stands in for the feeds behind the server status and the home page: the player-count feed
// (players.json), the announcements feed (announcements.json), the official notice board
// (notices.json), the server-status data feed and its HTML page (europe.json), and the news feed
// (news.json).
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Seltatra.Tools.WebServices;

internal static class Status
{
    internal static void Map(WebApplication app, Data data)
    {
        // The two feeds are told apart by their method names; the service segment before them is any.
        app.MapGet("/{service}/GetNumberOfCurrentPlayers/v1", () => data.Use("players.json", players =>
            new { response = new { player_count = (int)players["count"]!, result = 1 } }));
        // The app id and feed name are echoed from the query, as the feed answers for what it is asked.
        app.MapGet("/{service}/GetNewsForApp/v2", (int appid, string feeds, int? count) => data.Use("announcements.json", items =>
            new { appnews = new { appid, newsitems = items.AsArray().Take(count ?? 20).Select(item => new {
                title = (string?)item!["title"], url = (string?)item["url"], feedname = feeds,
                date = DateTimeOffset.Parse((string)item["date"]!).ToUnixTimeSeconds() }) } }));
        // notices.json holds the posts of each kind; a post is pinned or not.
        app.MapGet("/api/board/{kind}", (string kind, bool pinned, int? size) => data.Use("notices.json", notices =>
            notices[kind] is JsonArray posts ? new { items = posts.Where(p => ((bool?)p!["pinned"] ?? false) == pinned).Take(size ?? 20) } : null));
        app.MapGet("/server-status/__data.json", (string region) => data.Use("europe.json", europe =>
        {
            // The feed's node keeps indexes into its own data array, where the readings sit encoded.
            var cells = new JsonArray(new JsonObject { ["payload"] = 1 }, Encode(Reading(europe, region)));
            if (Balance(europe, region) is { } balance) { cells[0]!["balance"] = 2; cells.Add(Encode(balance)); }
            return new { type = "data", nodes = new[] { new { type = "data", data = cells } } };
        }));
        app.MapGet("/server-status", (string region) => data.Use("europe.json", europe => Results.Content(
            "<!doctype html><html><body><h1>État des serveurs</h1><script>const reading = {payload:" + JsonSerializer.Serialize(Encode(Reading(europe, region)))
            + (Balance(europe, region) is { } balance ? ",balance:" + JsonSerializer.Serialize(Encode(balance)) : "") + "};</script></body></html>", "text/html; charset=utf-8")));
        app.MapGet("/api/news", (string status, int? limit) => data.Use("news.json", news =>
            news.AsArray().Where(a => ((string?)a!["status"] ?? "published") == status).Take(limit ?? 1).Select(a => new {
                title = (string?)a!["title"], slug = (string?)a["slug"], status, cover_image = (string?)a["cover_image"], published_at = (string?)a["published_at"] })));
    }

    /// <summary>The region's servers as europe.json gives them, checked now.</summary>
    static JsonObject Reading(JsonNode europe, string region) => new()
    {
        ["regions"] = new JsonArray(new JsonObject { ["code"] = region, ["lastChecked"] = DateTimeOffset.UtcNow.ToString("O"), ["servers"] = europe["servers"]!.DeepClone() })
    };

    /// <summary>The optional faction balance: the region's share and its server pairs, keyed under the region.</summary>
    static JsonObject? Balance(JsonNode europe, string region) => europe["balance"] is not JsonObject balance ? null : new()
    {
        ["regions"] = new JsonObject { [region] = balance["share"]?.DeepClone() },
        ["pairs"] = new JsonObject(balance["pairs"]!.AsObject().Select(p => KeyValuePair.Create(region + ":" + p.Key, p.Value?.DeepClone()))),
        ["period"] = balance["period"]?.DeepClone(), ["periodHours"] = balance["periodHours"]?.DeepClone()
    };

    /// <summary>
    /// The feed's own encoding, as EuropeStatus.Decode reads it: Base64 of the JSON, reversed. The
    /// reader's byte mask is all zeros, so the bytes go as they are.
    /// </summary>
    static string Encode(JsonNode value)
    {
        char[] text = Convert.ToBase64String(Encoding.UTF8.GetBytes(value.ToJsonString())).ToCharArray();
        Array.Reverse(text);
        return new string(text);
    }
}
