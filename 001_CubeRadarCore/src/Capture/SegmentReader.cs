using System.Net;
using PacketDotNet;
using SharpPcap;

namespace CubeRadar.Core.Capture;

/// <summary>The 4-tuple that identifies one side of one connection.</summary>
public readonly record struct FlowKey(IPAddress Src, ushort SrcPort, IPAddress Dst, ushort DstPort)
{
    public override string ToString() => $"{Src}:{SrcPort} → {Dst}:{DstPort}";
}

/// <summary>
/// Pulls TCP segments out of raw packets. Segments are delivered exactly as captured: no reordering,
/// no retransmission handling, no stream reassembly. Callers that need ordered bytes put a
/// <see cref="TcpReassembler"/> in between.
/// </summary>
public static class SegmentReader
{
    /// <summary>One captured TCP segment. Sequence numbers are the raw 32-bit TCP values.</summary>
    public readonly record struct Segment(long TimeMs, FlowKey Key, uint Seq, bool Syn, bool FinOrRst, byte[] Payload);

    /// <summary>Parses one captured packet; returns false for anything that is not IP/TCP.</summary>
    public static bool TryRead(RawCapture raw, out Segment segment)
    {
        segment = default;
        Packet packet;
        // Malformed or unsupported frames return false instead of throwing.
        try { packet = Packet.ParsePacket(raw.LinkLayerType, raw.Data); }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or NotImplementedException) { return false; }
        var ip = packet.Extract<IPPacket>();
        var tcp = packet.Extract<TcpPacket>();
        // Non-IP or non-TCP packets, such as UDP or ARP, are rejected.
        if (ip is null || tcp is null) return false;
        var t = raw.Timeval;
        // Sub-millisecond time is truncated. For example, 12 s + 345,678 µs gives 12,345 ms.
        long timeMs = (long)t.Seconds * 1000 + (long)t.MicroSeconds / 1000;
        var key = new FlowKey(ip.SourceAddress, tcp.SourcePort, ip.DestinationAddress, tcp.DestinationPort);
        // FIN and RST both mark the end of the flow. The payload is never null, only empty.
        segment = new Segment(timeMs, key, tcp.SequenceNumber, tcp.Synchronize, tcp.Finished || tcp.Reset, tcp.PayloadData ?? Array.Empty<byte>());
        return true;
    }
}
