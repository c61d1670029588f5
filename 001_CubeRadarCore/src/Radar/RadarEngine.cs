using System.Collections.Concurrent;
using System.Text.Json;

namespace CubeRadar.Core.Radar;

/// <summary>Immutable position-fix projection.</summary>
public sealed record FixView(double X, double Y, double Z, long TimeMs, long AgeMs, string Source);

/// <summary>Immutable ring projection.</summary>
public sealed record RingView(double X, double Y, double Uncertainty, long TimeMs, long AgeMs, int Events);

/// <summary>Immutable orientation projection.</summary>
public sealed record OrientationView(double NorthX, double NorthY, double EastX, double EastY, string North);
