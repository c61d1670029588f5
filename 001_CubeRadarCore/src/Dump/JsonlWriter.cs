/*
 * Writes capture events as JSON Lines, with each public method emitting one object tagged by its
 * type field. One Utf8JsonWriter over a buffered file stream is reused for every line. Begin opens
 * the object, and End closes it, flushes, appends the newline and resets the writer. Each method
 * holds _gate for the whole object, so lines from different threads never interleave.
 * WriteMarkerFields is shared with DumpSession's sidecar log, so both carry the same marker
 * fields.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using CubeRadar.Core.Capture;
using CubeRadar.Core.Protocol;

namespace CubeRadar.Core.Dump;

/// <summary>
/// A note pinned to wall-clock time. The same record goes into the JSONL event
/// stream and the sidecar log so it can be interleaved when the packets are
/// read back later.
/// </summary>
public sealed record Marker(long TimeMs, string Label, string? Text, string Via);

/// <summary>
/// Newline-delimited JSON for offline analysis: one object per flow, marker,
/// frame, expanded bundle and counter snapshot. Frame bodies are hex (lowercase,
/// no separator) so `jq`, `grep` and `xxd -r -p` all work on the result.
/// </summary>
public sealed class JsonlWriter : IDisposable
{
    readonly Stream _out;
    readonly Utf8JsonWriter _w;
    readonly OpcodeBook _book;
    /// <summary>
    /// Held for each whole line, so two callers never mix their fields in the one writer.
    /// </summary>
    readonly object _gate = new();

    public JsonlWriter(string path, OpcodeBook book)
    {
        Path = path;
        _book = book;
        // FileMode.Create truncates any existing file; FileShare.Read lets other tools read it
        // while writing continues; 64 KiB buffer.
        _out = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024);
        _w = new Utf8JsonWriter(_out, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    public string Path { get; }
    /// <summary>
    /// Completed lines, counted in End.
    /// </summary>
    public long Lines { get; private set; }

    /// <summary>If false, heartbeats (opcode 0x36) are counted but not written.</summary>
    public bool WriteHeartbeats { get; init; } = true;

    public void Session(string mode, string source, string version)
    {
        lock (_gate)
        {
            Begin("session");
            // Unlike the other line types, the session time is wall-clock now rather than packet
            // time.
            _w.WriteNumber("t", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            _w.WriteString("mode", mode);
            _w.WriteString("source", source);
            _w.WriteString("tool", version);
            End();
        }
    }

    public void Flow(GameFlow f)
    {
        lock (_gate)
        {
            Begin("flow");
            _w.WriteNumber("t", f.LockedAtMs);
            _w.WriteNumber("flow", f.Id);
            // The flow key's source is written as the server and its destination as the client.
            _w.WriteString("server", $"{f.Key.Src}:{f.Key.SrcPort}");
            _w.WriteString("client", $"{f.Key.Dst}:{f.Key.DstPort}");
            _w.WriteBoolean("aligned", f.Aligned);
            End();
        }
    }

    public void Frame(GameFlow flow, in FrameMeta m, ReadOnlySpan<byte> body)
    {
        // Heartbeats are dropped before the lock, since the check touches no shared state.
        if (!WriteHeartbeats && m.Opcode == 0x36) return;
        lock (_gate)
        {
            Begin("frame");
            _w.WriteNumber("n", m.Seq);
            _w.WriteNumber("t", flow.TimeMs);
            _w.WriteNumber("flow", flow.Id);
            _w.WriteString("src", Source(m.Source));
            _w.WriteNumber("depth", m.Depth);
            // Path and flag are written only when present: an empty path or a negative flag means
            // none.
            if (m.Path.Length > 0) _w.WriteString("path", m.Path);
            _w.WriteString("op", OpcodeBook.Hex(m.Opcode));
            // The name field appears only for opcodes the book knows.
            if (_book.All.TryGetValue(m.Opcode, out var info)) _w.WriteString("name", info.Name);
            _w.WriteNumber("len", body.Length);
            _w.WriteNumber("wire", m.WireSize);
            if (m.Flag >= 0) _w.WriteNumber("flag", m.Flag);
            // Lowercase hex, two characters per byte: bytes 0x0A 0xFF give "0aff".
            _w.WriteString("hex", Convert.ToHexStringLower(body));
            End();
        }
    }

    public void Bundle(GameFlow flow, in BundleMeta m)
    {
        lock (_gate)
        {
            Begin("bundle");
            _w.WriteNumber("id", m.Id);
            _w.WriteNumber("t", flow.TimeMs);
            _w.WriteNumber("flow", flow.Id);
            _w.WriteString("src", Source(m.Source));
            _w.WriteNumber("depth", m.Depth);
            if (m.Path.Length > 0) _w.WriteString("path", m.Path);
            // A host sequence of 0 is left out.
            if (m.HostSeq != 0) _w.WriteNumber("host", m.HostSeq);
            _w.WriteNumber("raw", m.RawSize);
            _w.WriteNumber("zlen", m.CompressedSize);
            _w.WriteNumber("out", m.DecodedSize);
            _w.WriteBoolean("ok", m.Ok);
            End();
        }
    }

    public void Gap(GameFlow flow, long timeMs)
    {
        lock (_gate)
        {
            Begin("gap");
            _w.WriteNumber("t", timeMs);
            _w.WriteNumber("flow", flow.Id);
            End();
        }
    }

    public void Marker(Marker m)
    {
        lock (_gate)
        {
            Begin("marker");
            WriteMarkerFields(_w, m);
            End();
        }
    }

    public static void WriteMarkerFields(Utf8JsonWriter w, Marker m)
    {
        w.WriteNumber("t", m.TimeMs);
        // The local field renders the same instant as local clock time, such as 14:03:07.250;
        // ReadMarkerLog reads back only t.
        w.WriteString("local", DateTimeOffset.FromUnixTimeMilliseconds(m.TimeMs).ToLocalTime().ToString("HH:mm:ss.fff"));
        w.WriteString("label", m.Label);
        // Null or empty text is omitted, which ReadMarkerLog reads back as null.
        if (!string.IsNullOrEmpty(m.Text)) w.WriteString("text", m.Text);
        w.WriteString("via", m.Via);
    }

    public void Stats(long timeMs, IReadOnlyDictionary<string, long> values)
    {
        lock (_gate)
        {
            Begin("stats");
            _w.WriteNumber("t", timeMs);
            // Each counter becomes its own top-level field beside type and t, named by its
            // dictionary key.
            foreach (var (k, v) in values) _w.WriteNumber(k, v);
            End();
        }
    }

    public void Flush()
    {
        // End has already pushed every finished line into the stream, so flushing the stream is
        // enough.
        lock (_gate) _out.Flush();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // The JSON writer is disposed before the stream it writes into.
            _w.Dispose();
            _out.Dispose();
        }
    }

    /// <summary>
    /// Any source other than Top and Bundle is written as "emb".
    /// </summary>
    public static string Source(FrameSource s) => s switch
    {
        FrameSource.Top => "top",
        FrameSource.Bundle => "lz4",
        _ => "emb",
    };

    void Begin(string type)
    {
        _w.WriteStartObject();
        _w.WriteString("type", type);
    }

    void End()
    {
        _w.WriteEndObject();
        // Flush moves the closed object into the stream before the newline byte is written
        // directly, keeping the newline after the brace; Reset lets the same writer start a new
        // root object, which it would otherwise reject.
        _w.Flush();
        _out.WriteByte((byte)'\n');
        _w.Reset();
        Lines++;
    }
}
