// Stands in for the character service that the character import reads (characters.json: per server
// id, the characters it knows, each with the fields of an imported character but its server id,
// which the path gives).
using System.Text.Json.Nodes;

namespace Seltatra.Tools.WebServices;

internal static class Characters
{
    internal static void Map(WebApplication app, Data data) =>
        app.MapGet("/api/characters/{server}/{name}", (int server, string name) => data.Use("characters.json", characters =>
        {
            if ((characters[server.ToString()] as JsonArray)?.FirstOrDefault(c => string.Equals((string?)c?["name"], name, StringComparison.OrdinalIgnoreCase)) is not JsonObject found) return null;
            var character = found.DeepClone().AsObject();
            character["serverId"] = server;
            return character;
        }));
}
