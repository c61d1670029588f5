using System.Net;
using CubeRadar.Core.Capture;
using CubeRadar.Core.Protocol;
using Seltatra.Tests.Support;

namespace Seltatra.Tests.Core;

public sealed class StreamTrackerTests
{
    static readonly IPAddress Server = IPAddress.Parse("10.0.0.2"), Client = IPAddress.Parse("10.0.0.1");
    static FlowKey Down(ushort clientPort = 50000) => new(Server, StreamTracker.GamePort, Client, clientPort);
    /// <summary>
    /// Opcodes 1 to 4, with bodies of 3 to 6 zero bytes.
    /// </summary>
    static readonly byte[][] Frames = Enumerable.Range(1, 4).Select(i => CaptureBuilder.Frame((ushort)i, new byte[i + 2])).ToArray();

    static (StreamTracker Tracker, List<string> Log) Track()
    {
        var log = new List<string>();
        var t = new StreamTracker { OnFrame = (GameFlow f, in FrameMeta m, ReadOnlySpan<byte> _) => log.Add($"{f.Id}:{m.Opcode}") };
        t.FlowLocked += f => log.Add($"lock {f.Id} {f.Aligned}");
        t.GapSkipped += (f, ms) => log.Add($"gap {f.Id} {ms}");
        return (t, log);
    }

    /// <summary>
    /// Each token is one segment holding the frames it names ("12" holds frames 1 and 2); "+" lets two
    /// seconds pass. The sequence numbers wrap around inside the third frame.
    /// </summary>
    [Theory]
    [InlineData("0 1 2 3", "1 2 3 4", 0, 0, 0)]
    [InlineData("0 2 1 3", "1 2 3 4", 0, 1, 0)]
    [InlineData("0 1 1 2 3", "1 2 3 4", 1, 0, 0)]
    [InlineData("0 2 2 1 3", "1 2 3 4", 1, 1, 0)]
    [InlineData("0 1 12 3", "1 2 3 4", 1, 0, 0)]
    [InlineData("0 2 + 3", "1 3 4", 0, 2, 1)]
    [InlineData("0 2 3", "1", 0, 2, 0)]
    public void SegmentsAreReorderedDeduplicatedAndGapsSkipped(string order, string frames, int duplicates, int outOfOrder, int gaps)
    {
        var (t, log) = Track();
        // The ISN sits 26 below the top of the sequence space, so offsets past it wrap through
        // zero.
        uint isn = uint.MaxValue - 26;
        long ms = 1000;
        t.OnSegment(ms, Down(), isn, true, false, []);
        foreach (var token in order.Split(' '))
        {
            if (token == "+") { ms += 2000; continue; }
            int first = token[0] - '0';
            // The SYN takes one sequence number. A segment then starts at ISN + 1 plus the lengths
            // of the frames before its first frame.
            uint seq = isn + 1 + (uint)Frames.Take(first).Sum(f => f.Length);
            t.OnSegment(ms += 10, Down(), seq, false, false, token.SelectMany(c => Frames[c - '0']).ToArray());
        }
        Assert.Equal(frames.Split(' ').Select(f => "1:" + f), log.Where(l => l.StartsWith("1:")));
        // A gap event carries the time of the segment that forced the skip, which is the last one
        // fed.
        Assert.Equal(gaps, log.Count(l => l == $"gap 1 {ms}"));
        var r = t.GameFlows.Single().Reassembler!;
        Assert.Equal((duplicates, outOfOrder, gaps), ((int)r.Duplicates, (int)r.OutOfOrder, (int)r.Gaps));
    }

    [Fact]
    public void FlowsAreLockedOncePerConnection()
    {
        var (t, log) = Track();
        t.OnSegment(1, Down(), 100, true, false, []);
        // The same ISN again locks no second flow.
        t.OnSegment(2, Down(), 100, true, false, []);                        // a retransmitted SYN
        // Upstream traffic and traffic on another port produce no game frames, but they still
        // count as segments.
        t.OnSegment(3, new(Client, 50000, Server, StreamTracker.GamePort), 7, false, false, Frames[0]);
        t.OnSegment(4, new(Server, 443, Client, 50000), 7, false, false, Frames[0]);
        t.OnSegment(5, Down(), 101, false, true, Frames[0]);                 // the last data, then FIN
        // A fresh SYN after the FIN starts flow 2, even on the same ports.
        t.OnSegment(6, Down(), 900, true, false, []);                        // a new connection, same ports
        t.OnSegment(7, Down(), 901, false, false, Frames[1]);
        // Joined mid-stream: the first segment starts inside a frame.
        byte[] joined = [.. Frames[0][3..], .. Frames[2], .. Frames[3]];
        // Another client port with no SYN seen makes flow 3, which locks unaligned.
        t.OnSegment(8, Down(50001), 5000, false, false, joined);

        Assert.Equal(["lock 1 True", "1:1", "lock 2 True", "2:2", "lock 3 False", "3:3", "3:4"], log);
        Assert.Equal(8, t.Segments);
        Assert.Equal(Frames[0].Length + Frames[1].Length + joined.Length, t.GameBytes);
        // Flow 3 needed one resync to find its first frame boundary.
        Assert.Equal(1, t.GameFlows[2].Decoder!.Resyncs);
    }
}
