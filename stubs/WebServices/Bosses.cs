// Stands in for the community boss-timer feed (bosses.json: per server, per boss slot, its state
// and times in minutes from now) and for the site the reference clock reads, whose answer to a
// HEAD on / carries the server's own Date header and no Age.
using System.Text.Json.Nodes;

namespace Seltatra.Tools.WebServices;

internal static class Bosses
{
    internal static void Map(WebApplication app, Data data)
    {
        app.MapGet("/feeds/boss-timers/{server}.json", (int server) => data.Use("bosses.json", bosses =>
            bosses[server.ToString()] is not JsonObject slots ? null : new
            {
                format = 1, server, updated = Data.Now,
                bosses = slots.ToDictionary(s => s.Key, s => new
                {
                    confirmed = (bool?)s.Value!["confirmed"] ?? true, state = (string?)s.Value["state"],
                    reportedAt = Data.Now - 60 * ((long?)s.Value["reportedMinutesAgo"] ?? 0),
                    nextSpawn = s.Value["respawnInMinutes"] is { } minutes ? Data.Now + 60 * (long)minutes : (long?)null
                })
            }));
        // Kestrel dates every answer itself.
        app.MapMethods("/", ["GET", "HEAD"], () => Results.Ok());
    }
}
