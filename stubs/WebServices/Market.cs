// Stands in for the market's two sources, both from market.json: the exchange's server roster and
// its paged item board (/api/servers, /api/items), and the listing site's RPC roster and world
// listings (/api/trpc/market.servers, /api/trpc/market.listings). Prices are stamped with the time
// they are asked, as a live board's would be.
using System.Text.Json.Nodes;

namespace Seltatra.Tools.WebServices;

internal static class Market
{
    internal static void Map(WebApplication app, Data data)
    {
        app.MapGet("/api/servers", () => data.Use("market.json", market => new
        {
            servers = Servers(market).Select(s => new { region = (string?)s["region"] ?? "EU", faction = (string?)s["faction"],
                has_data = s["board"] is JsonArray, game_server_key = (int)s["id"]!, server_id = (int)s["exchange"]! })
        }));
        // The board is asked by the exchange's own server id, a page at a time.
        app.MapGet("/api/items", (int server, int? limit, int? offset) => data.Use("market.json", market =>
            Servers(market).FirstOrDefault(s => (int?)s["exchange"] == server)?["board"] is JsonArray board ? new
            {
                total = board.Count, items = board.Skip(offset ?? 0).Take(limit ?? 1000).Select(i => new { item_key = (int)i!["item"]!,
                    price = (decimal)i["price"]!, listings = (int?)i["listings"] ?? 1, captured_at = DateTimeOffset.UtcNow.ToString("O") })
            } : null));
        // The RPC roster lists each server and each world market with its side (race 1 is the
        // Elyos side, 2 the other).
        app.MapGet("/api/trpc/market.servers", () => data.Use("market.json", market => Rpc(
            Servers(market).Select(s => Row(s, false)).Concat(Worlds(market).Select(w => Row(w, true))))));
        app.MapGet("/api/trpc/market.listings", (string input) => data.Use("market.json", market =>
        {
            int id = (int)JsonNode.Parse(input)!["json"]!["serverId"]!;
            return Worlds(market).FirstOrDefault(w => (int?)w["id"] == id)?["listings"] is JsonArray listings
                ? Rpc(listings.Select(l => new { itemId = (int)l!["item"]!, serverId = id, minPrice = (decimal)l["price"]!,
                    listings = (int?)l["listings"] ?? 1, updatedAt = DateTimeOffset.UtcNow.ToString("O") }))
                : null;
        }));
    }

    static IEnumerable<JsonNode> Servers(JsonNode market) => market["servers"]?.AsArray().OfType<JsonNode>() ?? [];
    static IEnumerable<JsonNode> Worlds(JsonNode market) => market["worlds"]?.AsArray().OfType<JsonNode>() ?? [];
    static object Row(JsonNode s, bool world) => new { serverId = (int)s["id"]!, region = ((string?)s["region"] ?? "EU").ToLowerInvariant(),
        race = (string?)s["faction"] == "Elyos" ? 1 : 2, world };
    static object Rpc<T>(IEnumerable<T> rows) => new { result = new { data = new { json = rows } } };
}
