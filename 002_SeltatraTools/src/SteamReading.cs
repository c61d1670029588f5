/*
 * Holds a player count together with the time it was observed.
 */
namespace Seltatra.Tools;

internal sealed record SteamReading(int Players, DateTimeOffset ObservedAt);
