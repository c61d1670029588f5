/*
 * Parses two layouts of combat record from a byte span into CombatHit values: direct hits and
 * periodic ticks. Both read ids as base-128 variable-length integers and check every offset
 * against the span length. On short or implausible input they return false instead of throwing.
 * Amounts above MaximumAmount are rejected. CombatMember pairs a player name with a current and an
 * optional home server.
 */
using System.Buffers.Binary;
namespace Seltatra.Tools;
/// <summary>
/// Hits is the marker byte for direct hits and 1 for ticks. Effect is set only by ticks. Kinds is
/// produced only by direct hits.
/// </summary>
internal readonly record struct CombatHit(uint Actor, uint Target, int Skill, long Amount, long Heal, bool Critical, bool Tick, int Hits, uint Effect = 0, int? Kinds = null);
/// <summary>
/// Décode les datagrammes de combat du jeu à partir des octets suivant l'en-tête
/// du paquet.
/// </summary>
internal static class CombatProtocol
{
    internal const long MaximumAmount = 100_000_000;
    /// <summary>
    /// Each byte adds its low 7 bits, low group first, and a byte below 128 ends the value. For
    /// example, 0xAC 0x02 gives 44 | 2&lt;&lt;7 = 300. Returns false when the span ends on a
    /// continuation byte or after nine bytes. Either way, p is left past the bytes consumed.
    /// </summary>
    internal static bool Var(ReadOnlySpan<byte> b, ref int p, out long value)
    {
        value = 0;
        for (var shift = 0; shift < 63 && p < b.Length; shift += 7)
        {
            var octet = b[p++];
            value |= (long)(octet & 127) << shift;
            if (octet < 128)
            {
                return true;
            }
        }
        return false;
    }
    internal static bool Id(ReadOnlySpan<byte> b, ref int p, out uint value)
    {
        value = 0;
        // Zero and values above uint.MaxValue are rejected.
        if (!Var(b, ref p, out var raw) || raw is <= 0 or > uint.MaxValue)
        {
            return false;
        }
        value = (uint)raw;
        return true;
    }
    internal static bool TryDirect(ReadOnlySpan<byte> b, out CombatHit hit)
    {
        hit = default;
        var p = 0;
        // The layout starts with the target id, then two bytes, the first holding the flags.
        if (!Id(b, ref p, out var target) || p + 2 > b.Length)
        {
            return false;
        }
        var flags = b[p];
        p += 2;
        // Flag bit 4 is required. The actor id must then be followed by at least six bytes: the
        // 4-byte little-endian skill and two more.
        if ((flags & 4) == 0 || !Id(b, ref p, out var actor) || p + 6 > b.Length)
        {
            return false;
        }
        var skill = BinaryPrimitives.ReadInt32LittleEndian(b.Slice(p));
        p += 4;
        if (skill <= 0)
        {
            return false;
        }
        // Critical when the second byte after the skill equals 3.
        var critical = b[p + 1] == 3;
        var marker = -1;
        // Scans for the first byte from 1 to 9 followed by three zero bytes. That byte becomes
        // Hits, and the second of the two varints after it is the amount.
        for (var index = p + 2; index + 4 <= b.Length; index++)
        {
            var kind = b[index];
            if (kind is >= 1 and <= 9 && b[index + 1] == 0 && b[index + 2] == 0 && b[index + 3] == 0)
            {
                marker = index;
                break;
            }
        }
        var amountAt = marker + 4;
        if (marker < 0 || !Var(b, ref amountAt, out _) || !Var(b, ref amountAt, out var amount) || amount is <= 0 || amount > MaximumAmount)
        {
            return false;
        }
        var mode = flags & 15;
        // Kinds is built from the low four flag bits. Mode 4 gives 0. Modes 5–7 pack bits from the
        // byte two after the skill, plus 8 or 16 from the byte four after it. For example, bytes
        // 0x06 and 1 give 1|2|8 = 11. Other modes, or a too-short span, give null.
        int? absorb = mode == 4 ? 0 : mode is >= 5 and <= 7 && p + 5 <= b.Length ? (b[p + 2] & 2) / 2 | (b[p + 2] & 4) / 2 | (b[p + 2] & 8) / 2 | (b[p + 4] == 1 ? 8 : b[p + 4] == 2 ? 16 : 0) : null;
        hit = new(actor, target, skill, amount, 0, critical, false, b[marker], 0, absorb);
        return true;
    }
    internal static bool TryTick(ReadOnlySpan<byte> b, out CombatHit hit)
    {
        hit = default;
        var p = 0;
        if (!Id(b, ref p, out var target) || p >= b.Length)
        {
            return false;
        }
        var flags = b[p++];
        // Flags must fit in four bits and include both 2 and 8. Bit 1 adds a heal varint after the
        // amount. The skill varint read here is discarded.
        if ((flags & ~15) != 0 || (flags & 10) != 10 || !Id(b, ref p, out var actor) ||
            !Var(b, ref p, out var skill) || p + 4 > b.Length)
        {
            return false;
        }
        // The 4-byte little-endian effect id follows the skill varint.
        var effect = BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(p));
        p += 4;
        long heal = 0;
        // Exactly four bytes must remain after the amounts, otherwise the record is rejected.
        if (!Var(b, ref p, out var amount) || ((flags & 1) != 0 && !Var(b, ref p, out heal)) || p + 4 != b.Length ||
            amount > MaximumAmount || heal > MaximumAmount)
        {
            return false;
        }
        // The trailing int32, not the earlier varint, is the skill reported in the hit.
        var recordedSkill = BinaryPrimitives.ReadInt32LittleEndian(b.Slice(p));
        if (recordedSkill <= 0)
        {
            return false;
        }
        hit = new(actor, target, recordedSkill, amount, heal, false, true, 1, effect);
        return true;
    }
}
/// <summary>
/// HomeServer 0 means the member has no separate home server.
/// </summary>
internal sealed record CombatMember(string Name, int Server, string Class, int HomeServer = 0, int RosterKey = 0, int Slot = 0)
{
    /// <summary>
    /// Matches the current server, or the home server when one is set.
    /// </summary>
    internal bool MatchesServer(int server) => server == Server || HomeServer > 0 && server == HomeServer;
}
