namespace Seltatra.Tools;

/// <summary>
/// Each default is used when a caller omits that value.
/// </summary>
public sealed record Preferences(
    string Faction = "Elyos",
    string North = "-y",
    string? Device = null,
    int FactionDefaultsVersion = 0
);
