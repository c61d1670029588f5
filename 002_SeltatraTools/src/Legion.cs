/*
 * Immutable records for legion members and a roster snapshot carrying availability, staleness,
 * source and error.
 */
namespace Seltatra.Tools;
internal sealed record LegionMember(string Name, string PlayerClass, int Level, long CombatPower, int ItemLevel, long? Gain7Days);
internal sealed record LegionSnapshot(bool Available, bool Stale, string Source, DateTimeOffset? FetchedAt, string? Error, LegionMember[] Members);
