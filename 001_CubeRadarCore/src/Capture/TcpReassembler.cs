namespace CubeRadar.Core.Capture;

/// <summary>
/// Turns one direction's TCP segments back into its ordered bytes. Sequence numbers are compared
/// relative to the next expected one, so they wrap around 2^32 freely. Bytes already delivered are
/// dropped (a duplicate); segments ahead of the next expected byte are held until the hole before them
/// fills. A hole that has not filled after <see cref="HoleTimeoutMs"/> of capture time is skipped: the
/// bytes it stood for are lost, the owner is told, and the held bytes go on from the next held segment.
/// </summary>
public sealed class TcpReassembler
{
    /// <summary>
    /// A retransmission normally comes well within a second; a segment the capture itself missed never
    /// comes, and waiting longer would only hold the live view back.
    /// </summary>
    public const long HoleTimeoutMs = 1000;

    readonly Action<ReadOnlySpan<byte>> _deliver;
    readonly Action _gap;
    // Held segments by stream offset (bytes since the first expected one), which does not wrap.
    readonly SortedDictionary<long, byte[]> _held = new();
    uint _next;
    long _offset, _stalledSinceMs;

    /// <param name="nextSeq">The sequence number of the first byte expected.</param>
    /// <param name="deliver">Receives the ordered bytes; only valid during the call.</param>
    /// <param name="gap">Called when a hole is skipped, before the bytes after it are delivered.</param>
    public TcpReassembler(uint nextSeq, Action<ReadOnlySpan<byte>> deliver, Action gap)
    {
        _next = nextSeq;
        _deliver = deliver;
        _gap = gap;
    }

    public long Gaps { get; private set; }
    public long Duplicates { get; private set; }
    public long OutOfOrder { get; private set; }

    /// <summary>Takes one segment's payload; <paramref name="timeMs"/> is its capture time.</summary>
    public void Add(long timeMs, uint seq, byte[] payload)
    {
        if (payload.Length > 0)
        {
            long start = (int)(seq - _next);
            if (start + payload.Length <= 0) Duplicates++;
            else if (start > 0)
            {
                if (_held.Count == 0) _stalledSinceMs = timeMs;
                // The same segment held twice is a retransmission too; the longer copy is kept.
                if (_held.TryGetValue(_offset + start, out var had) && had.Length >= payload.Length) Duplicates++;
                else { _held[_offset + start] = payload; OutOfOrder++; }
            }
            else
            {
                // A retransmission that overlaps new bytes: only the part not yet delivered goes on.
                if (start < 0) Duplicates++;
                Deliver(payload.AsSpan((int)-start), timeMs);
            }
        }
        if (_held.Count > 0 && timeMs - _stalledSinceMs > HoleTimeoutMs)
        {
            long skipTo = _held.Keys.First();
            _next += (uint)(skipTo - _offset);
            _offset = skipTo;
            Gaps++;
            _gap();
            Deliver(ReadOnlySpan<byte>.Empty, timeMs);
        }
    }

    void Deliver(ReadOnlySpan<byte> bytes, long timeMs)
    {
        if (bytes.Length > 0) Advance(bytes);
        while (_held.Count > 0)
        {
            var (at, data) = _held.First();
            if (at > _offset) { _stalledSinceMs = timeMs; return; }
            _held.Remove(at);
            if (at + data.Length <= _offset) Duplicates++;
            else Advance(data.AsSpan((int)(_offset - at)));
        }
    }

    void Advance(ReadOnlySpan<byte> bytes)
    {
        _next += (uint)bytes.Length;
        _offset += bytes.Length;
        _deliver(bytes);
    }
}
