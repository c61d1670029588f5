using System.Text.Json;
using CubeRadar.Core.Capture;
using CubeRadar.Core.Examples;
using Seltatra.Tests.Support;

namespace Seltatra.Tests.Core;

public sealed class CaptureDumpTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("dump").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>The example replays a capture into the pcapng copy, the JSONL events and census.json.</summary>
    [Fact]
    public void ReplayRecordsCopyEventsAndCensus()
    {
        var spawn = CaptureBuilder.Frame(0x4136, new byte[] { 1, 2, 3, 4, 5, 6 });
        long server = 1_000_000;
        var b = new CaptureBuilder().Syn();
        // Heartbeats 50 ms apart on the server clock, which gives the rate of about 20 per second
        // checked in the census.
        for (int i = 0; i < 40; i++) b.Segment(CaptureBuilder.Heartbeat(server += 50));
        b.Segment(CaptureBuilder.Bundle(CaptureBuilder.Heartbeat(server += 50), spawn));
        b.Segment(CaptureBuilder.Frame(0x1234, [1, 2, 3, .. CaptureBuilder.Frame(0x0e38, [7, 7, 7])]));
        // The segment lost here is the single TCP gap reported in the stats, the census and the
        // printed warning.
        b.Lose(13);
        server += 50;
        for (int i = 0; i < 40; i++) b.Segment(CaptureBuilder.Heartbeat(server += 50));
        b.Segment(spawn);
        var capture = b.Write(Path.Combine(dir, "in.pcapng"));
        // The marker is stamped 1 s after the first packet's whole second, so it falls within the
        // replay.
        long start = (long)b.Raw().First().Timeval.Seconds * 1000;
        var markers = Path.Combine(dir, "markers.log");
        File.WriteAllText(markers, $$"""{"type":"marker","t":{{start + 1000}},"label":"repère"}""" + "\n");
        var outDir = Path.Combine(dir, "out");
        var printed = new StringWriter();

        // No console input is given, so the run must finish from its arguments alone.
        Assert.Equal(0, CaptureDump.Run([capture, "--out", outDir, "--markers", markers], TextReader.Null, printed));

        string Output(string suffix) => Directory.GetFiles(outDir, "*" + suffix).Single();
        // The copy holds every packet written: the SYN, 40 + 1 + 1 + 40 + 1 segments, 84 in all.
        Assert.Equal(84, CaptureFileSource.ReadAll(Output(".pcapng"), _ => { }));

        var lines = File.ReadLines(Output(".jsonl")).Select(l => JsonDocument.Parse(l).RootElement).ToList();
        List<JsonElement> Of(string type) => lines.Where(l => l.GetProperty("type").GetString() == type).ToList();
        Assert.Equal("replay", lines[0].GetProperty("mode").GetString());
        Assert.Equal("session", lines[0].GetProperty("type").GetString());
        Assert.True(Of("flow").Single().GetProperty("aligned").GetBoolean());
        Assert.Equal("repère", Of("marker").Single().GetProperty("label").GetString());
        var bundle = Of("bundle").Single();
        Assert.True(bundle.GetProperty("ok").GetBoolean());
        Assert.Equal(24, bundle.GetProperty("raw").GetInt32());
        var frames = Of("frame");
        // 81 heartbeats = 40 before the gap + 1 inside the bundle + 40 after it.
        Assert.Equal(81, frames.Count(f => f.GetProperty("op").GetString() == "00 36"));
        var fromBundle = frames.Single(f => f.GetProperty("src").GetString() == "lz4" && f.GetProperty("op").GetString() == "41 36");
        Assert.Equal(("spawn", "b1"), (fromBundle.GetProperty("name").GetString(), fromBundle.GetProperty("path").GetString()));
        var host = frames.Single(f => f.GetProperty("op").GetString() == "12 34");
        var embedded = frames.Single(f => f.GetProperty("src").GetString() == "emb");
        Assert.Equal(("0e 38", "070707"), (embedded.GetProperty("op").GetString(), embedded.GetProperty("hex").GetString()));
        // An embedded frame's path is the sequence number of the frame that carries it.
        Assert.Equal(host.GetProperty("n").GetInt64().ToString(), embedded.GetProperty("path").GetString());
        Assert.Single(Of("gap"));
        var stats = lines[^1];
        Assert.Equal("stats", stats.GetProperty("type").GetString());
        Assert.Equal((1, 1, 0), (stats.GetProperty("tcp_gaps").GetInt32(), stats.GetProperty("frames_emb").GetInt32(), stats.GetProperty("resyncs").GetInt32()));

        var census = JsonDocument.Parse(File.ReadAllText(Output(".census.json"))).RootElement;
        Assert.Equal(81, census.GetProperty("heartbeats").GetInt32());
        Assert.InRange(census.GetProperty("heartbeat_rate").GetDouble(), 19, 21);
        Assert.Equal(1, census.GetProperty("bundles_ok").GetInt32());
        var spawns = census.GetProperty("opcodes").GetProperty("41 36");
        // The spawn is seen twice: once at the top level and once out of the LZ4 bundle.
        Assert.Equal((2, 1, 1), (spawns.GetProperty("count").GetInt32(), spawns.GetProperty("top").GetInt32(), spawns.GetProperty("lz4").GetInt32()));
        // Only the lost segment fails a check.
        var failed = census.GetProperty("checks").EnumerateArray().Where(c => !c.GetProperty("ok").GetBoolean()).Select(c => c.GetProperty("text").GetString()).ToList();
        Assert.StartsWith("TCP gaps", Assert.Single(failed));
        Assert.Contains("[WARN] TCP gaps", printed.ToString());
    }
}
