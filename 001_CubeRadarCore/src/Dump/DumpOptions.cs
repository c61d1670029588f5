namespace CubeRadar.Core.Dump;

/// <summary>
/// Both options default to on and cannot change after construction.
/// </summary>
public sealed class DumpOptions
{
    /// <summary>Write heartbeat frames.</summary>
    public bool WriteHeartbeats { get; init; } = true;

    /// <summary>Look for frames embedded in other frames' bodies.</summary>
    public bool ScanEmbedded { get; init; } = true;
}
