/*
 * Loads up to four optional JSON files from the config folder under the given root once, at
 * construction. A missing file, or one that deserializes to null, leaves its collection empty, and
 * nothing changes the collections afterwards. Describe turns a boss and skill pair into a French
 * instruction: it uses a hand-written rule when one matches, and otherwise builds a label from the
 * attack zones listed for the skill. DescribePhase and InferBoss are plain lookups over the phase
 * list and the skill-to-boss map.
 */
namespace Seltatra.Tools;

using System.Text.Json;

// Embedded DBM boss knowledge turned into player language: hand-written rules, attack shapes,
// cast phases and skill-to-boss fingerprints, each loaded from the config folder when present.
sealed class BossMechanics
{
    readonly Dictionary<int, Zone[]> shapes;
    readonly Rule[] rules;
    readonly Phase[] phases;
    readonly Dictionary<int, int> fingerprints;

    internal BossMechanics(string root)
    {
        // With case-insensitive matching, JSON property names bind to the record parameters
        // whatever their casing.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
        var path = Path.Combine(root, "config", "dbm-shapes.json");
        shapes = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<int, Zone[]>>(File.ReadAllText(path), options) ?? []
            : [];
        path = Path.Combine(root, "config", "dbm-rules.json");
        if (File.Exists(path))
        {
            // The rules file is an object whose "rules" property holds the array, and GetProperty
            // throws if that property is absent.
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            rules = JsonSerializer.Deserialize<Rule[]>(doc.RootElement.GetProperty("rules"), options) ?? [];
        }
        else rules = [];
        path = Path.Combine(root, "config", "dbm-phases.json");
        phases = File.Exists(path) ? JsonSerializer.Deserialize<Phase[]>(File.ReadAllText(path), options) ?? []
            : [];
        path = Path.Combine(root, "config", "dbm-boss-signatures.json");
        if (File.Exists(path))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // Inside "skills", each string key is parsed as a skill id that maps to a boss id.
            fingerprints = JsonSerializer.Deserialize<Dictionary<int, int>>(doc.RootElement.GetProperty("skills"),
                options) ?? [];
        }
        else fingerprints = [];
    }

    internal sealed record Zone(int I, string T, int[] V, int N, string A);
    internal sealed record Rule(int[] Bosses, int[] Skills, string Instruction, string Kind, string Source);
    internal sealed record Phase(int[] Bosses, uint Effect, string Instruction, string Source);

    /// Phase entry for a skill effect on a given boss.
    internal Phase DescribePhase(int npc, uint effect) =>
        phases.FirstOrDefault(p => p.Effect == effect && p.Bosses.Contains(npc));
    /// <summary>
    /// This counts skills that have zone entries, not zones.
    /// </summary>
    internal int SkillCount => shapes.Count;
    // Boss inferred from a skill id through the DBM fingerprints.
    internal int? InferBoss(int skill) => fingerprints.TryGetValue(skill, out var npc) ? npc : null;
    internal int RuleCount => rules.Length;
    internal int PhaseCount => phases.Length;
    // Rule facts win over shape guesses. Shape: T shape name, V[4] range, A anchor
    // (boss/target/targetLoc = ground at target).
    internal BossInstruction Describe(int npc, int skill, bool onYou)
    {
        // When several rules match, the first one in file order wins.
        var fact = rules.FirstOrDefault(r => r.Bosses.Contains(npc) && r.Skills.Contains(skill));
        if (fact is not null) return new(fact.Instruction, fact.Kind, "", true);
        // A skill with no zone data gets generic text with kind "cast" and the flag set to false.
        if (!shapes.TryGetValue(skill, out var zones)) return new(
            onYou ? "Capacité dirigée sur vous" : "Capacité du boss", "cast", "", false);
        // A zone is kept only when V has at least five entries and V[4] is strictly between 0 and
        // 25000, so a V[4] of 0 or 30000, or a four-entry V, is dropped.
        var lethal = zones.Where(z => z.V.Length >= 5 && z.V[4] > 0 && z.V[4] < 25000).ToArray();
        // When every zone is filtered out, the text stays generic even if the skill targets the
        // player.
        if (lethal.Length == 0) return new("Capacité du boss", "cast", "", false);
        var shapeNames = lethal.Select(z => z.T).Distinct().ToArray();
        // Two or more distinct shape names become "multiple", which falls to the default label.
        var shape = shapeNames.Length > 1 ? "multiple" : shapeNames[0];
        // An anchor suffix is added to the label afterwards. Any targetLoc zone outranks a target
        // zone, so mixed anchors read as ground at the target. Without either anchor, directional
        // shapes read as coming from the boss and the rest read as around it.
        var kind = shape switch
        {
            "Arc" or "Triangle" => "Attaque en cône",
            "Rectangle" => "Attaque en ligne",
            "Ring" => "Attaque en anneau",
            "RingArc" => "Attaque en secteur d’anneau",
            "Cross" => "Attaque en croix",
            "Circle" or "Sphere" => "Zone circulaire",
            _ => "Plusieurs zones d’attaque",
        };
        // targetLoc = on the ground at the cast target's position.
        if (lethal.Any(z => z.A == "targetLoc")) kind += " au sol à la position ciblée";
        else if (lethal.Any(z => z.A == "target")) kind += onYou ? " sur vous" : " sur la cible";
        else kind += shape is "Arc" or "Triangle" or "Rectangle" or "Cross" ? " depuis le boss" : " autour du boss";
        // The kind is "targeted" whenever onYou is true, whatever the zone anchors are.
        return new(kind, onYou ? "targeted" : "area", shape, true);
    }
}
