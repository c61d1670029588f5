using System.Buffers.Binary;
using System.Net;
using CubeRadar.Core.Capture;
using PacketDotNet;
using SharpPcap;

namespace Seltatra.Tests.Support;

/// <summary>
/// Builds captures the way the game sends them: top frames (u16le size, u8 flag, u16be opcode,
/// body) in the server's TCP stream from port 13328, written with the library's own pcapng writer.
/// </summary>
internal sealed class CaptureBuilder
{
    static readonly IPAddress Server = IPAddress.Parse("127.0.0.2"), Client = IPAddress.Parse("127.0.0.1");
    readonly List<(long Ms, byte[] Packet)> packets = new();
    uint seq = 1000;
    long ms = 1_700_000_000_000;
    readonly ushort clientPort;

    public CaptureBuilder(ushort clientPort = 50000) => this.clientPort = clientPort;

    /// <summary>One plain top frame.</summary>
    public static byte[] Frame(ushort opcode, ReadOnlySpan<byte> body, byte flag = 0)
    {
        var f = new byte[5 + body.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(f, (ushort)f.Length);
        f[2] = flag;
        BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(3), opcode);
        body.CopyTo(f.AsSpan(5));
        return f;
    }

    /// <summary>A heartbeat frame carrying the server's clock.</summary>
    public static byte[] Heartbeat(long serverMs)
    {
        var body = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(body, serverMs);
        return Frame(0x0036, body);
    }

    /// <summary>A bundle frame: u32le raw size, then the frames compressed as one LZ4 block.</summary>
    public static byte[] Bundle(params byte[][] frames)
    {
        var raw = frames.SelectMany(f => f).ToArray();
        var block = new byte[K4os.Compression.LZ4.LZ4Codec.MaximumOutputSize(raw.Length)];
        int n = K4os.Compression.LZ4.LZ4Codec.Encode(raw, block);
        var body = new byte[4 + n];
        BinaryPrimitives.WriteUInt32LittleEndian(body, (uint)raw.Length);
        block.AsSpan(0, n).CopyTo(body.AsSpan(4));
        return Frame(0, body, flag: 1);
    }

    /// <summary>The connection's SYN, so the flow is locked aligned.</summary>
    public CaptureBuilder Syn() { Add(Array.Empty<byte>(), syn: true); seq++; return this; }

    /// <summary>One segment carrying the given bytes, <paramref name="advanceMs"/> after the previous one.</summary>
    public CaptureBuilder Segment(byte[] payload, long advanceMs = 50)
    {
        ms += advanceMs;
        Add(payload, syn: false);
        seq += (uint)payload.Length;
        return this;
    }

    /// <summary>Each frame in its own segment.</summary>
    public CaptureBuilder Frames(params byte[][] frames)
    {
        foreach (var f in frames) Segment(f);
        return this;
    }

    /// <summary>Skips bytes in the sequence space, as a lost segment does.</summary>
    public CaptureBuilder Lose(int bytes) { seq += (uint)bytes; return this; }

    void Add(byte[] payload, bool syn)
    {
        var tcp = new TcpPacket(13328, clientPort) { SequenceNumber = seq, Synchronize = syn, Acknowledgment = !syn, PayloadData = payload };
        var ip = new IPv4Packet(Server, Client) { PayloadPacket = tcp, TimeToLive = 64 };
        var eth = new EthernetPacket(System.Net.NetworkInformation.PhysicalAddress.Parse("020000000002"), System.Net.NetworkInformation.PhysicalAddress.Parse("020000000001"), EthernetType.IPv4) { PayloadPacket = ip };
        ip.UpdateCalculatedValues();
        tcp.UpdateCalculatedValues();
        packets.Add((ms, eth.Bytes));
    }

    /// <summary>Writes the packets to a new pcapng file with <see cref="PcapNgWriter"/>.</summary>
    public string Write(string path)
    {
        using var w = new PcapNgWriter(path, "tests");
        int ifc = w.Interface("test0", (int)LinkLayers.Ethernet);
        foreach (var (t, p) in packets) w.WritePacket(ifc, (ulong)t * 1000, p, p.Length);
        return path;
    }

    /// <summary>The same packets as the capture driver hands them over.</summary>
    public IEnumerable<RawCapture> Raw() =>
        packets.Select(p => new RawCapture(LinkLayers.Ethernet, new PosixTimeval((ulong)(p.Ms / 1000), (ulong)(p.Ms % 1000) * 1000), p.Packet));
}
