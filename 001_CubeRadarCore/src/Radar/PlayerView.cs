namespace CubeRadar.Core.Radar;

/// <summary>One player as the dashboard sees it.</summary>
public sealed record PlayerView(
    uint EntityId,
    string Name,
    string Faction,
    uint? RankCode,
    string RankName,
    bool RankVerified,
    bool? IsEnemy,
    double? X,
    double? Y,
    double? Z,
    long FirstSeenMs,
    long LastSeenMs,
    long? PositionMs,
    long? PositionAgeMs,
    bool PositionStale,
    double? DistanceM,
    bool DistanceEstimated,
    double? Bearing,
    string Compass,
    double? DzUnits,
    ushort? ServerId = null)
{
    /// <summary>Presentation symbol for UI, derived from the rank code at read time.</summary>
    public string RankSymbol => PvpRanks.Symbol(RankCode);
}
