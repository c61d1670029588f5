namespace CubeRadar.Core.Radar;

/// <summary>One remembered spot.</summary>
public sealed record HistorySpot(
    string Zone,
    double X,
    double Y,
    double Z,
    int Sightings,
    long LastSeenMs,
    int OpenedBySelf);
