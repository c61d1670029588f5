/*
 * Reads boss and zone lookup tables from config/combat-places.json under the given root, and uses
 * empty tables if the file is missing or deserializes to null.
 */
using System.Text.Json;
namespace Seltatra.Tools;
internal sealed class CombatPlaces
{
    private readonly Tables tables;
    internal CombatPlaces(string root)
    {
        var path=Path.Combine(root,"config","combat-places.json");
        tables=File.Exists(path)?JsonSerializer.Deserialize<Tables>(File.ReadAllText(path),new JsonSerializerOptions(JsonSerializerDefaults.Web))??new(new(),new()):new(new(),new());
    }
    internal Boss? FindBoss(int id)=>tables.Bosses.GetValueOrDefault(id);
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a boss also counts when its instance starts with any
    /// zone name plus " (", such as zone "A" and instance "A (2)", whatever that zone's Instance
    /// flag is.
    /// </summary>
    internal bool IsInstanceBoss(int id)=>FindBoss(id) is {} b && tables.Zones.Values.Any(z=>z.Instance&&z.Name==b.Instance||b.Instance.StartsWith(z.Name+" (",StringComparison.Ordinal));
    internal Place? FindZone(int id)=>tables.Zones.GetValueOrDefault(id);
    internal sealed record Boss(string Name,string Instance);
    internal sealed record Place(string Name,bool Instance);
    private sealed record Tables(Dictionary<int,Boss> Bosses,Dictionary<int,Place> Zones);
}
