using System.Text.Json;

namespace CubeRadar.Core.Radar;

/// <summary>
/// What the radar reads from config: the opcodes whose body starts with the own entity id, the
/// known spots file (already joined to the root) and the templates of the cube objects.
/// </summary>
public sealed record RadarConfig(IReadOnlySet<ushort> SelfIdOpcodes, string? SpotsCsv, IReadOnlySet<uint> CubeTemplates)
{
    sealed record RadarFile(ushort[]? SelfIdOpcodes, string? SpotsCsv);

    /// <summary>
    /// radar.json: <c>{ "selfIdOpcodes": [13110], "spotsCsv": "config/spots.csv" }</c>, the path
    /// relative to <paramref name="root"/>; cubes.json: the array of cube template ids.
    /// </summary>
    public static RadarConfig Load(string radarPath, string cubesPath, string root)
    {
        var radar = JsonSerializer.Deserialize<RadarFile>(File.ReadAllText(radarPath), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new FormatException($"{radarPath} ne contient pas de configuration du radar.");
        var cubes = JsonSerializer.Deserialize<uint[]>(File.ReadAllText(cubesPath)) ?? [];
        return new(new HashSet<ushort>(radar.SelfIdOpcodes ?? []),
            string.IsNullOrEmpty(radar.SpotsCsv) ? null : Path.Combine(root, radar.SpotsCsv),
            new HashSet<uint>(cubes));
    }
}
