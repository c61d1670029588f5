/*
 * Holds one server's boss readings, with update and receive times and an optional error.
 */
namespace Seltatra.Tools;
internal sealed record BossCommunitySnapshot(int Server, BossReading[] Readings, long UpdatedMs, long ReceivedMs, string? Error = null);
