/*
 * Keeps a to-do list in memory and mirrors it to checklist.json. Reads and changes both run under
 * one lock. Each item belongs either to one character or, when Character is null, to the shared
 * list. Daily and weekly items last touched before the latest boundary from
 * ActivityStore.LastReset count as not done. Read only hides a stale completion in the copies it
 * returns, while Apply clears and saves it. Apply builds a new list, validates and applies one
 * action, writes the file, swaps the list in and returns the caller's scope through Read.
 */
using System.Text.Json;

namespace Seltatra.Tools;

/// <summary>A user to-do: its id, title, category and completion state.</summary>
public sealed record ChecklistItem(string Id, string Title, string Group, bool Done, string? Character = null,
                                   long UpdatedMs = 0);

/// <summary>A checklist mutation: <c>add</c> (needs Title and Group), <c>toggle</c> (Id),
/// <c>delete</c> (Id) or <c>reset</c> (Group).</summary>
public sealed record ChecklistAction(string Action, string? Id = null, string? Title = null, string? Group = null,
                                     string? Character = null);

/// <summary>JSON file-backed to-do list shared with the Seltatra activity panel.</summary>
internal sealed class ChecklistStore
{
    /// <summary>
    /// These are the categories that add and reset accept. Only "personal" items never expire;
    /// every other group is compared against a daily or weekly boundary.
    /// </summary>
    private static readonly HashSet<string> Groups = ["daily", "weekly", "personal"];
    private readonly string path;
    private readonly object gate = new();
    private List<ChecklistItem> items;

    /// <summary>
    /// The directory is created if it is missing. A missing file, or one holding JSON null, starts
    /// the store with an empty list.
    /// </summary>
    internal ChecklistStore(string directory)
    {
        Directory.CreateDirectory(directory);
        path = Path.Combine(directory, "checklist.json");
        items = File.Exists(path)
            ? JsonSerializer.Deserialize<List<ChecklistItem>>(File.ReadAllText(path)) ?? []
            : [];
        // Promote unstamped checklists to the stamped schema: each unstamped task
        // takes the moment of this upgrade, so state carried over from an older
        // build still resets on its next boundary.
        if (items.Any(i => i.UpdatedMs == 0))
        {
            items = items.Select(i => i with
            {
                UpdatedMs = i.UpdatedMs == 0 ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : i.UpdatedMs
            }).ToList();
            // Writing to a temp file and then moving it over checklist.json replaces the file in
            // one step instead of rewriting it in place.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(items));
            File.Move(tmp, path, overwrite: true);
        }
    }

    // Empty scopes to the shared, character-less checklist
    private static string? Scope(string? character) => string.IsNullOrEmpty(character) ? null : character;

    /// <summary>
    /// A weekly item stamped before the last weekly boundary is stale, so it reads as not done. A
    /// stamp of 0 is treated as current.
    /// </summary>
    private static bool IsCurrent(ChecklistItem item, DateTimeOffset now) =>
        item.Group == "personal" || item.UpdatedMs == 0
        || item.UpdatedMs >= ActivityStore.LastReset(now, item.Group == "weekly").ToUnixTimeMilliseconds();

    /// <summary>
    /// Null and empty characters both select the shared list. Stale items come back with Done
    /// false, but nothing is saved here.
    /// </summary>
    internal ChecklistItem[] Read(string? character = null, DateTimeOffset? time = null)
    {
        lock (gate)
        {
            var now = time ?? DateTimeOffset.UtcNow;
            return items.Where(i => i.Character == Scope(character))
                .Select(i => IsCurrent(i, now) ? i : i with { Done = false }).ToArray();
        }
    }

    /// <summary>
    /// Stale items in every scope, not just this one, are cleared and restamped in the new list, so
    /// the save below keeps them cleared.
    /// </summary>
    internal ChecklistItem[] Apply(ChecklistAction change, DateTimeOffset? time = null)
    {
        lock (gate)
        {
            var now = time ?? DateTimeOffset.UtcNow;
            var scope = Scope(change.Character);
            var updated = items
                .Select(i => IsCurrent(i, now) ? i : i with { Done = false, UpdatedMs = now.ToUnixTimeMilliseconds() })
                .ToList();
            switch (change.Action)
            {
                case "add":
                    var title = change.Title?.Trim() ?? "";
                    // The title is trimmed before its length is checked, so "   " becomes empty
                    // and is rejected.
                    if (title.Length is 0 or > 140) throw new FormatException("Saisissez une tâche de 1 à 140 caractères.");
                    if (change.Group is null || !Groups.Contains(change.Group))
                        throw new FormatException("Catégorie invalide.");
                    // The 200-item cap counts every group in this scope, stale items included.
                    if (updated.Count(i => i.Character == scope) >= 200)
                        throw new FormatException("La checklist est limitée à 200 tâches par personnage.");
                    updated.Add(new ChecklistItem(
                        Guid.NewGuid().ToString("N"), title, change.Group, false, scope,
                        now.ToUnixTimeMilliseconds()));
                    break;
                case "toggle":
                    // An Id only matches inside the caller's scope, so another character's item is
                    // reported as missing.
                    var index = updated.FindIndex(i => i.Id == change.Id && i.Character == scope);
                    if (index < 0) throw new FormatException("Cette tâche n’existe plus pour ce personnage.");
                    updated[index] = updated[index] with
                    {
                        Done = !updated[index].Done, UpdatedMs = now.ToUnixTimeMilliseconds()
                    };
                    break;
                case "delete":
                    if (updated.RemoveAll(i => i.Id == change.Id && i.Character == scope) == 0)
                        throw new FormatException("Cette tâche n’existe plus pour ce personnage.");
                    break;
                case "reset":
                    if (change.Group is null || !Groups.Contains(change.Group))
                        throw new FormatException("Catégorie invalide.");
                    // Reset only clears and restamps items of the named group in this scope.
                    updated = updated.Select(i => i.Group == change.Group && i.Character == scope
                        ? i with { Done = false, UpdatedMs = now.ToUnixTimeMilliseconds() }
                        : i).ToList();
                    break;
                default:
                    throw new FormatException("Action invalide.");
            }
            // Every validation above throws before this write. If the write fails, the in-memory
            // items stay as they were.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(updated));
            File.Move(tmp, path, overwrite: true);
            items = updated;
            // This call runs inside the same lock, which works because C# locks are reentrant.
            // Passing now makes the result use the same instant.
            return Read(scope, now);
        }
    }

    /// <summary>
    /// The key is compared directly, without Scope. The file is rewritten even when no item
    /// matches.
    /// </summary>
    internal void RemoveCharacter(string key)
    {
        lock (gate)
        {
            var remaining = items.Where(i => i.Character != key).ToList();
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(remaining));
            File.Move(tmp, path, overwrite: true);
            items = remaining;
        }
    }
}
