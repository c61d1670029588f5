/*
 * Decodes binary frames into TicketReading values. Each parser returns false on any length, bound
 * or layout mismatch rather than a partial result. TryParseList and TryParseUpdate share
 * TryReadEntry, which uses flag bits to choose which fields follow, and both use TryReadVarint for
 * counts. The missions, shop, pass and membership parsers read fixed offsets instead. They label
 * their output with the reserved ids declared here.
 */
namespace Seltatra.Tools;

using System.Buffers.Binary;

internal static class ActivityProtocol
{
    /// <summary>
    /// MissionsId, ShopOdyleId, PremiumId and AutoLootId are the ids these parsers assign to their
    /// own readings, and OdyleId is matched in UnlockLevel.
    /// </summary>
    public const int OdyleId = 60000001, MissionsId = 99000001, ShopOdyleId = 99000003,
        PremiumId = 99000002, AutoLootId = 99000004;

    private const int MaxTakenMissions = 20;
    private const int MissionsPerDay = 5;
    private const int ShopOdyleCounter = 100134;
    private const int AutoLootEntry = 44;

    /// <summary>
    /// The first two bytes are skipped, a varint count of at most 4096 follows, and the entries are
    /// read back to back. A count of 0 in a 3-byte frame succeeds with an empty list.
    /// </summary>
    public static bool TryParseList(ReadOnlySpan<byte> frame, out List<TicketReading> entries)
    {
        entries = [];
        if (frame.Length < 3) return false;
        int p = 2; if (!TryReadVarint(frame, ref p, out long count) || count > 4096) return false;
        for (int i = 0; i < count; i++)
        {
            if (!TryReadEntry(frame, ref p, out TicketReading reading)) return false;
            entries.Add(reading);
        }
        // Bytes left over after the last entry make the whole list fail.
        return p == frame.Length;
    }

    /// <summary>The diagnostic line for a 2913 list: what was read, or where reading stopped.</summary>
    public static string ExplainList(ReadOnlySpan<byte> frame)
    {
        if (TryParseList(frame, out var entries)) return $"{entries.Count} activité(s) lue(s)";
        int p = 2;
        if (frame.Length < 3 || !TryReadVarint(frame, ref p, out long count) || count > 4096) return $"Liste d’activités illisible : nombre d’entrées absent ou invalide ({frame.Length} octets)";
        // This replays the parse to find where it stopped. If every entry reads, the failure can
        // only be trailing bytes.
        int read = 0;
        while (read < count && TryReadEntry(frame, ref p, out _)) read++;
        return read < count ? $"Liste d’activités refusée : entrée {read + 1} sur {count} illisible" : $"Liste d’activités refusée : {frame.Length - p} octet(s) en trop après {count} entrée(s)";
    }

    /// <summary>
    /// Byte 2 holds update flags, separate from the entry's own flags. The entry starts at byte 3
    /// and is followed by one reason byte, then a little-endian uint32 gain only when bit 0 is set.
    /// </summary>
    public static bool TryParseUpdate(ReadOnlySpan<byte> frame, out TicketReading reading, out int reason, out int gained)
    {
        reading = default; reason = 0; gained = 0;
        if (frame.Length < 3) return false;
        int flags = frame[2], p = 3;
        if (!TryReadEntry(frame, ref p, out reading) || p >= frame.Length) return false;
        reason = frame[p++];
        if ((flags & 1) != 0)
        {
            if (p + 4 > frame.Length) return false;
            gained = (int)BinaryPrimitives.ReadUInt32LittleEndian(frame[p..]); p += 4;
        }
        return p == frame.Length;
    }

    /// <summary>
    /// The entry is a flag byte and a positive uint32 id, then optional fields in bit order: bit 0
    /// is an 8-byte expiry, bit 1 an 8-byte observed time, bit 2 a varint current and bit 3 a
    /// varint maximum. For example, flags 5 means id, expiry, then current, with maximum left at 0.
    /// Any higher flag bit rejects the entry.
    /// </summary>
    private static bool TryReadEntry(ReadOnlySpan<byte> frame, ref int p, out TicketReading reading)
    {
        reading = default;
        if (p + 5 > frame.Length) return false;
        int flags = frame[p++];
        if ((flags & ~15) != 0) return false; // reserved bits ⇒ unknown layout
        int id = (int)BinaryPrimitives.ReadUInt32LittleEndian(frame[p..]); p += 4;
        if (id <= 0) return false;
        long expiresMs = 0L;
        long? observedMs = null;
        long current = 0L, maximum = 0L;
        if ((flags & 1) != 0)
        {
            if (p + 8 > frame.Length) return false;
            // An expiry above long.MaxValue casts to a negative value and is rejected by the range
            // check below.
            expiresMs = (long)BinaryPrimitives.ReadUInt64LittleEndian(frame[p..]); p += 8;
        }
        if ((flags & 2) != 0)
        {
            if (p + 8 > frame.Length) return false;
            ulong observed = BinaryPrimitives.ReadUInt64LittleEndian(frame[p..]);
            if (observed > long.MaxValue) return false; // avoid undefined ulong→long conversion
            observedMs = (long)observed;
            p += 8;
        }
        if ((flags & 4) != 0 && !TryReadVarint(frame, ref p, out current)) return false;
        if ((flags & 8) != 0 && !TryReadVarint(frame, ref p, out maximum)) return false;
        // The 10,000,000 cap keeps the int casts that follow exact.
        if (expiresMs < 0 || current < 0 || current > 10_000_000 || maximum < 0 || maximum > 10_000_000) return false;
        reading = new(id, new((int)current, (int)maximum, expiresMs, observedMs)); return true;
    }

    /// <summary>PASSREWARD carries counts 10044/10045 and maxima 20044/20045; tolerate their pair order.</summary>
    internal static bool TryParsePass(ReadOnlySpan<byte> frame, out List<TicketReading> readings)
    {
        readings = [];
        if (frame.Length < 23 || frame.Length > 65536) return false;
        foreach (var (readingId, currentId, maximumId) in new[]
            { (99000010, 10044, 20044), (99000011, 10045, 20045) })
        {
            TicketValue? found = null;
            for (int p = 3; p + 4 <= frame.Length; p++)
            {
                uint id = BinaryPrimitives.ReadUInt32LittleEndian(frame[p..]);
                if (id != (uint)currentId && id != (uint)maximumId) continue;
                if (p + 20 > frame.Length) return false;
                uint first = BinaryPrimitives.ReadUInt32LittleEndian(frame[(p + 4)..]);
                uint second = BinaryPrimitives.ReadUInt32LittleEndian(frame[(p + 8)..]);
                ulong observed = BinaryPrimitives.ReadUInt64LittleEndian(frame[(p + 12)..]);
                if (first > 100_000_000 || second > first || observed is < 1_500_000_000_000 or > 4_000_000_000_000)
                    return false;
                var value = new TicketValue((int)first, (int)second, (long)observed);
                if (found is { } previous && previous != value) return false;
                // Adding 19 here plus the loop's increment skips the 20-byte record. For a match
                // at 10, the fields sit at 14, 18 and 22–29, and scanning resumes at 30.
                found = value; p += 19;
            }
            if (found is { } ticket) readings.Add(new(readingId, ticket));
        }
        return readings.Count > 0;
    }

    /// <summary>
    /// Ids not listed have no unlock level and map to 0.
    /// </summary>
    internal static int UnlockLevel(int id) => id switch { 1 or 7 => 13, OdyleId => 22, 101 => 30, 3 or 4 or 8 or 80000001 => 45, _ => 0 };

    /// <summary>
    /// Each byte supplies 7 bits, low group first, while bit 0x80 marks that more follow, up to 5
    /// bytes. For example, 0xAC 0x02 gives 44 + (2 &lt;&lt; 7) = 300. The read fails if the frame
    /// ends, or if the fifth byte still has its continuation bit set.
    /// </summary>
    private static bool TryReadVarint(ReadOnlySpan<byte> frame, ref int p, out long value)
    {
        value = 0;
        for (int shift = 0; p < frame.Length && shift < 35; shift += 7)
        {
            byte next = frame[p++]; value |= (long)(next & 0x7f) << shift;
            if ((next & 0x80) == 0) return true;
        }
        return false;
    }

    /// <summary>
    /// The taken count is read at byte 2 and the completed count at byte 6, and each must be at
    /// most 20. Current is completed capped at 5, and maximum is taken: taken 7 with completed 6
    /// gives 5 of 7.
    /// </summary>
    public static bool TryParseMissions(ReadOnlySpan<byte> frame, out TicketReading reading)
    {
        reading = default; if (frame.Length < 14) return false;
        uint taken = BinaryPrimitives.ReadUInt32LittleEndian(frame[2..]);
        uint completed = BinaryPrimitives.ReadUInt32LittleEndian(frame[6..]);
        if (taken > MaxTakenMissions || completed > MaxTakenMissions) return false;
        reading = new(MissionsId, new((int)Math.Min(completed, (uint)MissionsPerDay), (int)taken, 0));
        return true;
    }

    /// <summary>
    /// The 16 bytes after the two-byte header are rewrapped as a one-row counter list, with row
    /// count 1 at byte 4. This makes the 21-byte buffer match the 5 + 16 × 1 length that
    /// TryParseShopCounters requires.
    /// </summary>
    public static bool TryParseShopUpdate(ReadOnlySpan<byte> frame, out TicketReading reading)
    {
        reading = default; if (frame.Length != 18) return false;
        Span<byte> full = stackalloc byte[frame.Length + 3];
        full[0] = 142; full[1] = 86; full[2] = full[3] = 0; full[4] = 1; frame[2..].CopyTo(full[5..]);
        return TryParseShopCounters(full, out reading);
    }

    /// <summary>
    /// Byte 4 is the row count, so 2 rows need exactly 37 bytes. Each row holds a uint32 id, a
    /// uint32 current value and a uint64 timestamp. Only the first row with the shop counter id is
    /// used, and an out-of-range value there fails the parse.
    /// </summary>
    public static bool TryParseShopCounters(ReadOnlySpan<byte> frame, out TicketReading reading)
    {
        reading = default;
        if (frame.Length < 5 || frame.Length != 5 + 16 * frame[4]) return false;
        for (int i = 0; i < frame[4]; i++)
        {
            ReadOnlySpan<byte> row = frame.Slice(5 + 16 * i, 16);
            if (BinaryPrimitives.ReadUInt32LittleEndian(row) != ShopOdyleCounter) continue;
            uint current = BinaryPrimitives.ReadUInt32LittleEndian(row[4..]);
            ulong observed = BinaryPrimitives.ReadUInt64LittleEndian(row[8..]);
            if (current > 1000 || observed is < 1_500_000_000_000 or > 4_000_000_000_000) return false;
            reading = new(ShopOdyleId, new((int)current, 0, (long)observed));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Byte 2 counts 21-byte rows. Each row has an entry byte at 0, a kind at bytes 1–4 and an
    /// expiry at bytes 13–20. For each of the two groups, subscription and auto-loot, the latest
    /// in-range expiry is kept.
    /// </summary>
    public static bool TryParseMembershipFrame(ReadOnlySpan<byte> frame, out List<TicketReading> readings)
    {
        readings = [];
        if (frame.Length < 3 || frame[0] != 59 || frame[1] != 227 || frame.Length != 3 + 21 * frame[2]) return false;
        long premiumExpiry = 0, lootExpiry = 0;
        bool premium = false, loot = false;
        bool empty = frame[2] == 0;
        for (int i = 0; i < frame[2]; i++)
        {
            ReadOnlySpan<byte> row = frame.Slice(3 + 21 * i, 21);
            ulong observed = BinaryPrimitives.ReadUInt64LittleEndian(row[13..]);
            bool valid = observed is > 1_500_000_000_000 and < 4_000_000_000_000;
            uint kind = BinaryPrimitives.ReadUInt32LittleEndian(row[1..]);
            bool subscription = kind is 1 or >= 3 and <= 7
                || kind is 0 && row[0] is >= 34 and <= 42;
            if (subscription) { premium = true; if (valid) premiumExpiry = Math.Max(premiumExpiry, (long)observed); continue; }
            if (kind != 8 && (kind != 0 || row[0] != AutoLootEntry)) continue;
            loot = true;
            if (valid) lootExpiry = Math.Max(lootExpiry, (long)observed);
        }
        // Both readings are added together or not at all: for an empty frame, or when any row
        // matched either group. A group with no valid expiry reports 0.
        if (empty || premium || loot) readings.Add(new(PremiumId, new(0, 0, premiumExpiry)));
        if (empty || premium || loot) readings.Add(new(AutoLootId, new(0, 0, lootExpiry)));
        return readings.Count > 0;
    }
}
