namespace Seltatra.Tools;

/// <summary>
/// One character's pantheon setup as PantheonStore saves it in pantheon.json. The store fills it in
/// place under its lock, so every member is a settable property that survives the JSON round trip;
/// each list keeps its own time because the readings arrive separately.
/// </summary>
internal sealed class PantheonReading
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public int Server { get; set; }
    public int[]? Owned { get; set; }
    public long OwnedMs { get; set; }
    /// <summary>Seventeen slots of the base team; 0 marks an empty slot.</summary>
    public int[]? ActiveSlots { get; set; }
    public long ActiveMs { get; set; }
    /// <summary>Saved compositions 1 to 3, seventeen cases each.</summary>
    public Dictionary<int, int[]> Presets { get; set; } = [];
    public Dictionary<int, long> PresetMs { get; set; } = [];
}
