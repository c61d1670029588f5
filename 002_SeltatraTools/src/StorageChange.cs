namespace Seltatra.Tools;

/// <summary>
/// The move of local state from beside the executable into the data folder.
/// </summary>
internal static class StorageChange
{
    /// <summary>
    /// Every file the program's own stores write at the top of the data folder, recovery copies
    /// included, so an older layout loses nothing. Caches that are fetched again are left out.
    /// </summary>
    internal static readonly string[] Files =
    [
        "settings.json", "preferences.json", "activities.json", "activities-recovered.json",
        "combats.json", "combats-recovered.json", "checklist.json", "checklist-routines.json",
        "farm-sessions.json", "farm-sessions-recovered.json", "pets.json", "pets-recovered.json",
        "pantheon.json", "field-bosses.json", "field-boss-maps.json", "tracking.db"
    ];
}
