using System.Text.Json;

namespace Seltatra.Tools;

sealed partial class MarketData
{
    // The world market is read from a public listing site's RPC API; RpcData unwraps its replies.
    const string WorldOrigin = "https://questlog.gg";

    /// <summary>
    /// The world board of the chosen server's region and faction. One 30-second budget covers the
    /// gate, the roster and the listings; on failure the last good board is returned marked stale.
    /// </summary>
    private async Task<MarketResponse> WorldQuotes(int server, bool refresh)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        bool locked = false;
        try
        {
            await worldGate.WaitAsync(timeout.Token); locked = true;
            DateTimeOffset now = DateTimeOffset.UtcNow;
            if (!refresh && worldBoards.TryGetValue(server, out var cached)
                && now - cached.FetchedAt < TimeSpan.FromMinutes(30))
                return cached.Board;
            // The roster names the world market and changes rarely: it is kept for a day. A new
            // roster replaces the old one only once it yields a market for this server.
            if (refresh || worldRoster is null || now - worldRosterAt >= TimeSpan.FromDays(1))
            {
                using JsonDocument roster = await Get("/api/trpc/market.servers", timeout.Token, WorldOrigin);
                WorldMarketId(roster.RootElement, server);
                worldRoster = roster.RootElement.Clone(); worldRosterAt = now;
            }
            int market = WorldMarketId(worldRoster.Value, server);
            string input = Uri.EscapeDataString(JsonSerializer.Serialize(new { json = new { serverId = market } }));
            using JsonDocument listings = await Get($"/api/trpc/market.listings?input={input}", timeout.Token, WorldOrigin);
            JsonElement board = QuestlogWorldBoard(worldRoster.Value, listings.RootElement, server, now);
            MarketResponse fresh = new(true, false, now, board, null);
            worldBoards[server] = (fresh, now);
            return fresh;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or OperationCanceledException or JsonException or FormatException)
        {
            string error = exception is HttpRequestException { StatusCode: { } status }
                ? $"Marché mondial indisponible (HTTP {(int)status}). Réessayez dans quelques instants. Vos prix saisis restent conservés."
                : exception is OperationCanceledException
                ? "Le marché mondial n’a pas répondu dans le délai prévu. Réessayez ; vos prix saisis restent conservés."
                : "Relevé mondial indisponible ou incomplet pour ce serveur. Vos prix saisis restent conservés.";
            return worldBoards.TryGetValue(server, out var last)
                ? last.Board with { Stale = true, Error = error }
                : new(false, false, null, null, error);
        }
        finally { if (locked) worldGate.Release(); }
    }
}
