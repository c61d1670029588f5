using System.Buffers.Binary;
using K4os.Compression.LZ4;

namespace CubeRadar.Core.Protocol;

/// <summary>Receives one frame the decoder cut; the body is only valid during the call.</summary>
public delegate void DecodedFrame(in FrameMeta meta, ReadOnlySpan<byte> body);

/// <summary>Receives one bundle the decoder opened, whether it decoded or not.</summary>
public delegate void DecodedBundle(in BundleMeta meta);

/// <summary>
/// Cuts one flow's ordered server bytes into frames.
/// Top frame: u16le size (the whole frame, these two bytes included, at least 5), u8 flag,
/// u16be opcode (high byte first), then the body. Flag 0 is a plain frame; flag 1 is a bundle
/// whose body is u32le raw size followed by one LZ4 block that decodes to frames of the same layout.
/// Heartbeat: opcode 0x0036, body starting with the server's i64le milliseconds, about 20 a second.
/// <para>
/// A bundle's own opcode is not used and it is not a frame: it is reported as a <see cref="BundleMeta"/>
/// (ids count from 1 per flow), then the frames it decodes to (source Bundle, one level deeper, path
/// "b{id}" after the bundle's own path). A bundle body shorter than 5 bytes (raw size plus at least one
/// block byte) is truncated; a block LZ4 cannot decode is bad; a block that decodes to another size
/// than the raw size is a size mismatch, and its frames are still cut (only truncated and bad bundles
/// are reported not Ok). Decoded frames are cut from the
/// start; a size under 5 counts as a short frame and ends the bundle, as does a frame running past it.
/// </para>
/// <para>
/// Embedded frames (when scanning): the body of every plain frame is searched for the smallest offset k
/// from which the rest of the body is exactly a run of one or more complete frames of the same layout,
/// the last one ending exactly at the body's end: a plain frame there has flag 0, size at least 6 (it
/// carries a body) and an opcode other than 0000 (a body ending in a small count and zeros must not look
/// like a frame); a bundle has flag 1 and size at least 10. Those frames are cut as above with source Embedded,
/// one level deeper than the host, path "{host seq}" after the host's own path (so "12" or "b3/12");
/// bundles among them carry HostSeq = the host's seq. Their bodies are searched in turn. Frame seqs
/// count from 1 per flow in delivery order: a host comes before what it holds.
/// </para>
/// <para>
/// Resync: a header whose size is under 5 (a short frame) or whose flag is not 0 or 1 loses the frame
/// boundary; so do a gap in the stream (<see cref="Reset"/>) and joining a connection mid-stream. A
/// header is plausible when its size is at least 5 and its flag 0 or 1. While the boundary is lost, an
/// offset k is confirmed as a frame start when, following the sizes from k, three plausible headers
/// follow one another, or two frames end exactly where the bytes received so far end; it is refuted
/// when one of those headers is not plausible; otherwise it is undecided. The smallest confirmed offset
/// becomes the next frame start and the bytes before it are dropped; while none is confirmed, the
/// leading refuted bytes are dropped and the rest waits for more bytes. A search that dropped bytes
/// counts one resync and its dropped bytes; one that dropped none (a gap that ended on a frame
/// boundary) counts nothing.
/// </para>
/// </summary>
public sealed class FrameDecoder
{
    const int HeaderSize = 5;
    readonly DecodedFrame _onFrame;
    readonly DecodedBundle _onBundle;
    byte[] _buf = new byte[8192];
    int _len;
    bool _lost;
    long _dropping, _seq, _bundleId;

    /// <param name="aligned">False when the first byte fed is not known to start a frame.</param>
    public FrameDecoder(DecodedFrame onFrame, DecodedBundle onBundle, bool aligned = true, bool scanEmbedded = true)
    {
        _onFrame = onFrame;
        _onBundle = onBundle;
        _lost = !aligned;
        ScanEmbedded = scanEmbedded;
    }

    public bool ScanEmbedded { get; }

    public long Frames { get; private set; }
    public long TopFrames { get; private set; }
    public long BundleFrames { get; private set; }
    public long EmbeddedFrames { get; private set; }
    public long Bundles { get; private set; }
    public long EmbeddedBundles { get; private set; }
    public long BadBundles { get; private set; }
    public long TruncatedBundles { get; private set; }
    public long BundleSizeMismatches { get; private set; }
    public long ShortFrames { get; private set; }
    public long Resyncs { get; private set; }
    public long DroppedBytes { get; private set; }

    /// <summary>The stream skipped bytes: what is buffered no longer leads anywhere, and the next frame start must be found.</summary>
    public void Reset()
    {
        _len = 0;
        _lost = true;
        _dropping = 0;
    }

    /// <summary>Appends the next ordered bytes and delivers every frame they complete.</summary>
    public void Feed(ReadOnlySpan<byte> bytes)
    {
        if (_len + bytes.Length > _buf.Length) Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _len + bytes.Length));
        bytes.CopyTo(_buf.AsSpan(_len));
        _len += bytes.Length;

        int p = 0;
        while (_len - p >= 3)
        {
            int size = BinaryPrimitives.ReadUInt16LittleEndian(_buf.AsSpan(p));
            int flag = _buf[p + 2];
            if (_lost)
            {
                // The smallest confirmed start wins; undecided ones before it are passed over, and
                // while none is confirmed only the leading refuted offsets are dropped.
                int found = -1, refuted = p;
                for (int k = p; k < _len && found < 0; k++)
                {
                    int c = Confirm(k);
                    if (c > 0) found = k;
                    else if (c < 0 && refuted == k) refuted = k + 1;
                }
                int to = found >= 0 ? found : refuted;
                _dropping += to - p;
                p = to;
                if (found < 0) break;
                if (_dropping > 0) { Resyncs++; DroppedBytes += _dropping; }
                _lost = false;
                _dropping = 0;
                continue;
            }
            if (size < HeaderSize || flag > 1)
            {
                if (size < HeaderSize) ShortFrames++;
                _lost = true;
                _dropping = 1;
                p++;
                continue;
            }
            if (_len - p < size) break;
            Cut(_buf.AsSpan(p, size), FrameSource.Top, 0, "", 0);
            p += size;
        }
        _len -= p;
        Buffer.BlockCopy(_buf, p, _buf, 0, _len);
    }

    /// <summary>1 when a frame start at k is confirmed, -1 when refuted, 0 while the bytes received cannot tell.</summary>
    int Confirm(int k)
    {
        for (int headers = 0; ; headers++)
        {
            if (k == _len) return headers >= 2 ? 1 : 0;
            if (_len - k < 3) return 0;
            if (!Plausible(k)) return -1;
            if (headers == 2) return 1;
            k += BinaryPrimitives.ReadUInt16LittleEndian(_buf.AsSpan(k));
        }
    }

    bool Plausible(int at) => BinaryPrimitives.ReadUInt16LittleEndian(_buf.AsSpan(at)) >= HeaderSize && _buf[at + 2] <= 1;

    /// <summary>One whole frame (header included) found in the stream, a bundle or a host body.</summary>
    void Cut(ReadOnlySpan<byte> frame, FrameSource source, int depth, string path, long hostSeq)
    {
        var body = frame[HeaderSize..];
        if (frame[2] == 1) { Open(body, source, depth, path, hostSeq); return; }
        var meta = new FrameMeta(++_seq, source, depth, path, BinaryPrimitives.ReadUInt16BigEndian(frame[3..]), frame.Length, frame[2]);
        Frames++;
        if (source == FrameSource.Top) TopFrames++;
        else if (source == FrameSource.Bundle) BundleFrames++;
        else EmbeddedFrames++;
        _onFrame(in meta, body);
        if (ScanEmbedded) ScanBody(body, meta.Seq, depth, path);
    }

    void Open(ReadOnlySpan<byte> body, FrameSource source, int depth, string path, long hostSeq)
    {
        long id = ++_bundleId;
        Bundles++;
        if (source == FrameSource.Embedded) EmbeddedBundles++;
        if (body.Length < 5)
        {
            TruncatedBundles++;
            uint partial = body.Length >= 4 ? BinaryPrimitives.ReadUInt32LittleEndian(body) : 0;
            _onBundle(new BundleMeta(id, source, depth, path, hostSeq, partial, Math.Max(0, body.Length - 4), 0, false));
            return;
        }
        uint raw = BinaryPrimitives.ReadUInt32LittleEndian(body);
        var block = body[4..];
        // LZ4 expands a block at most about 255 times, so a larger raw size can only be a mismatch and
        // is not allocated.
        var output = new byte[(int)Math.Min(raw, block.Length * 255L + 16)];
        int n = LZ4Codec.Decode(block, output);
        bool ok = n >= 0;
        if (!ok) BadBundles++;
        else if (n != raw) BundleSizeMismatches++;
        _onBundle(new BundleMeta(id, source, depth, path, hostSeq, raw, block.Length, ok ? n : 0, ok));
        if (!ok) return;

        var data = output.AsSpan(0, n);
        var inner = Join(path, "b" + id);
        for (int p = 0; data.Length - p >= HeaderSize;)
        {
            int size = BinaryPrimitives.ReadUInt16LittleEndian(data[p..]);
            if (size < HeaderSize) { ShortFrames++; return; }
            if (data[p + 2] > 1 || p + size > data.Length) return;
            Cut(data.Slice(p, size), FrameSource.Bundle, depth + 1, inner, 0);
            p += size;
        }
    }

    /// <summary>Finds the embedded run described in the class summary, if the body ends with one.</summary>
    void ScanBody(ReadOnlySpan<byte> body, long hostSeq, int hostDepth, string hostPath)
    {
        int n = body.Length;
        if (n < 6) return;
        // run[k]: body[k..] is exactly a run of well-formed frames; filled from the end so each
        // offset is settled once.
        var run = new bool[n + 1];
        run[n] = true;
        int start = -1;
        for (int k = n - 6; k >= 0; k--)
        {
            int size = BinaryPrimitives.ReadUInt16LittleEndian(body[k..]);
            int flag = body[k + 2];
            bool wellFormed = flag == 1 ? size >= 10 : flag == 0 && size >= 6 && (body[k + 3] | body[k + 4]) != 0;
            run[k] = wellFormed && k + size <= n && run[k + size];
            if (run[k]) start = k;
        }
        if (start < 0) return;
        var path = Join(hostPath, hostSeq.ToString(System.Globalization.CultureInfo.InvariantCulture));
        for (int p = start; p < n;)
        {
            int size = BinaryPrimitives.ReadUInt16LittleEndian(body[p..]);
            Cut(body.Slice(p, size), FrameSource.Embedded, hostDepth + 1, path, hostSeq);
            p += size;
        }
    }

    static string Join(string path, string part) => path.Length == 0 ? part : path + "/" + part;
}
