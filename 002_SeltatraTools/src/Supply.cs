namespace Seltatra.Tools;

using System.Buffers.Binary;

public sealed record SupplyGroup(int Id, int Tab, long StartMs, long EndMs, long SeenMs, SupplyEntry[] Entries);
/// <summary>Completed is null while the messages have not told whether the entry is done.</summary>
public sealed record SupplyEntry(int Id, int Progress, bool? Completed);

internal static class SupplyProtocol
{
    internal static SupplyGroup Preserve(SupplyGroup? previous,
                                         SupplyGroup incoming)
    {
        // Completion state carries over only when the group keeps its id and exact time window;
        // any change starts it fresh.
        if (previous == null || previous.Id != incoming.Id
                             || previous.StartMs != incoming.StartMs
                             || previous.EndMs != incoming.EndMs)
            return incoming;
        return incoming with
        {
            Entries = incoming.Entries.Select(e =>
            {
                // Entries already decided by the message, such as zero progress decoding as not
                // completed, keep their own state.
                if (e.Completed is not null) return e;
                var old = previous.Entries.FirstOrDefault(
                    prior => prior.Id == e.Id && prior.Progress == e.Progress);
                return old is null ? e : e with { Completed = old.Completed };
            }).ToArray()
        };
    }

    internal static bool List(ReadOnlySpan<byte> b,
                              long at,
                              out SupplyGroup[] groups)
    {
        groups = Array.Empty<SupplyGroup>();
        if (b.Length < 1 || b[0] > 16) return false;
        var count = b[0];
        var o = 1;
        var result = new List<SupplyGroup>();
        for (var i = 0; i < count; i++)
        {
            // Each group header is 22 bytes: id, tab, start, end and entry count. One group with
            // two 12-byte entries totals 1 + 22 + 24 = 47 bytes.
            if (o + 22 > b.Length) return false;
            var id = BinaryPrimitives.ReadInt32LittleEndian(b[o..]);
            var tab = b[o + 4];
            var start = BinaryPrimitives.ReadInt64LittleEndian(b[(o + 5)..]);
            var end = BinaryPrimitives.ReadInt64LittleEndian(b[(o + 13)..]);
            var entryCount = b[o + 21];
            o += 22;
            if (tab is < 1 or > 6 || id < 0 || start < 0 || end < 0
                || entryCount > 128
                || o + entryCount * 12 > b.Length) return false;
            var entries = new List<SupplyEntry>();
            var seen = new HashSet<int>();
            for (var j = 0; j < entryCount; j++)
            {
                var groupId = BinaryPrimitives.ReadInt32LittleEndian(b[o..]);
                var entryId = BinaryPrimitives.ReadInt32LittleEndian(b[(o + 4)..]);
                var progress = BinaryPrimitives.ReadInt32LittleEndian(b[(o + 8)..]);
                o += 12;
                if (groupId != id || entryId <= 0 || progress < 0
                    || progress > 100000000 || !seen.Add(entryId)) return false;
                entries.Add(new SupplyEntry(entryId, progress, progress == 0 ? false
                    : null));
            }
            // Group id 0 is accepted only as an empty slot and is not returned.
            if (id > 0) result.Add(new SupplyGroup(id, tab, start, end, at,
                entries.ToArray()));
            else if (entryCount != 0) return false;
        }
        // The whole buffer must be consumed, and group ids must be unique.
        if (o != b.Length || result.Select(g => g.Id).Distinct().Count()
            != result.Count) return false;
        groups = result.ToArray();
        return true;
    }

    internal static bool Update(ReadOnlySpan<byte> b,
                                out int group,
                                out SupplyEntry? entry)
    {
        group = 0;
        entry = null;
        if (b.Length < 16 || b[0] != 0 || b[1] != 0 || b[14] > 1
            || b[15] > 64 || b.Length != 16 + b[15] * 17) return false;
        group = BinaryPrimitives.ReadInt32LittleEndian(b[2..]);
        var id = BinaryPrimitives.ReadInt32LittleEndian(b[6..]);
        var progress = BinaryPrimitives.ReadInt32LittleEndian(b[10..]);
        if (group <= 0 || id <= 0 || progress < 0
            || progress > 100000000) return false;
        entry = new SupplyEntry(id, progress, b[14] == 1);
        return true;
    }
}
