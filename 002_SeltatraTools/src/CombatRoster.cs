/*
 * Decodes party roster messages into CombatMember values. Read scans a whole roster body byte by
 * byte for a plausible entry shape (server, length-prefixed name, class id, level) and jumps past
 * each hit. Update decodes one member at fixed offsets, and Removal reads a key and server from a
 * short message. Upsert merges a decoded member into an existing list, and both Read and Upsert
 * cap the result at 64 members.
 */
using System.Buffers.Binary;
using CubeRadar.Core.Protocol;

namespace Seltatra.Tools;

internal static class CombatRoster
{
    internal static CombatMember[] Read(System.ReadOnlySpan<byte> body)
    {
        List<CombatMember> members = [];
        // Starting at 2 leaves room for the server stored two bytes before the name length. The i
        // + 10 bound covers the length byte, a one-byte name and the two int fields.
        for (int i = 2; i + 10 <= body.Length; i++)
        {
            int length = body[i];
            int classOffset = i + 1 + length;
            if (length is < 1 or > 36 || classOffset + 8 > body.Length)
                continue;
            int server = BinaryPrimitives.ReadUInt16LittleEndian(body[(i - 2)..]);
            int classId = BinaryPrimitives.ReadInt32LittleEndian(body[classOffset..]);
            int worldLevel = BinaryPrimitives.ReadInt32LittleEndian(body[(classOffset + 4)..]);
            // These range checks make stray bytes that happen to parse be skipped. For example, a
            // length byte of 5 at i=20 puts the class at 26 and the level at 30, and both must
            // fall in range.
            if (server is < 1000 or > 2999 || classId is < 5 or > 40 || worldLevel is < 1 or > 60
                || !WireName(body.Slice(i + 1, length), out string name))
                continue;
            int suffixServer = 0;
            // The trailing server may be 12 or 13 bytes past the class field, and the first
            // candidate that passes is used.
            foreach (int offset in new[] { 12, 13 })
            {
                if (classOffset + offset + 4 > body.Length)
                    continue;
                int candidate = BinaryPrimitives.ReadUInt16LittleEndian(body[(classOffset + offset)..]);
                int next = BinaryPrimitives.ReadUInt16LittleEndian(body[(classOffset + offset + 2)..]);
                // A candidate must also end in 01–30 (1207 gives 7), and the next u16 must either
                // repeat it or have a high byte of 16.
                if (candidate is >= 1000 and <= 2999 && candidate % 100 is >= 1 and <= 30
                    && (candidate == next || next >> 8 == 16))
                {
                    suffixServer = candidate;
                    break;
                }
            }
            int rosterKey = 0;
            int slot = 0;
            // The optional header sits ten bytes before the name length: a nonzero byte at i−10, a
            // slot of 1–20 at i−9, the roster key at i−8, and a fallback server at i−4.
            if (i >= 10 && body[i - 10] != 0 && body[i - 9] is >= 1 and <= 20)
            {
                rosterKey = BinaryPrimitives.ReadInt32LittleEndian(body[(i - 8)..]);
                slot = body[i - 9];
                if (suffixServer == 0)
                {
                    int prefixServer = BinaryPrimitives.ReadUInt16LittleEndian(body[(i - 4)..]);
                    if (prefixServer is >= 1000 and <= 2999)
                        suffixServer = prefixServer;
                }
            }
            members.Add(new(name, server, CombatCatalog.RosterClass(classId), suffixServer, rosterKey, slot));
            // This lands i on the level's last byte so the loop's i++ resumes just past the entry.
            // For example, length 6 at i=2 gives classOffset 9 and resumes at 17.
            i = classOffset + 7;
            if (members.Count >= 64)
                break;
        }
        return members.ToArray();
    }

    internal static bool Update(System.ReadOnlySpan<byte> b, out CombatMember member)
    {
        member = null;
        // Layout: nonzero byte 0, slot 1–20 at byte 1, roster key at 2, home server at 6, current
        // server at 8, name length at 10, name from 11, then class and level.
        if (b.Length < 20 || b.Length > 4096 || b[0] == 0 || b[1] is < 1 or > 20)
            return false;
        int rosterKey = BinaryPrimitives.ReadInt32LittleEndian(b[2..]);
        int server = BinaryPrimitives.ReadUInt16LittleEndian(b[8..]);
        int size = b[10];
        int classOffset = 11 + size;
        if (rosterKey <= 0 || server is < 1000 or > 2999 || size is < 1 or > 36 || classOffset + 8 > b.Length
            || !WireName(b.Slice(11, size), out string name))
            return false;
        int classId = BinaryPrimitives.ReadInt32LittleEndian(b[classOffset..]);
        int level = BinaryPrimitives.ReadInt32LittleEndian(b[(classOffset + 4)..]);
        if (classId is < 5 or > 40 || level is < 1 or > 60)
            return false;
        int homeServer = BinaryPrimitives.ReadUInt16LittleEndian(b[6..]);
        // A home server outside 1000–2999 is stored as 0.
        member = new(name, server, CombatCatalog.RosterClass(classId), homeServer is >= 1000 and <= 2999 ? homeServer : 0, rosterKey, b[1]);
        return true;
    }

    internal static bool Removal(System.ReadOnlySpan<byte> b, out int key, out int server)
    {
        key = 0;
        server = 0;
        // Bytes 4–5 are not read; only a positive key and an in-range server count as a removal.
        if (b.Length is < 8 or > 128)
            return false;
        key = BinaryPrimitives.ReadInt32LittleEndian(b);
        server = BinaryPrimitives.ReadUInt16LittleEndian(b[6..]);
        return key > 0 && server is >= 1000 and <= 2999;
    }

    /// <summary>
    /// Drops any existing member with the same name, the same positive key on a server
    /// MatchesServer accepts, or the same positive slot, then appends the new member. If 64 members
    /// survive the filter, Take(64) cuts off the appended one.
    /// </summary>
    internal static CombatMember[] Upsert(IEnumerable<CombatMember> before, CombatMember member) =>
        before.Where(m => m.Name != member.Name
            && (m.RosterKey <= 0 || m.RosterKey != member.RosterKey || !m.MatchesServer(member.Server))
            && (m.Slot <= 0 || m.Slot != member.Slot)).Append(member).Take(64).ToArray();

    private static bool WireName(System.ReadOnlySpan<byte> value, out string name) =>
        Wire.TryName(value, out name);
}
