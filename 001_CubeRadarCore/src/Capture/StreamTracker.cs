// SKELETON: to be written for real (issue 2).
using CubeRadar.Core.Protocol;

namespace CubeRadar.Core.Capture;

public sealed class StreamTracker
{
    public bool ScanEmbedded { get; init; } = true;
    public FrameSink? OnFrame { get; set; }
    public BundleSink? OnBundle { get; set; }
    public event Action<GameFlow>? FlowLocked;
    public event Action<GameFlow, long>? GapSkipped;
    public IReadOnlyList<GameFlow> GameFlows => throw new NotImplementedException();
    public long Segments { get; private set; }
    public long GameBytes { get; private set; }
    public void OnSegment(long timeMs, FlowKey key, uint seq, bool syn, bool finOrRst, byte[] payload) => throw new NotImplementedException();
}
