/*
 * Extracts a character's identity from a raw message. Seen reads a leading id through
 * CombatProtocol.Id, skips four bytes, reads a second id, then a little-endian server number and a
 * length-prefixed name. OwnServer walks a similar layout but returns only the server that follows
 * the name. Both advance one shared offset and check bounds before each read.
 */
using System.Buffers.Binary;

namespace Seltatra.Tools;

internal static class CombatIdentity
{
    internal static bool Seen(ReadOnlySpan<byte> b, out uint id, out int server, out string name)
    {
        id = 0;
        server = 0;
        name = "";
        int offset = 0;
        if (!CombatProtocol.Id(b, ref offset, out uint _) || offset + 4 > b.Length)
            return false;
        offset += 4;
        if (!CombatProtocol.Id(b, ref offset, out id) || offset + 3 > b.Length)
            return false;
        server = BinaryPrimitives.ReadUInt16LittleEndian(b[offset..]);
        offset += 2;
        int length = b[offset++];
        // Server must be 1000–2999 and the name 1–36 bytes. The out values set before a failed
        // check keep their values, so only the return value marks success.
        return server is >= 1000 and <= 2999 && length is >= 1 and <= 36
            && offset + length <= b.Length && CubeRadar.Core.Protocol.Wire.TryName(b.Slice(offset, length), out name);
    }

    internal static int OwnServer(ReadOnlySpan<byte> b)
    {
        int offset = 0;
        if (!CombatProtocol.Id(b, ref offset, out uint _) || offset + 6 > b.Length)
            return 0;
        offset += 5;
        int length = b[offset++];
        offset += length;
        if (offset + 2 > b.Length)
            return 0;
        return BinaryPrimitives.ReadUInt16LittleEndian(b[offset..]);
    }
}
