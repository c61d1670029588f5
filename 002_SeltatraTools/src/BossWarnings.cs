/*
 * Turns boss casts, phase effects and stagger updates into alerts kept in one queue of at most 128
 * entries, dropping the oldest first. Observe, Effect and Stagger each filter duplicates through
 * their own keyed dictionaries before enqueueing. Find, Read and Observed only read that queue.
 * Each dictionary is keyed by fight, so alerts and throttles from different encounters never
 * suppress one another.
 */
namespace Seltatra.Tools;

internal sealed class BossWarnings(BossMechanics? mechanics = null)
{
    private readonly BossMechanics? mechanics = mechanics;
    private readonly Queue<BossWarning> alerts = new();
    /// <summary>
    /// Expected end time of a wind-up (arrival time plus cast duration), keyed by fight, actor and
    /// skill.
    /// </summary>
    private readonly Dictionary<(string Fight, uint Actor, int Skill), long> windups = new();
    private readonly Dictionary<(string Fight, uint Actor, int Skill), long> previous = new();
    /// <summary>
    /// True once the imminent-stagger alert has fired; reset to false when the gauge climbs back
    /// above half.
    /// </summary>
    private readonly Dictionary<(string Fight, uint Entity), bool> staggered = new();
    private readonly Dictionary<(string Fight, uint Entity), long> staggerTimes = new();
    private readonly Dictionary<(string Fight, uint Entity, uint Instance), (uint Effect, long At)> phases = new();
    private readonly Dictionary<(string Fight, uint Actor), (long At, List<string> Ids)> spearOrders = new();

    internal void Observe(string fight, long at, int template, string boss, CombatCast cast, string? spell, bool engaged, uint own, string? targetName = null)
    {
        if (!engaged || template <= 0 || string.IsNullOrEmpty(fight) || string.IsNullOrWhiteSpace(boss) || cast.Skill <= 0)
            return;
        var key = (fight, cast.Actor, cast.Skill);
        // A boss wind-up can span snapshots; its server "resolution" packet is not a new danger.
        if (cast.DurationMs == 0 && windups.TryGetValue(key, out var starts) && at <= starts + 1500)
        {
            windups.Remove(key);
            previous[key] = at;
            return;
        }
        if (cast.DurationMs > 0)
        {
            // A later snapshot of a wind-up already in progress, more than 50 ms before its stored
            // end, is dropped; otherwise the end is recomputed.
            if (windups.TryGetValue(key, out var earlier) && at < earlier - 50) return;
            windups[key] = at + cast.DurationMs;
        }
        // Throttles repeats of the same key: within 1800 ms for instant casts, within 500 ms for
        // wind-ups.
        if (previous.TryGetValue(key, out var prior) && at - prior < (cast.DurationMs == 0 ? 1800 : 500)) return;
        previous[key] = at;
        // The cast counts as aimed at the player only when own is non-zero and matches the target.
        var instruction = mechanics?.Describe(template, cast.Skill, cast.Target == own && own != 0);
        // For the listed templates, each instant cast of the two spear skills is added to a
        // running order that replaces the normal instruction.
        if (template is 2300709 or 2330709 or 2340709 or 2350709 or 2351709 or 2352709 or 2353709 or 2354709 or 2355709 or 2356709 or 2357709 && cast.DurationMs == 0 && cast.Skill is 1801730 or 1801735)
        {
            var fightActor = (fight, cast.Actor);
            var memory = spearOrders.GetValueOrDefault(fightActor);
            // The stored order continues only if the last spear came 0 to 6000 ms ago; a gap of
            // 6000 ms or more starts a new list.
            var items = memory.Ids is not null && at - memory.At is >= 0 and < 6000 ? memory.Ids : [];
            // A fourth spear starts a new sequence, so the order shows at most three entries.
            if (items.Count >= 3) items = [];
            items.Add(cast.Skill == 1801730 ? "Ombre" : "Lumière");
            spearOrders[fightActor] = (at, items);
            instruction = new("Ordre des lances : " + string.Join(" → ", items), "sequence", "", true);
            if (spearOrders.Count > 256) spearOrders.Clear();
        }
        if (alerts.Count >= 128) alerts.Dequeue();
        alerts.Enqueue(new($"{fight}:{cast.Actor}:{cast.Skill}:{at}", fight, at, template, cast.Actor, boss, cast.Skill, spell, cast.DurationMs, cast.Target == own && own != 0, instruction?.Text ?? "", instruction?.Kind ?? "cast", instruction?.Shape ?? "", instruction?.Detailed == true, targetName));
        // Bound very long captures while retaining every current boss attempt.
        if (previous.Count > 4096) { previous.Clear(); windups.Clear(); }
    }

    /// <summary>Track an explicit boss-phase effect and publish the tactical instruction to start on it.</summary>
    internal void Effect(string fight, long at, int template, string boss, CombatEffect buff)
    {
        if (string.IsNullOrEmpty(fight) || template <= 0 || mechanics is null) return;
        var key = (fight, buff.Target, buff.Instance);
        if (buff.Removed)
        {
            // A phase-end alert is raised only if the removed effect was being tracked and still
            // has a phase description.
            if (phases.Remove(key, out var old) && mechanics.DescribePhase(template, old.Effect) is not null)
            {
                if (alerts.Count >= 128) alerts.Dequeue();
                alerts.Enqueue(new($"{fight}:{buff.Target}:{buff.Instance}:end:{at}", fight, at, template, buff.Target, boss, 0, "Fin de phase", 0, false, "Vous pouvez attaquer", "phase-end"));
            }
            return;
        }
        // Skips effects with no phase description and effects of zero duration. A negative
        // duration passes and is clamped to 0 in the alert.
        if (mechanics.DescribePhase(template, buff.Effect) is not { } value || buff.DurationMs == 0) return;
        // A repeated application of the same effect on the same target instance does not raise a
        // second alert.
        if (phases.TryGetValue(key, out var active) && active.Effect == buff.Effect) return;
        phases[key] = (buff.Effect, at);
        if (phases.Count > 512) phases.Clear();
        if (alerts.Count >= 128) alerts.Dequeue();
        alerts.Enqueue(new($"{fight}:{buff.Target}:{buff.Instance}:start:{at}", fight, at, template, buff.Target, boss, 0, "Phase du boss", Math.Max(0, buff.DurationMs), false, value.Instruction, "phase"));
    }

    internal void Stagger(string fight, long at, int template, string boss, CombatStagger value)
    {
        var key = (fight, value.Entity);
        // Rearms the imminent warning once the gauge rises above half of its maximum.
        if (!value.Broke && value.Maximum > 0 && value.Current > value.Maximum * 0.5) staggered[key] = false;
        var text = value.Broke ? "Boss déséquilibré : profitez de l’ouverture !" : null;
        var kind = value.Broke ? "burst" : null;
        // Break alerts for the same entity are limited to one every 3000 ms.
        if (value.Broke && staggerTimes.TryGetValue(key, out var lastBreak) && at - lastBreak < 3000) return;
        if (value.Broke) staggerTimes[key] = at;
        // One clear urgency threshold, independent of the exact numeric damage-threshold table.
        if (text is null && value.Maximum > 0 && value.Current > 0 && value.Current <= value.Maximum * .20 && !staggered.GetValueOrDefault(key))
        {
            staggered[key] = true;
            text = "Déséquilibre imminent !";
            kind = "stagger";
        }
        if (text is null) return;
        if (alerts.Count >= 128) alerts.Dequeue();
        alerts.Enqueue(new($"{fight}:{value.Entity}:{kind}:{at}", fight, at, template, value.Entity, boss, 0, "Déséquilibre", 0, false, text!, kind!));
        if (staggered.Count > 2048) { staggered.Clear(); staggerTimes.Clear(); }
    }

    /// <summary>
    /// Matches only alerts that are no more than 20 seconds old and not dated after now.
    /// </summary>
    internal BossWarning? Find(string id, long now) => alerts.LastOrDefault(a => a.Id == id && now >= a.At && now - a.At <= 20_000);
    /// <summary>Latest visible boss attack previews for a completed encounter.</summary>
    internal BossWarning[] Observed(string fight)
        => [.. alerts.Where(a => a.Fight == fight && a.Skill > 0).GroupBy(a => (a.Template, a.Skill)).Select(g => g.Last())];
    internal BossWarning[] Read(string fight, long now) => [.. alerts.Where(a => a.Fight == fight && now >= a.At && now - a.At <= 20_000)];
}
