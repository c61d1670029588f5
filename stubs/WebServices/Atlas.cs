// Stands in for the resource atlas's file host: version.json names, for each world that atlas.json
// lists, its data file by content hash, and that file is served as it is from the data folder.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Seltatra.Tools.WebServices;

internal static class Atlas
{
    internal static void Map(WebApplication app, Data data)
    {
        app.MapGet("/{site}/version.json", () => data.Use("atlas.json", atlas => new
        {
            more = new { nodes = Files(atlas, data).ToDictionary(f => f.World, f => $"/nodes/{f.Name}") }
        }));
        app.MapGet("/{site}/nodes/{file}", (string file) => data.Use("atlas.json", atlas =>
            Files(atlas, data).FirstOrDefault(f => f.Name == file) is { Path: { } path } ? Results.File(path, "application/octet-stream") : null));
    }

    /// <summary>Each world's file that exists, named "World.hash.raw" from its content.</summary>
    static IEnumerable<(string World, string Name, string Path)> Files(JsonNode atlas, Data data) =>
        atlas.AsObject().Select(w => (World: w.Key, Path: data.Path((string)w.Value!))).Where(w => File.Exists(w.Path))
            .Select(w => (w.World, $"{w.World}.{Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(w.Path)))}.raw", w.Path));
}
