/*
 * Ties one capture run together. Each packet passed to OnPacket is counted, optionally copied to a
 * pcapng file, and parsed into a TCP segment for the StreamTracker. The tracker's frame and bundle
 * callbacks then update the census and the optional JSONL writer before the Tap hook. One lock,
 * _gate, guards the counters, the replay-marker queue and every sink, so packets, user markers and
 * health reads may arrive from different threads. Replayed markers wait in a time-ordered queue
 * until packet time passes them. Finish drains the rest and writes stats and the census, and
 * Dispose closes the files.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using CubeRadar.Core.Capture;
using CubeRadar.Core.Protocol;
using SharpPcap;

namespace CubeRadar.Core.Dump;

/// <summary>
/// One capture run, wired the way the recorder always wants: every packet goes
/// through the segment tracker and, optionally, a pcapng file; every frame goes
/// through the census and, optionally, a JSONL file. The sinks are
/// materialized here, so a frame is decoded once no matter how many consumers
/// are behind it.
/// </summary>
public sealed class DumpSession : IDisposable
{
    /// <summary>
    /// Serializes packet feeding, marker writing, health reads, stats and shutdown across callers.
    /// </summary>
    readonly object _gate = new();
    readonly OpcodeBook _book;
    readonly StreamWriter? _markerLog;
    /// <summary>
    /// Markers from a sidecar log, sorted by QueueReplayMarkers and released by OnPacket once
    /// packet timestamps reach them.
    /// </summary>
    readonly Queue<Marker> _replayMarkers = new();

    public DumpSession(OpcodeBook book, DumpOptions options, string? jsonlPath = null,
        string? pcapngPath = null, string? markerLogPath = null)
    {
        _book = book;
        Tracker = new StreamTracker { ScanEmbedded = options.ScanEmbedded };
        // The JSONL writer is opened outside the try, so if it throws, nothing else is open yet.
        if (jsonlPath != null) Jsonl = new JsonlWriter(jsonlPath, book) { WriteHeartbeats = options.WriteHeartbeats };
        try
        {
            if (pcapngPath != null) Pcap = new PcapNgWriter(pcapngPath, "aion2-cube-radar " + Version);
            // The sidecar log appends, so markers from earlier runs on the same path stay in it;
            // AutoFlush puts each marker line on disk as soon as it is written.
            if (markerLogPath != null) _markerLog = new StreamWriter(markerLogPath, append: true) { AutoFlush = true };
        }
        catch
        {
            // The caller gets no session to dispose, so what was already opened is closed here.
            Jsonl?.Dispose();
            Pcap?.Dispose();
            throw;
        }

        // All tracker output is routed through OnFrame and OnBundle, so each decoded frame reaches
        // the census, JSONL and Tap from one place.
        Tracker.OnFrame = OnFrame;
        Tracker.OnBundle = OnBundle;
        // A newly locked flow is written to JSONL before outside FlowLocked subscribers hear of
        // it.
        Tracker.FlowLocked += f =>
        {
            Jsonl?.Flow(f);
            FlowLocked?.Invoke(f);
        };
        // Gaps the tracker skips are only logged to JSONL, not counted in the census here.
        Tracker.GapSkipped += (f, t) => Jsonl?.Gap(f, t);
    }

    public static string Version =>
        typeof(DumpSession).Assembly.GetName().Version?.ToString(3) ?? "0";

    public StreamTracker Tracker { get; }
    public JsonlWriter? Jsonl { get; }
    public PcapNgWriter? Pcap { get; }
    public Census Census { get; } = new();

    public long Packets { get; private set; }
    public long LastPacketMs { get; private set; }

    /// <summary>Per-frame hook, called after the census and the JSONL writer.</summary>
    public FrameSink? Tap { get; set; }

    /// <summary>Raised when the tracker locks onto a game flow.</summary>
    public event Action<GameFlow>? FlowLocked;

    /// <summary>Feed a live packet: pcapng copy and segment reassembly together, under one lock.</summary>
    public void OnPacket(RawCapture raw, string interfaceName, string? interfaceDescription = null)
    {
        lock (_gate)
        {
            Packets++;
            var ts = raw.Timeval;

            if (Pcap != null)
            {
                // Asks the pcapng writer for an interface entry matching this adapter name and
                // link-layer type; the packet record below refers to it.
                var ifc = Pcap.Interface(interfaceName, (int)raw.LinkLayerType, interfaceDescription);
                // Timestamp in microseconds: 12 s and 345678 µs give 12345678.
                Pcap.WritePacket(ifc, ts.Seconds * 1_000_000UL + ts.MicroSeconds, raw.Data, raw.PacketLength);
            }

            // Same time in milliseconds (12 s and 345678 µs give 12345); it is set before the
            // marker release and the segment parse so both see this packet's time.
            LastPacketMs = (long)ts.Seconds * 1000 + (long)ts.MicroSeconds / 1000;
            // Releases every queued replay marker stamped at or before this packet, so each lands
            // in the JSONL just ahead of the traffic that followed it.
            while (_replayMarkers.Count > 0 && _replayMarkers.Peek().TimeMs <= LastPacketMs)
                WriteMarker(_replayMarkers.Dequeue());

            // A packet that SegmentReader cannot read is still counted and written to pcapng but
            // never reaches the tracker.
            if (SegmentReader.TryRead(raw, out var seg))
                Tracker.OnSegment(seg.TimeMs, seg.Key, seg.Seq, seg.Syn, seg.FinOrRst, seg.Payload);
        }
    }

    public void AddMarker(Marker m)
    {
        lock (_gate)
        {
            // A live marker is counted and written to JSONL at once, and also appended to the
            // sidecar log so a later replay can queue it again.
            WriteMarker(m);
            if (_markerLog != null)
            {
                using var ms = new MemoryStream();
                // The writer is disposed before ms.ToArray, which flushes its buffered output into
                // the stream; reading earlier could yield an empty or partial line.
                using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                {
                    w.WriteStartObject();
                    w.WriteString("type", "marker");
                    JsonlWriter.WriteMarkerFields(w, m);
                    w.WriteEndObject();
                }
                _markerLog.WriteLine(System.Text.Encoding.UTF8.GetString(ms.ToArray()));
            }
        }
    }

    public void QueueReplayMarkers(IEnumerable<Marker> markers)
    {
        // Sorting matters because OnPacket only checks the head of the queue; markers already
        // queued are not re-sorted against a later batch.
        lock (_gate)
            foreach (var marker in markers.OrderBy(m => m.TimeMs))
                _replayMarkers.Enqueue(marker);
    }

    /// <summary>Read back a marker sidecar log.</summary>
    public static List<Marker> ReadMarkerLog(string path)
    {
        var list = new List<Marker>();
        // Blank lines and lines whose type is not marker are skipped; invalid JSON or a marker
        // without t or label throws.
        foreach (var line in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            using var doc = JsonDocument.Parse(line);
            var r = doc.RootElement;
            if (!r.TryGetProperty("type", out var t) || t.GetString() != "marker") continue;
            // A missing text becomes null, and a missing or null via becomes an empty string.
            list.Add(new Marker(
                r.GetProperty("t").GetInt64(),
                r.GetProperty("label").GetString() ?? "",
                r.TryGetProperty("text", out var txt) ? txt.GetString() : null,
                r.TryGetProperty("via", out var via) ? via.GetString() ?? "" : ""));
        }
        return list;
    }

    public Dictionary<string, long> Health(CaptureHealth? npcap = null)
    {
        lock (_gate)
        {
            // The census builds the counters from tracker state and the optional Npcap numbers;
            // the session adds its packet count on top.
            var h = Census.Health(Tracker, npcap);
            h["packets"] = Packets;
            return h;
        }
    }

    /// <summary>
    /// Runs the caller's reader under the session lock, so several properties come from one moment
    /// with no OnPacket call in between.
    /// </summary>
    public T Read<T>(Func<DumpSession, T> read)
    {
        lock (_gate)
            return read(this);
    }

    public void WriteStats(CaptureHealth? npcap = null)
    {
        // Health takes the lock on its own, and the writes below take it again, so packets may be
        // counted in between.
        var h = Health(npcap);
        lock (_gate)
        {
            // The stats line is stamped with packet time, not wall-clock time; both files are
            // flushed so readers can follow them during capture.
            Jsonl?.Stats(LastPacketMs, h);
            Jsonl?.Flush();
            Pcap?.Flush();
        }
    }

    /// <summary>Drain the queued markers, close out the counters, write the census, and say what was kept.</summary>
    /// <returns>The banner lines the caller prints.</returns>
    public string Finish(string? censusPath, CaptureHealth? npcap = null)
    {
        // Markers whose time lies past the last packet are written now, so none from the sidecar
        // log are dropped.
        lock (_gate)
            while (_replayMarkers.Count > 0)
                WriteMarker(_replayMarkers.Dequeue());

        var health = Health(npcap);
        lock (_gate)
        {
            Jsonl?.Stats(LastPacketMs, health);

            if (censusPath != null)
            {
                var doc = Census.ToJson(_book, health);
                // Adds every locked flow as "id: key" to the census document before it is written
                // as indented JSON.
                doc["flows"] = Tracker.GameFlows.Select(f => $"{f.Id}: {f.Key}").ToList();
                File.WriteAllText(censusPath, JsonSerializer.Serialize(doc,
                    new JsonSerializerOptions { WriteIndented = true }));
            }

            Jsonl?.Flush();
            Pcap?.Flush();
            // The report uses the same health snapshot as the final stats line.
            return Census.Report(_book, health);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            Jsonl?.Dispose();
            Pcap?.Dispose();
            _markerLog?.Dispose();
        }
    }

    void WriteMarker(Marker m)
    {
        // Every marker, live or replayed, passes here, so the census count covers both.
        Census.Markers++;
        Jsonl?.Marker(m);
    }

    void OnFrame(GameFlow flow, in FrameMeta m, ReadOnlySpan<byte> body)
    {
        // The census sees every frame, including heartbeats that the JSONL writer may drop; Tap
        // runs last.
        Census.AddFrame(flow.TimeMs, in m, body);
        Jsonl?.Frame(flow, in m, body);
        Tap?.Invoke(flow, in m, body);
    }

    void OnBundle(GameFlow flow, in BundleMeta m)
    {
        // Bundles reach the census and JSONL only; Tap receives no bundle events.
        Census.AddBundle(in m);
        Jsonl?.Bundle(flow, in m);
    }
}
