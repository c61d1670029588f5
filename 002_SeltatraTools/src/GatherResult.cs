using System.Buffers.Binary;

namespace Seltatra.Tools;

internal sealed record GatherResult(
    uint Node,
    int Item,
    byte Status,
    uint Count,
    uint Bonus,
    int ExtraItem,
    uint ExtraCount)
{
    // NR payload: status, 3Ah, packed GatheringNode id, item, count,
    // bonus, extra item, extra count.
    internal static bool TryRead(ReadOnlySpan<byte> body, out GatherResult result)
    {
        result = null;
        // 23 bytes is the shortest valid body: two header bytes, a one-byte packed id, then twenty
        // bytes.
        if (body.Length < 23 || body[0] > 2 || body[1] != 0x3A)
            return false;
        int at = 2;
        // Exactly five 4-byte fields must follow the packed id, so trailing bytes reject the body.
        if (!CombatProtocol.Var(body, ref at, out long node) ||
            node is <= 0 or > uint.MaxValue || body.Length != at + 20)
            return false;
        int item = BinaryPrimitives.ReadInt32LittleEndian(body[at..]);
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(body[(at + 4)..]);
        uint bonus = BinaryPrimitives.ReadUInt32LittleEndian(body[(at + 8)..]);
        int extraItem = BinaryPrimitives.ReadInt32LittleEndian(body[(at + 12)..]);
        uint extraCount = BinaryPrimitives.ReadUInt32LittleEndian(body[(at + 16)..]);

        // Counts are capped at 10,000. Item ids use the nine-digit
        // space; an absent extra item is exactly zero.
        if (item is < 100_000_000 or >= 1_000_000_000 || count > 10_000 ||
            bonus > 10_000 || extraCount > 10_000 ||
            (body[0] == 2 && count != 0) ||
            extraItem != 0 &&
                extraItem is < 100_000_000 or >= 1_000_000_000)
            return false;

        // The checked cast cannot throw because node is already limited to 1..uint.MaxValue.
        result = new GatherResult(
            checked((uint)node), item, body[0],
            count, bonus, extraItem, extraCount);
        return true;
    }
}
