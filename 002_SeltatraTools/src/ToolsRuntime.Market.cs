using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Seltatra.Tools;

internal static partial class ToolsRuntime
{
    /// <summary>Market boards, recipe catalogue, character import, resource atlas and the stream relay.</summary>
    private static void MapMarket(WebApplication app, TrackingService tracking, string data)
    {
        var market = new MarketData();
        var import = new CharacterImport();
        var atlas = new ResourceAtlas(data);
        var relay = new TwitchRelay();
        // The four services live as long as the host and are shared by every request, so they are
        // disposed only once the application has stopped.
        app.Lifetime.ApplicationStopped.Register(() => { market.Dispose(); import.Dispose(); atlas.Dispose(); relay.Dispose(); });
        app.MapGet("/api/market/catalog", async () => Results.Ok(await market.Catalog()));
        // A request without a board reads the "server" board, and refresh is off unless it is
        // asked for.
        app.MapGet("/api/market", async (int server, string? board = null, bool refresh = false) => Results.Ok(await market.Quotes(server, refresh, board ?? "server")));
        app.MapPost("/api/characters/import", async (CharacterImportRequest request) =>
        {
            var result = await import.Read(request);
            // Only a fresh import changes the block; a stale one repeats what was already applied.
            if (result is { Available: true, Stale: false, Character: { } character } && CharacterImport.Blocks(character) is { } blocked)
                tracking.SetImportedFactionBlocked(blocked);
            return Results.Ok(result);
        });
        app.MapGet("/api/atlas", async (string map, bool refresh = false) => Results.Ok(await atlas.Read(map, refresh)));
        relay.Map(app);
    }
}
