/*
 * Holds combat-tracking data. A fight records its time span, zone, bosses and several timed
 * streams (casts, health, life, staggers, effects, uses, events, positions), plus per-player
 * totals keyed by entity id. Players and their per-skill totals share the damage, healing, taken,
 * hit and critical counters through one base class.
 */
namespace Seltatra.Tools;

public sealed record CombatAction(string Action);

internal class CombatNumbers
{
    public long Damage { get; set; }
    public long Healing { get; set; }
    public long Taken { get; set; }
    public long Hits { get; set; }
    public long Critical { get; set; }
}

internal sealed class CombatSkillTotal : CombatNumbers
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

internal sealed class CombatPlayer : CombatNumbers
{
    public uint Id { get; set; }
    public string Name { get; set; } = "";
    public string Class { get; set; }
    public bool Own { get; set; }
    public Dictionary<int, CombatSkillTotal> Skills { get; set; } = [];
}

internal sealed class CombatFight
{
    /// <summary>
    /// Each new fight gets a fresh 32-hex-digit id, because the "N" format omits hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public long StartMs { get; set; }
    public long LastMs { get; set; }
    public string Reason { get; set; } = "";
    public int ZoneId { get; set; }
    public string ZoneName { get; set; }
    public string Dungeon { get; set; }
    public Dictionary<int, string> Bosses { get; set; } = new();
    /// <summary>
    /// Title joins distinct boss names with " / ", or uses "Combat" when there are none, then adds
    /// the dungeon (or zone if the dungeon is null) after " · ". A blank place is dropped, so
    /// bosses {1:"A", 2:"A"} with zone "Keep" give "A · Keep".
    /// </summary>
    public string Title => string.Join(" · ", new[] {
        Bosses.Count > 0 ? string.Join(" / ", Bosses.Values.Distinct()) : "Combat", Dungeon ?? ZoneName
    }.Where(s => !string.IsNullOrWhiteSpace(s)));
    public List<CombatCast> Casts { get; set; } = [];
    public List<CombatHp> Health { get; set; } = [];
    public List<CombatLife> Life { get; set; } = [];
    public List<CombatStagger> Staggers { get; set; } = [];
    public List<CombatEffect> Effects { get; set; } = [];
    public List<CombatUse> Uses { get; set; } = [];
    public Dictionary<uint, int> Templates { get; set; } = [];
    public Dictionary<uint, int> TargetTemplates { get; set; } = [];
    public Dictionary<uint, string> CasterNames { get; set; } = [];
    public List<CombatEvent> Events { get; set; } = [];
    public List<CombatPosition> Positions { get; set; } = [];
    public Dictionary<uint, CombatPlayer> Players { get; set; } = [];
    public Dictionary<uint, string> Targets { get; set; } = [];
    public Dictionary<int, long> Curve { get; set; } = [];
}

/// <summary>
/// Tick, TargetPlayer and ActorPlayer default to false and Kinds to null, so callers may omit them.
/// </summary>
internal sealed record CombatEvent(long Ms, uint Actor, uint Target, int Skill, long Damage, long Healing,
    long Taken, int Hits, bool Critical, bool ActorIncluded, bool TargetIncluded, bool Tick = false, int? Kinds = null,
    bool TargetPlayer = false, bool ActorPlayer = false);

internal sealed record CombatPosition(long Ms, uint Id, double X, double Y, double Z);
