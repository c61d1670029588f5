namespace CubeRadar.Core.Capture;

/// <summary>
/// One locked game connection inside a session: the 4-tuple it was locked on plus the frame
/// decoder and reassembler that belong to it, so each connection decodes in its own stream.
/// </summary>
public sealed class GameFlow
{
    /// <summary>
    /// Only the capture layer creates flows. Key, lock time and alignment are fixed for the flow's
    /// life.
    /// </summary>
    internal GameFlow(int id, FlowKey key, long lockedAtMs, bool aligned)
    {
        Id = id;
        Key = key;
        LockedAtMs = lockedAtMs;
        Aligned = aligned;
    }

    /// <summary>Identifier of this flow within its session.</summary>
    public int Id { get; }

    public FlowKey Key { get; }

    /// <summary>Stream clock at which this flow was locked.</summary>
    public long LockedAtMs { get; }

    public bool Aligned { get; }

    /// <summary>Stream clock advanced by this flow's segments; each flow keeps its own.</summary>
    public long TimeMs { get; internal set; }

    public Protocol.FrameDecoder? Decoder { get; internal set; }

    public TcpReassembler? Reassembler { get; internal set; }
}
