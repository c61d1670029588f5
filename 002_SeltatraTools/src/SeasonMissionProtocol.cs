/*
 * Parses season mission counters from two message layouts into a dictionary keyed by mission id.
 * Opcode 33622 carries a varint count followed by 17-byte records, and opcode 33878 carries a flag
 * byte and one record. A bad header, bad timestamp or duplicate id makes Parse return false with
 * rows empty.
 */
using System.Buffers.Binary;

namespace Seltatra.Tools;

public sealed record SeasonCounter(long Value, byte Tiers, long ChangedMs, long SeenMs);

internal static class SeasonMissionProtocol
{
    /// <summary>
    /// Accepts ids from 230,000,000 up to 250,000,000 whose hundred-thousands digit is 1 or 2; e.g.
    /// 231,200,000 gives 2312 % 10 = 2.
    /// </summary>
    static bool Mission(uint id) => id is >= 230_000_000 and < 250_000_000 && id / 100000 % 10 is 1 or 2;

    internal static bool Parse(ushort opcode, ReadOnlySpan<byte> body, long at, out Dictionary<int, SeasonCounter> rows)
    {
        rows = [];
        if (body.Length > 1_000_000 || at <= 0) return false;
        int p = 0; uint count = 0;
        if (opcode == 33622)
        {
            bool ended = false;
            for (int shift = 0; p < body.Length && shift <= 28; shift += 7)
            {
                byte b = body[p++];
                // A fifth varint byte may only use its low four bits, which keeps the count within
                // 32 bits.
                if (shift == 28 && (b & 0xF0) != 0) return false;
                count |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) { ended = true; break; }
            }
            if (!ended || count > 50_000 || body.Length - p < (long)count * 17) return false;
        }
        else if (opcode == 33878)
        {
            if (body.Length is < 18 or > 64 || body[p++] != 1) return false;
            count = 1;
        }
        else return false;
        var output = new Dictionary<int, SeasonCounter>();
        for (uint i = 0; i < count; i++)
        {
            // Each record holds the id at 0, the value at 4, the timestamp at 8 and the tiers at
            // 16. Records with other ids are skipped but still consumed.
            var r = body.Slice(p, 17);
            uint id = BinaryPrimitives.ReadUInt32LittleEndian(r);
            if (Mission(id))
            {
                long ms = BinaryPrimitives.ReadInt64LittleEndian(r[8..]);
                if (ms < 0 || ms > 4_102_444_800_000 || !output.TryAdd((int)id, new(BinaryPrimitives.ReadUInt32LittleEndian(r[4..]), r[16], ms, at))) return false;
            }
            p += 17;
        }
        rows = output;
        return true;
    }
}
