using System.Globalization;

namespace CubeRadar.Core.Radar;

/// <summary>
/// The known cube spots: a CSV file whose first line is the header <c>zone,x,y,z</c>, then one spot
/// per line in invariant numbers. A cube seen near a known spot is remembered at that spot, so its
/// sightings add up even though each spawn stands a little apart.
/// </summary>
public sealed class SpotIndex
{
    /// <summary>Horizontal reach, in world units (5 m), within which a cube belongs to a known spot.</summary>
    const double SnapUnits = 500;
    readonly Dictionary<string, List<(double X, double Y, double Z)>> zones;

    SpotIndex(Dictionary<string, List<(double X, double Y, double Z)>> zones) => this.zones = zones;

    /// <summary>Null without a file; a malformed line throws.</summary>
    public static SpotIndex? TryLoad(string? path)
    {
        if (path is null || !File.Exists(path)) return null;
        var zones = new Dictionary<string, List<(double X, double Y, double Z)>>();
        int number = 0;
        foreach (var line in File.ReadLines(path))
        {
            if (++number == 1 || string.IsNullOrWhiteSpace(line)) continue;
            var cells = line.Split(',');
            if (cells.Length != 4 || cells[0].Trim().Length == 0
                || !double.TryParse(cells[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !double.TryParse(cells[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                || !double.TryParse(cells[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                throw new FormatException($"Ligne {number} de {path} illisible : zone,x,y,z attendus.");
            var zone = cells[0].Trim();
            if (!zones.TryGetValue(zone, out var spots)) zones[zone] = spots = [];
            spots.Add((x, y, z));
        }
        return new(zones);
    }

    /// <summary>The nearest known spot of the zone within reach, or null.</summary>
    public (double X, double Y, double Z)? Snap(string zone, double x, double y)
    {
        if (!zones.TryGetValue(zone, out var spots)) return null;
        (double X, double Y, double Z)? best = null;
        double bestDistance = SnapUnits;
        foreach (var spot in spots)
        {
            double distance = Math.Sqrt((spot.X - x) * (spot.X - x) + (spot.Y - y) * (spot.Y - y));
            if (distance <= bestDistance) { best = spot; bestDistance = distance; }
        }
        return best;
    }
}
