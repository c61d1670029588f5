using System.Buffers.Binary;

namespace CubeRadar.Core.Protocol;

/// <summary>The message that brings an object into sight.</summary>
public static class ObjectMessages
{
    /// <summary>
    /// Spawn (opcode 16694): varint object id (not 0), u16le kind, u8 flag, when the flag is 1 a u8
    /// name length (2 to 36) and the name, i32le template, then f32le x, y, z and heading and a u8
    /// state. A coordinate that is not a world position, or a heading that is not finite, is refused.
    /// </summary>
    public static bool TryParseSpawn(ReadOnlySpan<byte> b, long ms, out ObjectSpawn spawn)
    {
        spawn = default;
        int p = 0;
        if (!Wire.TryVarint(b, ref p, out uint id) || id == 0 || p + 3 > b.Length) return false;
        ushort kind = BinaryPrimitives.ReadUInt16LittleEndian(b[p..]);
        bool named = b[p + 2] == 1;
        p += 3;
        if (named)
        {
            // The name is skipped: the radar knows objects by their template.
            if (p >= b.Length || b[p] is < 2 or > 36) return false;
            p += 1 + b[p];
        }
        // Template, four floats and the state byte.
        if (p + 21 > b.Length) return false;
        uint template = BinaryPrimitives.ReadUInt32LittleEndian(b[p..]);
        float x = BinaryPrimitives.ReadSingleLittleEndian(b[(p + 4)..]);
        float y = BinaryPrimitives.ReadSingleLittleEndian(b[(p + 8)..]);
        float z = BinaryPrimitives.ReadSingleLittleEndian(b[(p + 12)..]);
        float heading = BinaryPrimitives.ReadSingleLittleEndian(b[(p + 16)..]);
        if (!PositionMessages.IsWorldPosition(x, y, z) || !float.IsFinite(heading)) return false;
        spawn = new(id, kind, template, x, y, z, heading, b[p + 20], ms);
        return true;
    }
}
