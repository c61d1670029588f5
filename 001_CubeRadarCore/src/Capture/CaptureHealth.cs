namespace CubeRadar.Core.Capture;

/// <summary>Kernel-side capture counters: packets received and packets dropped.</summary>
public readonly record struct CaptureHealth(long Received, long Dropped);
