using CubeRadar.Core.Protocol;

namespace CubeRadar.Core.Capture;

/// <summary>
/// Locks onto the game's connections and decodes what the server sends on them. The server side is TCP
/// port <see cref="GamePort"/>; each connection becomes one <see cref="GameFlow"/> (server to client
/// only: what the client sends is not decoded) with its own reassembler and decoder. A flow locked at
/// the server's SYN knows its first sequence number and is aligned; one first seen mid-stream starts at
/// its first data segment and must find a frame start. A FIN or RST ends the flow, so a later SYN on the
/// same 4-tuple locks a new one. Not thread-safe: the owner feeds it under its own lock.
/// </summary>
public sealed class StreamTracker
{
    public const ushort GamePort = 13328;

    readonly List<GameFlow> _flows = new();
    // Open flows by key, with the initial sequence number of the SYN they were locked at, so a
    // retransmitted SYN does not lock the same connection twice.
    readonly Dictionary<FlowKey, (GameFlow Flow, uint? Isn)> _open = new();

    /// <summary>Look for frames inside other frames' bodies; read when a flow is locked.</summary>
    public bool ScanEmbedded { get; init; } = true;

    public FrameSink? OnFrame { get; set; }
    public BundleSink? OnBundle { get; set; }

    /// <summary>Raised once per flow, when it is locked, before any of its frames.</summary>
    public event Action<GameFlow>? FlowLocked;

    /// <summary>A hole in a flow's stream was skipped; the time is the segment time that gave up on it.</summary>
    public event Action<GameFlow, long>? GapSkipped;

    /// <summary>Every flow locked in this session, ended ones included, in locking order.</summary>
    public IReadOnlyList<GameFlow> GameFlows => _flows;

    /// <summary>Every TCP segment seen, game or not.</summary>
    public long Segments { get; private set; }

    /// <summary>Payload bytes of the game flows' segments, duplicates included.</summary>
    public long GameBytes { get; private set; }

    public void OnSegment(long timeMs, FlowKey key, uint seq, bool syn, bool finOrRst, byte[] payload)
    {
        Segments++;
        if (key.SrcPort != GamePort) return;
        _open.TryGetValue(key, out var open);
        if (syn && (open.Flow is null || open.Isn != seq)) open = Lock(timeMs, key, seq + 1, seq);
        else if (open.Flow is null)
        {
            // A pure ACK or FIN of a connection never seen says nothing about the stream.
            if (payload.Length == 0) return;
            open = Lock(timeMs, key, seq, null);
        }
        var flow = open.Flow;
        GameBytes += payload.Length;
        flow.TimeMs = timeMs;
        flow.Reassembler!.Add(timeMs, seq, payload);
        if (finOrRst) _open.Remove(key);
    }

    (GameFlow, uint?) Lock(long timeMs, FlowKey key, uint nextSeq, uint? isn)
    {
        bool aligned = isn is not null;
        var flow = new GameFlow(_flows.Count + 1, key, timeMs, aligned) { TimeMs = timeMs };
        flow.Decoder = new FrameDecoder(
            (in FrameMeta m, ReadOnlySpan<byte> body) => OnFrame?.Invoke(flow, in m, body),
            (in BundleMeta m) => OnBundle?.Invoke(flow, in m),
            aligned, ScanEmbedded);
        flow.Reassembler = new TcpReassembler(nextSeq, bytes => flow.Decoder!.Feed(bytes), () =>
        {
            flow.Decoder!.Reset();
            GapSkipped?.Invoke(flow, flow.TimeMs);
        });
        _flows.Add(flow);
        _open[key] = (flow, isn);
        FlowLocked?.Invoke(flow);
        return (flow, isn);
    }
}
