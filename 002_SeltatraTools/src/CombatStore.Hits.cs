namespace Seltatra.Tools;

sealed partial class CombatStore
{
    /// <summary>
    /// Every damage and heal goes through here. <paramref name="live"/> is false when
    /// ResolveSummons replays a parked summon hit: that hit is neither parked again nor allowed to
    /// resolve the queue it comes from.
    /// </summary>
    private void ProcessHit(CombatHit hit, long at, bool live = true)
    {
        // While paused, hits are dropped uncounted, including parked ones a late name releases.
        if (paused) return;
        // A roster change can make a parked summon's owner a group member without any new name or
        // spawn, so parked hits are retried here and land before this one.
        if (live) ResolveSummons(at);
        else unresolved--;
        // Non-damage skills carry amounts that are neither damage nor healing.
        if (catalog.Ignored(hit.Skill)) return;
        if (!Included(hit.Actor))
        {
            // A summon's hits are credited to its owner once that owner is a group member.
            if (Owner(hit.Actor, true) is { } owner && Included(owner))
                hit = hit with { Actor = owner };
            else if (AwaitsOwner(hit.Actor, hit.Skill))
            {
                // The owner may be named or spawned a little later: ResolveSummons keeps the hit 3 s.
                if (live)
                {
                    pendingSummons.Add((hit, at, zone, active?.Id));
                    unresolved++;
                }
                return;
            }
        }
        var actorIncluded = Included(hit.Actor);
        var targetIncluded = Included(hit.Target);
        if (!actorIncluded && !targetIncluded) return;
        // A direct hit of a heal skill carries its heal as the amount; a tick carries it apart.
        var healSkill = catalog.Heal(hit.Skill);
        var healing = hit.Heal + (healSkill ? hit.Amount : 0);
        var damage = healSkill ? 0 : hit.Amount;
        // Only damage between the group and an outsider is fighting; a member's skill that costs
        // its own health is damage taken, never damage done.
        var hostile = damage > 0 && actorIncluded != targetIncluded;
        if (hostile && IsNewBossHit(hit) && (actorIncluded ? hit.Target : hit.Actor) is var boss &&
            active?.Templates.ContainsKey(boss) != true)
            EngageBoss(boss, at);
        if (active == null)
        {
            // Heals alone open no fight, nor does a hit on a boss already dead or a damage tick
            // still running out after the last boss kill.
            if (!hostile || deadBosses.Contains(hit.Target) || deadBosses.Contains(hit.Actor) ||
                hit.Tick && at < lastBossDeathMs + IdleMs)
                return;
            OpenFight(at);
        }
        var fight = active;
        var ms = at - fight.StartMs;
        // Only fighting extends the fight, so heal-over-time ticks after the last blow do not hold
        // it open and lower its damage per second.
        if (hostile) fight.LastMs = Math.Max(fight.LastMs, at);
        // Targets are what the group hits and the monsters that hit it.
        var enemy = actorIncluded ? hit.Target : hit.Actor;
        if (hostile && (actorIncluded || IsMonster(enemy)) && !fight.Targets.ContainsKey(enemy) && fight.Targets.Count < 200)
        {
            fight.Targets[enemy] = TargetName(enemy);
            NoteBoss(enemy);
        }
        var dealt = hostile && actorIncluded ? damage : 0;
        if (actorIncluded && (dealt > 0 || healing > 0))
        {
            var player = Player(hit.Actor, hit.Skill);
            if (!player.Skills.TryGetValue(hit.Skill, out var skill))
                player.Skills[hit.Skill] = skill = new() { Id = hit.Skill, Name = catalog.Name(hit.Skill) };
            foreach (var total in new CombatNumbers[] { player, skill })
            {
                total.Damage += dealt;
                total.Healing += healing;
                total.Hits += hit.Hits;
                if (hit.Critical) total.Critical += hit.Hits;
            }
        }
        var taken = targetIncluded && damage > 0 ? damage : 0;
        // The enemy's skill says nothing of the member's class, hence skill 0.
        if (taken > 0) Player(hit.Target, 0).Taken += taken;
        if (dealt > 0)
        {
            var second = (int)(ms / 1000);
            fight.Curve[second] = fight.Curve.GetValueOrDefault(second) + dealt;
        }
        // A shield reports what it soaks up with every blow, as a heal tick of an effect whose
        // skill is not a heal. Reports of one shield on one target are folded into the event
        // that opened it (found by its Ms) while they keep coming less than IdleMs apart, so
        // the replay shows one entry per shield and not one per blow; totals still count all.
        var shieldKey = (hit.Target, hit.Effect);
        var shieldReport = hit.Tick && hit.Effect != 0 && hit.Heal > 0 && !healSkill;
        var folded = -1;
        if (shieldReport && shields.TryGetValue(shieldKey, out var shield) && at < shield.Expires)
            folded = fight.Events.FindLastIndex(e => e.Ms == shield.Ms && e.Actor == hit.Actor &&
                e.Target == hit.Target && e.Skill == hit.Skill && e.Tick);
        if (folded >= 0)
        {
            var opened = fight.Events[folded];
            fight.Events[folded] = opened with { Healing = opened.Healing + healing, Hits = opened.Hits + hit.Hits };
            shields[shieldKey] = (at + IdleMs, opened.Ms);
        }
        else
        {
            // Events keep every hit that touches the group, for the detail and the replay.
            fight.Events.Add(new(ms, hit.Actor, hit.Target, hit.Skill, damage, healing, taken, hit.Hits, hit.Critical,
                actorIncluded, targetIncluded, hit.Tick, hit.Kinds, IsPlayer(hit.Target, 0), IsPlayer(hit.Actor, hit.Skill)));
            if (shieldReport) shields[shieldKey] = (at + IdleMs, ms);
        }
        // Fixes seen before an entity joined the fight are sampled once it has.
        CapturePosition(hit.Actor, at);
        CapturePosition(hit.Target, at);
        accepted++;
    }

    /// <summary>A new fight in the current zone, starting now; what was sampled for the last one is dropped.</summary>
    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(active))]
    private void OpenFight(long at)
    {
        active = new() { StartMs = at, LastMs = at, ZoneId = zone, ZoneName = places.FindZone(zone)?.Name,
            Dungeon = places.FindZone(zone) is { Instance: true } placeZone ? placeZone.Name : null };
        sampled.Clear();
        telemetry.Begin(active);
    }

    /// <summary>
    /// A hit waits for its owner when it comes from an NPC spawned with an owner that has no name
    /// yet, from a summon template whose owner name matches no single known player, or from an
    /// actor not spawned yet that uses a summon's attack.
    /// </summary>
    private bool AwaitsOwner(uint actor, int skill)
    {
        if (!npcs.TryGetValue(actor, out var npc)) return !names.ContainsKey(actor) && catalog.SummonAttack(skill);
        if (npc.Owner is { } owner) return !names.ContainsKey(owner);
        return npc.Name != null && catalog.SummonNpc(npcTemplates.GetValueOrDefault(actor)) && Owner(actor, true) == null;
    }
}
