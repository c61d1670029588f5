/*
 * Census gathers per-opcode and stream-wide counts as frames and bundles are fed through AddFrame
 * and AddBundle, then renders them as a text report or as a JSON-ready dictionary. Health is
 * separate and static: it builds a counter dictionary from a StreamTracker's game flows, and that
 * dictionary is then handed to Report, Checks and ToJson. Checks turns heartbeat timing, the
 * server clock span, opcode 0x4136 counts and the health counters into OK or WARN verdicts. Report
 * and ToJson each call Checks, so both outputs carry the verdicts. Opcode 0x0036 is treated as the
 * heartbeat, and the leading little-endian i64 of its body is read as server time.
 */
using System.Globalization;
using System.Text;
using CubeRadar.Core.Capture;
using CubeRadar.Core.Protocol;

namespace CubeRadar.Core.Dump;

/// <summary>
/// Bookkeeping during a salvage run.
///
/// This is deliberately <b>not</b> the decoder. It counts what it saw, how long each opcode
/// lived, and does the handful of cheap checks (does the heartbeat run at
/// 20/s, are the server timestamps monotonic, does <c>41 36</c> exist) that tell you the stream survived.
/// </summary>
public sealed class Census
{
    /// <summary>
    /// Entries are created the first time AddFrame sees an opcode. Because OpStat is a class, the
    /// stored instance is updated in place.
    /// </summary>
    public Dictionary<ushort, OpStat> Ops { get; } = new();

    public long Frames { get; private set; }
    public long FirstMs { get; private set; }
    public long LastMs { get; private set; }
    public long Heartbeats { get; private set; }
    public long FirstHeartbeatMs { get; private set; }
    public long LastHeartbeatMs { get; private set; }

    /// <summary>
    /// The <c>i64</c> at the start of the heartbeat body.
    /// </summary>
    public long FirstServerMs { get; private set; }

    public long LastServerMs { get; private set; }

    public long BundlesOk { get; private set; }

    public long BundlesBad { get; private set; }

    public long EmbeddedBundles { get; private set; }
    public int MaxDepth { get; private set; }

    /// <summary>
    /// Census never changes this value itself; a caller sets it, and Census only reports and
    /// serializes it.
    /// </summary>
    public long Markers { get; set; }

    public void AddFrame(long timeMs, in FrameMeta m, ReadOnlySpan<byte> body)
    {
        Frames++;
        // Zero means "unset" here, so a frame stamped at time 0 does not fix FirstMs; the next
        // nonzero time does. LastMs takes the maximum, so a late out-of-order frame cannot shrink
        // the span.
        if (FirstMs == 0) FirstMs = timeMs;
        LastMs = Math.Max(LastMs, timeMs);
        MaxDepth = Math.Max(MaxDepth, m.Depth);

        // MinLen in a new OpStat starts at int.MaxValue, so the first body length replaces it. The
        // per-opcode LastMs below is the last frame seen, not the latest time.
        if (!Ops.TryGetValue(m.Opcode, out var s)) Ops[m.Opcode] = s = new() { FirstMs = timeMs };
        s.Count++;
        s.LastMs = timeMs;
        s.Bytes += body.Length;
        s.MinLen = Math.Min(s.MinLen, body.Length);
        s.MaxLen = Math.Max(s.MaxLen, body.Length);
        // Any source other than Top or Bundle is counted as Embedded.
        switch (m.Source)
        {
            case FrameSource.Top: s.Top++; break;
            case FrameSource.Bundle: s.Bundle++; break;
            default: s.Embedded++; break;
        }

        if (m.Opcode == 0x0036)
        {
            Heartbeats++;
            if (FirstHeartbeatMs == 0) FirstHeartbeatMs = timeMs;
            LastHeartbeatMs = timeMs;
            // A heartbeat shorter than 8 bytes still counts toward the rate but leaves the server
            // times untouched. FirstServerMs also uses 0 as "unset".
            if (body.Length >= 8)
            {
                var serverMs = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(body);
                if (FirstServerMs == 0) FirstServerMs = serverMs;
                LastServerMs = serverMs;
            }
        }
    }

    public void AddBundle(in BundleMeta m)
    {
        if (m.Ok) BundlesOk++; else BundlesBad++;
        // An embedded bundle is counted only when it carries a nonzero host sequence.
        if (m.Source == FrameSource.Embedded && m.HostSeq != 0) EmbeddedBundles++;
    }

    /// <summary>Heartbeats per second over the span between the first and last one. 0 if there were fewer than two.</summary>
    public double HeartbeatRate => Heartbeats >= 2 && LastHeartbeatMs > FirstHeartbeatMs
        ? (Heartbeats - 1) * 1000.0 / (LastHeartbeatMs - FirstHeartbeatMs)
        : 0;

    /// <summary>
    /// Each decoder and reassembler counter is summed across all game flows. The npcap keys are
    /// added only when capture health is passed in, and Checks relies on that to decide whether to
    /// emit its drop check.
    /// </summary>
    public static Dictionary<string, long> Health(StreamTracker tracker, CaptureHealth? npcap = null)
    {
        var flows = tracker.GameFlows;
        var health = new Dictionary<string, long>
        {
            ["segments"] = tracker.Segments,
            ["game_bytes"] = tracker.GameBytes,
            ["flows"] = flows.Count,
            ["frames"] = flows.Sum(f => f.Decoder.Frames),
            ["frames_top"] = flows.Sum(f => f.Decoder.TopFrames),
            ["frames_lz4"] = flows.Sum(f => f.Decoder.BundleFrames),
            ["frames_emb"] = flows.Sum(f => f.Decoder.EmbeddedFrames),
            ["bundles"] = flows.Sum(f => f.Decoder.Bundles),
            ["bundles_emb"] = flows.Sum(f => f.Decoder.EmbeddedBundles),
            ["bad_bundles"] = flows.Sum(f => f.Decoder.BadBundles),
            ["truncated_bundles"] = flows.Sum(f => f.Decoder.TruncatedBundles),
            ["bundle_size_mismatch"] = flows.Sum(f => f.Decoder.BundleSizeMismatches),
            ["short_frames"] = flows.Sum(f => f.Decoder.ShortFrames),
            ["resyncs"] = flows.Sum(f => f.Decoder.Resyncs),
            ["dropped_bytes"] = flows.Sum(f => f.Decoder.DroppedBytes),
            ["tcp_gaps"] = flows.Sum(f => f.Reassembler.Gaps),
            ["tcp_duplicates"] = flows.Sum(f => f.Reassembler.Duplicates),
            ["tcp_out_of_order"] = flows.Sum(f => f.Reassembler.OutOfOrder),
        };
        if (npcap is { } h)
        {
            health["npcap_received"] = h.Received;
            health["npcap_dropped"] = h.Dropped;
        }
        return health;
    }

    public string Report(OpcodeBook book, IReadOnlyDictionary<string, long> health, int top = 40)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        // The span is clamped to 1 ms so the per-second column never divides by zero. For example,
        // a single-frame capture gives 0.001 s, so one frame shows as 1000/s.
        var seconds = Math.Max(0.001, (LastMs - FirstMs) / 1000.0);
        sb.AppendLine(inv, $"-- census: {Frames:N0} frames over {seconds:N1} s, {Ops.Count} opcodes, max bundle depth {MaxDepth}, markers {Markers}");
        sb.AppendLine("   opcode name              count      /s    top    lz4    emb   min..max len  first..last s");
        // Only the `top` most frequent opcodes are listed. Their first and last times are shown in
        // seconds relative to the capture's FirstMs.
        foreach (var (opcode, s) in Ops.OrderByDescending(x => x.Value.Count).Take(top))
            sb.AppendLine(inv, $"   {OpcodeBook.Hex(opcode)}   {Trim(book.Name(opcode), 16),-16} {s.Count,8:N0} {s.Count / seconds,7:N2} {s.Top,6} {s.Bundle,6} {s.Embedded,6}   {s.MinLen,5}..{s.MaxLen,-6} {(s.FirstMs - FirstMs) / 1000.0,6:N1}..{(s.LastMs - FirstMs) / 1000.0,-6:N1}");
        if (Ops.Count > top)
            sb.AppendLine(inv, $"   … {Ops.Count - top} more opcodes (see census.json)");

        sb.AppendLine("-- health");
        foreach (var (name, value) in health)
            sb.AppendLine(inv, $"   {name,-22} {value,12:N0}");

        sb.AppendLine("-- checks");
        foreach (var (ok, text) in Checks(health))
            sb.AppendLine($"   [{(ok ? " OK " : "WARN")}] {text}");
        return sb.ToString();
    }

    /// <summary>The cheap invariants that say "this capture is trustworthy" or "something is off". Shown in the report and embedded in the JSON.</summary>
    public IEnumerable<(bool ok, string text)> Checks(IReadOnlyDictionary<string, long> h)
    {
        var inv = CultureInfo.InvariantCulture;
        var rate = HeartbeatRate;
        // The rate passes from 15 to 25 inclusive. With fewer than two heartbeats the rate is 0,
        // so this check warns.
        yield return (rate is >= 15 and <= 25, string.Create(inv, $"heartbeat rate {rate:N2}/s (expected ~20/s)"));

        var serverSpanSeconds = (LastServerMs - FirstServerMs) / 1000.0;
        var captureSpanSeconds = (LastHeartbeatMs - FirstHeartbeatMs) / 1000.0;
        // The server span must match the capture span within the larger of 2 s and 1 %. For a 600
        // s capture the tolerance is 6 s, so a 604 s server span passes. With no heartbeat span,
        // the check passes trivially.
        var monotonic = captureSpanSeconds <= 0 || Math.Abs(serverSpanSeconds - captureSpanSeconds) <= Math.Max(2, captureSpanSeconds * 0.01);
        yield return (monotonic, string.Create(inv, $"server clock span {serverSpanSeconds:N1} s vs capture span {captureSpanSeconds:N1} s"));

        var spawns = Ops.TryGetValue(0x4136, out var sp) ? sp.Count : 0;
        yield return (spawns > 0, $"spawn frames (41 36): {spawns:N0}");

        // Frames is floored at 1 so an empty health dictionary still yields a sensible allowance.
        var frames = Math.Max(1, h.GetValueOrDefault("frames"));
        var resyncs = h.GetValueOrDefault("resyncs");
        // The allowance is one resync per 10,000 frames, but never fewer than 2. For example,
        // 50,000 frames allow 5 resyncs.
        yield return (resyncs <= Math.Max(2, frames / 10_000), $"resyncs {resyncs:N0} for {frames:N0} frames");

        var bad = h.GetValueOrDefault("bad_bundles") + h.GetValueOrDefault("truncated_bundles");
        yield return (bad == 0, $"bad / truncated bundles {bad:N0}");

        var gaps = h.GetValueOrDefault("tcp_gaps");
        yield return (gaps == 0, $"TCP gaps (lost packets) {gaps:N0}");

        // This check appears only when Health was given capture statistics.
        if (h.TryGetValue("npcap_dropped", out var drop))
            yield return (drop == 0, $"Npcap drops {drop:N0}");
    }

    /// <summary>
    /// Unlike Report, the opcode table here is not limited to `top`: every opcode is included,
    /// ordered by count and keyed by its hex string.
    /// </summary>
    public Dictionary<string, object?> ToJson(OpcodeBook book, IReadOnlyDictionary<string, long> health) => new()
    {
        ["first_ms"] = FirstMs,
        ["last_ms"] = LastMs,
        ["frames"] = Frames,
        ["heartbeats"] = Heartbeats,
        ["heartbeat_rate"] = Math.Round(HeartbeatRate, 3),
        ["server_first_ms"] = FirstServerMs,
        ["server_last_ms"] = LastServerMs,
        ["bundles_ok"] = BundlesOk,
        ["bundles_bad"] = BundlesBad,
        ["bundles_embedded"] = EmbeddedBundles,
        ["max_depth"] = MaxDepth,
        ["markers"] = Markers,
        ["health"] = health,
        ["checks"] = Checks(health).Select(c => new Dictionary<string, object?> { ["ok"] = c.ok, ["text"] = c.text }).ToList(),
        ["opcodes"] = Ops.OrderByDescending(x => x.Value.Count).ToDictionary(
            x => OpcodeBook.Hex(x.Key),
            x => (object?)new Dictionary<string, object?>
            {
                ["name"] = book.Name(x.Key),
                ["count"] = x.Value.Count,
                ["top"] = x.Value.Top,
                ["lz4"] = x.Value.Bundle,
                ["emb"] = x.Value.Embedded,
                ["bytes"] = x.Value.Bytes,
                ["min_len"] = x.Value.MinLen,
                ["max_len"] = x.Value.MaxLen,
                ["first_ms"] = x.Value.FirstMs,
                ["last_ms"] = x.Value.LastMs,
            }),
    };

    public sealed class OpStat
    {
        /// <summary>
        /// These fields are public so AddFrame can update them in place. FirstMs and LastMs hold
        /// raw capture times.
        /// </summary>
        public long Count, Top, Bundle, Embedded, Bytes, FirstMs, LastMs;
        public int MinLen = int.MaxValue, MaxLen;
    }

    /// <summary>
    /// A long name is cut to n−1 characters plus an ellipsis, so it is exactly n characters wide.
    /// For example, a 20-character name with n = 16 becomes 15 characters plus "…".
    /// </summary>
    private static string Trim(string s, int n) => s.Length <= n ? s : s[..(n - 1)] + "…";
}
