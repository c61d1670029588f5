namespace Seltatra.Tools;

using System.Buffers.Binary;

/// <summary>
/// Reads the item lists of the inventory frames: the depot list (4438, every stack) and the
/// modification list (6998, the stacks that changed). Bodies start at <c>offset</c> of the rebuilt
/// frame. The depot list opens with a u16le record count, the modification list with a u8 count.
/// A record is the change type (0 add, 1 update, 2 remove), the u64le item key, a flags byte, the
/// i32le item id, the u64le count, the container and slot bytes, then, in a modification only, the
/// increase, decrease and update reason bytes, and last a u16le length and that many bytes of item
/// details.
/// </summary>
internal static class CurrencyItemParser
{
    private static readonly HashSet<int> Currencies = CurrencySession.Catalog.Select(c => c.Item).ToHashSet();

    /// <summary>Currency stacks of a depot list; see <see cref="Currency"/>.</summary>
    internal static CurrencyItemParse ParseDepotList(byte[] raw, int offset) => Currency(raw, offset, false);

    /// <summary>Currency stacks of a modification list; see <see cref="Currency"/>.</summary>
    internal static CurrencyItemParse ParseModificationList(byte[] raw, int offset) => Currency(raw, offset, true);

    /// <summary>
    /// Every record of the list, or Rejected with no items when any byte does not fit the layout.
    /// DeclaredCount is the header's count, 0 when even that is missing.
    /// </summary>
    internal static CurrencyItemParse ParseAllExact(byte[] raw, int offset, bool modification)
    {
        if (offset < 0 || offset > raw.Length) return new(CurrencyParseMode.Rejected, [], 0);
        ReadOnlySpan<byte> b = raw.AsSpan(offset);
        int header = modification ? 1 : 2, size = modification ? 29 : 26;
        if (b.Length < header) return new(CurrencyParseMode.Rejected, [], 0);
        int count = modification ? b[0] : BinaryPrimitives.ReadUInt16LittleEndian(b), p = header;
        var rejected = new CurrencyItemParse(CurrencyParseMode.Rejected, [], count);
        var items = new List<CurrencyItemChange>();
        for (int i = 0; i < count; i++)
        {
            // Details running past the end leave p beyond it, which this check or the last one refuses.
            if (p + size > b.Length || b[p] > 2) return rejected;
            ulong key = BinaryPrimitives.ReadUInt64LittleEndian(b[(p + 1)..]);
            int item = BinaryPrimitives.ReadInt32LittleEndian(b[(p + 10)..]);
            ulong amount = BinaryPrimitives.ReadUInt64LittleEndian(b[(p + 14)..]);
            var type = (ItemChangeType)b[p];
            int container = b[p + 22];
            p += 24;
            byte increase = 0, decrease = 0, update = 0;
            if (modification) { increase = b[p]; decrease = b[p + 1]; update = b[p + 2]; p += 3; }
            int details = BinaryPrimitives.ReadUInt16LittleEndian(b[p..]);
            p += 2;
            // Keys and counts above long.MaxValue would turn negative in the casts below.
            if (key > long.MaxValue || item <= 0 || amount > long.MaxValue) return rejected;
            p += details;
            items.Add(new(type, new((long)key, item, (long)amount, container), increase, decrease, update));
        }
        // Trailing bytes mean the layout was not the one read, so the whole list is refused.
        return p == b.Length ? new(CurrencyParseMode.Exact, items, count) : rejected;
    }

    /// <summary>
    /// The currency records of an exact list. A list that does not read exactly is searched byte by
    /// byte for a tracked currency in its container, its change type 10 bytes before the id and the
    /// top three bytes of its count zero, as the inventory stock scan does: that gives Fallback,
    /// whose reason bytes stay 0, or Rejected when nothing is found.
    /// </summary>
    private static CurrencyItemParse Currency(byte[] raw, int offset, bool modification)
    {
        var exact = ParseAllExact(raw, offset, modification);
        if (exact.Mode == CurrencyParseMode.Exact)
            return exact with { Items = exact.Items.Where(c => Currencies.Contains(c.Item.ItemId)).ToArray() };
        if (offset < 0 || offset > raw.Length) return exact;
        ReadOnlySpan<byte> b = raw.AsSpan(offset);
        var found = new List<CurrencyItemChange>();
        for (int i = 10; i + 14 <= b.Length; i++)
        {
            int item = BinaryPrimitives.ReadInt32LittleEndian(b[i..]);
            int container = b[i + 12];
            long key = BinaryPrimitives.ReadInt64LittleEndian(b[(i - 9)..]);
            if (b[i - 10] > 2 || !CurrencySession.Catalog.Contains((item, container)) || key < 0 || b[i + 9] != 0 || b[i + 10] != 0 || b[i + 11] != 0) continue;
            found.Add(new((ItemChangeType)b[i - 10], new(key, item, BinaryPrimitives.ReadInt64LittleEndian(b[(i + 4)..]), container)));
            // With the loop increment this steps past the matched id, count, container and slot.
            i += 13;
        }
        return found.Count == 0 ? exact : new(CurrencyParseMode.Fallback, found, exact.DeclaredCount);
    }
}
