namespace Seltatra.Tools;

// A grouped combat (hunt): its log id and span, damage, end reason, and whether
// it kept its full action stream to replay.
internal sealed record CombatSummary(string Id, long StartMs, long DurationMs, int Players, long Damage,
                                     string Reason, bool HasReplay, string? Title = null);

/// <summary>
/// Pairs the fight summaries with a schema number stored beside them.
/// </summary>
internal sealed record CombatIndex(int Schema, List<CombatSummary> Fights);
