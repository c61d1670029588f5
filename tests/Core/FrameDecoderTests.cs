using CubeRadar.Core.Protocol;
using Seltatra.Tests.Support;

namespace Seltatra.Tests.Core;

public sealed class FrameDecoderTests
{
    static readonly byte[] Spawn = CaptureBuilder.Frame(0x4136, new byte[] { 1, 2, 3, 4, 5, 6 });
    static readonly byte[] Beat = CaptureBuilder.Heartbeat(1_700_000_000_123);
    static readonly byte[] Inner = CaptureBuilder.Frame(0x0e38, new byte[] { 7, 7, 7 });

    /// <summary>Decodes the chunks in order; the log holds one line per frame or bundle.</summary>
    static (List<string> Log, FrameDecoder Decoder) Decode(bool aligned, bool scan, params byte[][] chunks)
    {
        var log = new List<string>();
        // Top-level frames have an empty path, which gives the double space in lines such as "Top
        // 0  4136".
        var d = new FrameDecoder(
            (in FrameMeta m, ReadOnlySpan<byte> body) => log.Add($"{m.Source} {m.Depth} {m.Path} {m.Opcode:x4}"),
            (in BundleMeta m) => log.Add($"bundle {m.Source} {m.Depth} {m.Path} host{m.HostSeq} {m.Ok}"),
            aligned, scan);
        foreach (var c in chunks) d.Feed(c);
        return (log, d);
    }

    [Theory]
    [InlineData("ok", true, 2, 0, 0, 0)]
    [InlineData("mismatch", true, 2, 0, 0, 1)]
    [InlineData("bad", false, 0, 1, 0, 0)]
    [InlineData("truncated", false, 0, 0, 1, 0)]
    public void BundlesOpenAndTheirFaultsCount(string kind, bool ok, int inside, int bad, int truncated, int mismatch)
    {
        // A flag-1 frame with a three-byte body stands for a bundle cut short.
        var bundle = kind == "truncated" ? CaptureBuilder.Frame(0, new byte[] { 24, 0, 0 }, flag: 1) : CaptureBuilder.Bundle(Beat, Spawn);
        // Alters one header byte so the declared size disagrees, while the bundle still opens.
        if (kind == "mismatch") bundle[5]++;
        // Everything past the first 9 bytes is overwritten, so the bundle body cannot be opened.
        if (kind == "bad") Array.Fill(bundle, (byte)0xFF, 9, bundle.Length - 9);

        var (log, d) = Decode(true, true, bundle, Spawn);

        // The first line logged is the bundle's own, ending with its Ok flag.
        Assert.EndsWith(ok.ToString(), log[0]);
        Assert.Equal(inside, log.Count(l => l == "Bundle 1 b1 0036" || l == "Bundle 1 b1 4136"));
        // The frame after the bundle is still found where it stands.
        Assert.Equal("Top 0  4136", log[^1]);
        Assert.Equal((1, bad, truncated, mismatch, inside), ((int)d.Bundles, (int)d.BadBundles, (int)d.TruncatedBundles, (int)d.BundleSizeMismatches, (int)d.BundleFrames));
    }

    [Theory]
    [InlineData(true, "020000", 1, 1, 3)]   // a short frame
    [InlineData(true, "070009", 0, 1, 3)]   // an unknown flag
    [InlineData(false, "abcdef", 0, 1, 3)]  // joined mid-frame
    [InlineData(false, "", 0, 0, 0)]        // joined on a frame start
    public void LostBoundaryIsFoundAgain(bool aligned, string junk, int shortFrames, int resyncs, int dropped)
    {
        byte[] stream = [.. Convert.FromHexString(junk), .. Beat, .. Beat, .. Spawn];
        // Whole or byte by byte, the same frames come out.
        foreach (var chunks in new[] { new[] { stream }, stream.Select(x => new[] { x }).ToArray() })
        {
            var (log, d) = Decode(aligned, true, chunks);
            Assert.Equal(["Top 0  0036", "Top 0  0036", "Top 0  4136"], log);
            // Dropped bytes equal the three junk bytes. Junk that is read as a frame header also
            // counts as a resync.
            Assert.Equal((shortFrames, resyncs, dropped), ((int)d.ShortFrames, (int)d.Resyncs, (int)d.DroppedBytes));
        }
    }

    [Fact]
    public void GapRestartsAtTheNextFrameStart()
    {
        // The last chunk is a partial heartbeat. Reset discards it, so the next frame decodes from
        // its start and no resync is counted.
        var (log, d) = Decode(true, true, Beat, Beat[..7]);
        d.Reset();
        d.Feed(Spawn);
        d.Feed(Beat);
        Assert.Equal(["Top 0  0036", "Top 0  4136", "Top 0  0036"], log);
        Assert.Equal(0, d.Resyncs);
    }

    /// <summary>
    /// With scanning off, bodies are not searched for embedded frames.
    /// </summary>
    public static TheoryData<bool, byte[], string[]> EmbeddedCases => new()
    {
        { true, CaptureBuilder.Frame(0x1234, [1, 2, 3, .. Inner]), ["Top 0  1234", "Embedded 1 1 0e38"] },
        { false, CaptureBuilder.Frame(0x1234, [1, 2, 3, .. Inner]), ["Top 0  1234"] },
        { true, CaptureBuilder.Frame(0x1234, [.. Inner, .. Spawn]), ["Top 0  1234", "Embedded 1 1 0e38", "Embedded 1 1 4136"] },
        // Ordinary bodies: a clock, and a count followed by zeros that reads as size 6 and flag 0.
        { true, Beat, ["Top 0  0036"] },
        { true, CaptureBuilder.Frame(0x2222, [9, 9, 6, 0, 0, 0, 0, 0]), ["Top 0  2222"] },
        { true, CaptureBuilder.Frame(0x1234, [9, .. CaptureBuilder.Bundle(Spawn)]), ["Top 0  1234", "bundle Embedded 1 1 host1 True", "Bundle 2 1/b1 4136"] },
        { true, CaptureBuilder.Bundle(CaptureBuilder.Frame(0x1234, [1, 2, 3, .. Inner])), ["bundle Top 0  host0 True", "Bundle 1 b1 1234", "Embedded 2 b1/1 0e38"] },
    };

    [Theory]
    [MemberData(nameof(EmbeddedCases))]
    public void EmbeddedFramesFollowTheRule(bool scan, byte[] stream, string[] expected)
    {
        var (log, d) = Decode(true, scan, stream);
        Assert.Equal(expected, log);
        // The embedded counters must match the lines logged for them exactly.
        Assert.Equal(log.Count(l => l.StartsWith("Embedded")), d.EmbeddedFrames);
        Assert.Equal(log.Count(l => l.StartsWith("bundle Embedded")), d.EmbeddedBundles);
    }
}
