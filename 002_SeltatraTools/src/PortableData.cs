/*
 * Sets up a portable save directory beside the executable and keeps user preferences in it.
 * Prepare resolves and creates the directory, migrates legacy files only when the default
 * directory is chosen, then seeds any missing JSON files. Migration moves items one by one and, on
 * any failure, moves the completed ones back in reverse order before rethrowing.
 * PortablePreferences loads preferences.json once, hands out copies under a lock, and replaces the
 * file through a temporary file after size checks.
 */
using System.Text.Json;

namespace Seltatra.Tools;

public sealed record CharacterRemoval(string Key)
{
    public string Key { get; init; } = Key;
}

// Portable deployment keeps local state beside the executable.
static class PortableData
{
    static internal string DefaultDirectory(string executableDirectory)
    {
        return Path.Combine(Path.GetFullPath(executableDirectory), "save");
    }

    static internal string Prepare(string? requested, string executableDirectory)
    {
        // Trimming the trailing separator lets the comparison below match DefaultDirectory's form,
        // so a requested "app\save\" still counts as the default.
        var save = Path.TrimEndingDirectorySeparator(Path.GetFullPath(requested ?? DefaultDirectory(executableDirectory)));
        Directory.CreateDirectory(save);
        if (string.Equals(save, DefaultDirectory(executableDirectory), StringComparison.OrdinalIgnoreCase)) MigrateLegacy(executableDirectory, save);
        // Seeding runs after migration and only for absent files, so migrated or existing data is
        // never overwritten.
        foreach (var (name, content) in new[] { ("settings.json", "{}"), ("activities.json", "{}"), ("combats.json", "[]"), ("checklist.json", "[]"), ("checklist-routines.json", "{}"), ("preferences.json", "{}") })
            if (!File.Exists(Path.Combine(save, name))) File.WriteAllText(Path.Combine(save, name), content);
        return save;
    }

    // Move only this application's local files; unrelated legacy files and caches remain untouched.
    private static void MigrateLegacy(string executableDirectory, string save)
    {
        var app = Path.GetFullPath(executableDirectory);
        // Null file names are dropped, and duplicates are removed ignoring case, so no name is
        // moved twice.
        var names = StorageChange.Files.Concat(["seltatra-error.log", "seltatra-update-error.log"])
            .Concat(Directory.EnumerateFiles(app, "Seltatra*.exe.previous").Select(Path.GetFileName))
            .Where(name => name != null).Select(name => name!).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var restore = new List<(string Source, string Destination)>();
        try
        {
            foreach (var name in names)
            {
                var source = Path.Combine(app, name); if (!File.Exists(source)) continue;
                var destination = Path.Combine(save, name);
                // A colliding .exe.previous backup gets a unique suffix so both copies survive;
                // any other collision throws, which triggers the rollback below.
                if (File.Exists(destination) && name.EndsWith(".exe.previous", StringComparison.OrdinalIgnoreCase))
                    destination = Path.Combine(save, name + ".legacy-" + Guid.NewGuid().ToString("N"));
                else if (File.Exists(destination)) throw new IOException("Deux sauvegardes portent le même nom : " + name + ". Aucun fichier ne sera écrasé.");
                File.Move(source, destination); restore.Add((source, destination));
            }
            var legacyCombats = Path.Combine(app, "combats");
            if (Directory.Exists(legacyCombats))
            {
                var destination = Path.Combine(save, "combats");
                if (Directory.Exists(destination)) throw new IOException("Deux archives de combats sont présentes. Aucun fichier ne sera écrasé.");
                Directory.Move(legacyCombats, destination); restore.Add((legacyCombats, destination));
            }
        }
        catch
        {
            // The restore list holds only completed moves, and undoing them newest first returns
            // every item to its original place.
            foreach (var move in restore.AsEnumerable().Reverse())
            {
                if (File.Exists(move.Destination)) File.Move(move.Destination, move.Source);
                else if (Directory.Exists(move.Destination)) Directory.Move(move.Destination, move.Source);
            }
            throw;
        }
    }
}

// Preference changes go through this validator/atomic writer.
sealed class PortablePreferences
{
    private readonly string path;
    private Dictionary<string, string> values;
    private readonly object gate = new();

    internal PortablePreferences(string directory)
    {
        path = Path.Combine(directory, "preferences.json");
        // A file containing JSON null yields an empty dictionary; a missing file is not caught
        // here.
        try { values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new(); }
        // Preserve a malformed legacy file instead of silently overwriting user preferences.
        catch (JsonException) { throw new InvalidDataException("preferences.json est illisible. Renommez ce fichier pour réinitialiser vos préférences."); }
    }

    /// <summary>
    /// A copy is returned so callers cannot change the shared dictionary.
    /// </summary>
    internal Dictionary<string, string> Read() { lock (gate) return new(values); }

    internal void Write(Dictionary<string, string> next)
    {
        // The limits are 32 entries, keys of at most 100 characters, and per-key value caps with a
        // 20,000-character default; for example, a 150,000-character "seltatra-tools-timers" value
        // is rejected.
        if (next.Count > 32 || next.Any(p => p.Key.Length > 100 || p.Value.Length > (p.Key == "seltatra-tools-arcanes" ? 1_000_000 : p.Key == "seltatra-tools-crafting" ? 200_000 : p.Key == "seltatra-tools-resources" ? 1_000_000 : p.Key == "seltatra-tools-timers" ? 100_000 : 20_000))) throw new FormatException("Préférences trop volumineuses.");
        // Writing to .tmp and then moving it over the old file replaces the file in one step, and
        // the in-memory copy changes only after the move succeeds.
        lock (gate) { var temp = path + ".tmp"; File.WriteAllText(temp, JsonSerializer.Serialize(next)); File.Move(temp, path, true); values = new(next); }
    }
}
