/*
 * Loads game reference data from JSON files under the root's config folder into in-memory tables,
 * then answers lookups by numeric skill, NPC and effect ids. The constructor must find the
 * gzip-compressed skill table. It then overlays optional skill overrides and fills the summon,
 * NPC-name, effect-name and icon tables from optional files, each skipped when absent. Skill
 * lookups try the exact id first, then its family id (the id rounded down to a multiple of 10000),
 * and finally return a generated label. Heal and non-damage checks compare the family of an id
 * against the listed ids.
 */
using System.IO.Compression;
using System.Text.Json;
namespace Seltatra.Tools;
/// <summary>
/// Référentiel de jeu : noms des compétences, soins, compétences sans dégâts, invocations, PNJ, icônes et effets.
/// </summary>
internal sealed class CombatCatalog
{
    /// <summary>
    /// Keyed by exact skill id. A later source replaces the whole record for an id that is already
    /// present.
    /// </summary>
    private readonly Dictionary<int, CombatSkill> skills = [];
    private readonly HashSet<int> heals = [];
    private readonly HashSet<int> nonDamage = [];
    private readonly HashSet<int> summonNpcs = [];
    private readonly Dictionary<int, string> npcNames = [];
    private readonly Dictionary<int, string> icons = [];
    private readonly Dictionary<uint, string> effectNames = [];
    internal CombatCatalog(string root)
    {
        // File.OpenRead throws when this file is missing, and GetProperty throws when "skills",
        // "heal" or "nonDamage" is absent, so construction fails rather than producing an empty
        // catalog.
        using var file = File.OpenRead(Path.Combine(root, "config", "combat-skills.json.gz"));
        using var gzip = new GZipStream(file, CompressionMode.Decompress);
        // The document stays open for the whole constructor because the "heal" and "nonDamage"
        // arrays are read from it further down.
        using var document = JsonDocument.Parse(gzip);
        foreach (var skill in document.RootElement.GetProperty("skills").EnumerateObject())
        {
            // Entries whose key is not an integer are skipped silently.
            if (int.TryParse(skill.Name, out var id))
            {
                skills[id] = new(skill.Value.GetProperty("name").GetString(), skill.Value.GetProperty("en").GetString());
            }
        }
        var updatesPath = Path.Combine(root, "config", "combat-skill-updates.json");
        if (File.Exists(updatesPath))
        {
            // Web defaults match property names case-insensitively in camelCase. Each override
            // replaces both names of its id.
            foreach (var skill in JsonSerializer.Deserialize<Dictionary<int, CombatSkill>>(File.ReadAllText(updatesPath),
                new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [])
            {
                skills[skill.Key] = skill.Value;
            }
        }
        var summonsPath = Path.Combine(root, "config", "combat-summons.json");
        if (File.Exists(summonsPath))
        {
            foreach (var id in JsonSerializer.Deserialize<int[]>(File.ReadAllText(summonsPath)) ?? [])
            {
                summonNpcs.Add(id);
            }
        }
        var npcNamesPath = Path.Combine(root, "config", "combat-npc-names.json");
        if (File.Exists(npcNamesPath))
        {
            foreach (var npc in JsonSerializer.Deserialize<Dictionary<int, string>>(File.ReadAllText(npcNamesPath)) ?? [])
            {
                npcNames[npc.Key] = npc.Value;
            }
        }
        foreach (var id in document.RootElement.GetProperty("heal").EnumerateArray())
        {
            heals.Add(id.GetInt32());
        }
        foreach (var id in document.RootElement.GetProperty("nonDamage").EnumerateArray())
        {
            nonDamage.Add(id.GetInt32());
        }
        var buffsPath = Path.Combine(root, "config", "combat-buffs.json");
        if (File.Exists(buffsPath))
        {
            foreach (var buff in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(buffsPath)) ?? [])
            {
                // Only keys written as "0x" followed by hex digits are kept. For example, "0x1A"
                // is stored under effect 26, and any other key is dropped.
                if (buff.Key.StartsWith("0x") && uint.TryParse(buff.Key.AsSpan(2), System.Globalization.NumberStyles.HexNumber, null, out var effect))
                {
                    effectNames[effect] = buff.Value;
                }
            }
        }
        var iconsPath = Path.Combine(root, "config", "combat-icons.json");
        if (File.Exists(iconsPath))
        {
            foreach (var icon in JsonSerializer.Deserialize<Dictionary<int, string>>(File.ReadAllText(iconsPath)) ?? [])
            {
                // A file name is accepted only with a .png or .webp extension and a base name made
                // of ASCII letters, digits or underscores. For example, "fire_01.png" is kept and
                // "a-b.png" is dropped.
                if ((icon.Value.EndsWith(".png", StringComparison.Ordinal) || icon.Value.EndsWith(".webp", StringComparison.Ordinal)) &&
                    Path.GetFileNameWithoutExtension(icon.Value).All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
                {
                    icons[icon.Key] = icon.Value;
                }
            }
        }
    }
    internal bool SummonNpc(int id) => summonNpcs.Contains(id);
    internal bool KnownNpc(int id) => npcNames.ContainsKey(id);
    internal string? NpcName(int id) => npcNames.GetValueOrDefault(id);
    /// <summary>
    /// Four English buff names are translated and other names pass through unchanged. An unknown
    /// effect falls back to the skill's name, then to "Effet n".
    /// </summary>
    internal string EffectName(uint effect, int skill) => effectNames.TryGetValue(effect, out var name)
        ? name switch { "Stun" => "Étourdissement", "Silence" => "Silence", "Sleep" => "Sommeil", "Knockback" => "Repoussement", _ => name }
        : Find(skill)?.Name ?? $"Effet {effect}";
    /// <summary>
    /// Integer division groups codes by four. Codes 5–8 give 1 (Gladiateur) and code 9 gives 2.
    /// Codes 1–4, and 0 (since -1/4 truncates to 0), give null.
    /// </summary>
    internal static string? RosterClass(int code) => ((code - 1) / 4) switch
    {
        1 => "Gladiateur", 2 => "Templier", 3 => "Rôdeur", 4 => "Assassin",
        5 => "Spiritualiste", 6 => "Sorcier", 7 => "Clerc", 8 => "Aède", 9 => "Combattant", _ => null
    };
    /// <summary>
    /// For example, 11020345 becomes 11020000.
    /// </summary>
    internal static int Family(int id) => id / 10000 * 10000;
    /// <summary>
    /// The icon key is id / 10000, so 11020345 looks up key 1102, not its family id.
    /// </summary>
    internal string? Icon(int id) => icons.TryGetValue(id / 10000, out var file) ? "/assets/skills/" + file : null;
    internal string Name(int id) => Find(id)?.Name ?? $"Compétence {id}";
    internal string BossName(int id)
    {
        var skill = Find(id);
        // The rank entry is the id rounded down to a multiple of 10. For example, 11020347 reads
        // 11020340.
        var rank = skills.GetValueOrDefault(id / 10 * 10);
        // The rank's localized name is used only when the exact skill is untranslated (Name equals
        // En) and shares its English name with the rank entry.
        return skill is not null && rank is not null && skill.En == rank.En && skill.Name == skill.En
            ? rank.Name
            : skill?.Name ?? $"Compétence {id}";
    }
    /// <summary>
    /// Exact id first, then the family entry.
    /// </summary>
    private CombatSkill? Find(int id) => skills.GetValueOrDefault(id) ?? skills.GetValueOrDefault(Family(id));
    internal bool Heal(int id) => heals.Contains(Family(id));
    /// <summary>
    /// Ids 2000000 through 2999999, and the single id 11000100, are ignored whatever the non-damage
    /// set contains.
    /// </summary>
    internal bool Ignored(int id) => id is >= 2000000 and < 3000000 or 11000100 || nonDamage.Contains(Family(id));
    internal bool SummonAttack(int id)
    {
        var en = Find(id)?.En;
        // True for the two listed English names, or for any English name containing "Spirit:" that
        // does not start with "Summon". Ids with no record give false.
        return en is "Divine Aura" or "Bittercold Wind" || en is not null && en.Contains("Spirit:", StringComparison.Ordinal) && !en.StartsWith("Summon", StringComparison.Ordinal);
    }
    /// <summary>
    /// Uses the millions part of the id, so 13020000 gives 13 (Assassin). The order differs from
    /// RosterClass.
    /// </summary>
    internal static string? Class(int id) => (id / 1000000) switch
    {
        11 => "Gladiateur", 12 => "Templier", 13 => "Assassin", 14 => "Rôdeur",
        15 => "Sorcier", 16 => "Spiritualiste", 17 => "Clerc", 18 => "Aède", 19 => "Combattant", _ => null
    };
}
