/*
 * Parses shop packets into a CommandShop of item index to purchase count, either a full listing or
 * a purchase delta, and Merge folds a delta into the previous observation. Parse accepts only
 * three shop ids and exact body lengths; Merge resets the counts when the earlier view is older
 * than the weekly reset.
 */
using System.Buffers.Binary;

namespace Seltatra.Tools;

// Bought maps each item index to its purchase count; Complete marks a full listing rather than a delta.
public sealed record CommandShop(int Id, Dictionary<int, int> Bought, long SeenMs, bool Complete);

static class CommandShopProtocol
{
    // 908 carries only a purchase delta; other opcodes give the complete shop. The caller merges
    // a delta with the existing observation.
    internal static bool Parse(ushort opcode, ReadOnlySpan<byte> body, out CommandShop? shop, long at)
    {
        // On failure the out value stays this empty record with id 0, not null.
        shop = new CommandShop(0, new Dictionary<int, int>(), at, false);
        bool delta = opcode == 908;
        // Byte 1 must be 6 for a delta and 0 for a full listing.
        if (body.Length is < 4 or > 4096 || body[0] != 0 || body[1] != (delta ? 6 : 0)) return false;
        int offset, id;
        if (delta)
        {
            if (body.Length < 7) return false;
            id = BinaryPrimitives.ReadInt32LittleEndian(body[2..]);
            offset = 6;
        }
        else
        {
            offset = 2;
            if (!CombatProtocol.Var(body, ref offset, out long decoded) || decoded is < 0 or > int.MaxValue)
                return false;
            id = (int)decoded;
        }
        if (id is not (0x409B or 0x4865 or 0x4DFF) || offset >= body.Length) return false;
        int count = body[offset++];
        // The body must end exactly after the entries; a full listing also has eight trailing
        // bytes that are not read.
        if (count > 64 || body.Length != offset + 8 * count + (delta ? 0 : 8)) return false;
        var bought = new Dictionary<int, int>();
        for (int i = 0; i < count; i++)
        {
            int indexId = BinaryPrimitives.ReadInt32LittleEndian(body[offset..]);
            uint stock = BinaryPrimitives.ReadUInt32LittleEndian(body[(offset + 4)..]);
            offset += 8;
            // A non-positive index, a count over 1000 or a duplicate index rejects the whole
            // packet.
            if (indexId <= 0 || stock > 1_000 || !bought.TryAdd(indexId, (int)stock)) return false;
        }
        shop = new CommandShop(id, bought, at, !delta);
        return true;
    }

    internal static CommandShop Merge(CommandShop? before, CommandShop next, long weeklyReset)
    {
        if (next.Complete) return next;
        // A delta continues the old map only for the same shop seen at or after the weekly reset;
        // otherwise it starts empty.
        bool continues = before is not null && before.Id == next.Id && !(before.SeenMs < weeklyReset);
        var map = continues ? new Dictionary<int, int>(before!.Bought) : [];
        foreach (var item in next.Bought) map[item.Key] = item.Value;
        // The result counts as complete only when it builds on an earlier complete listing.
        return next with { Bought = map, Complete = continues && before!.Complete };
    }
}
