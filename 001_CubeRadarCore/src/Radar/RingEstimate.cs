namespace CubeRadar.Core.Radar;

/// <summary>Immutable estimate of the ring position.</summary>
public sealed record RingEstimate(
    double X,
    double Y,
    double Uncertainty,
    long TimeMs,
    int Events);
