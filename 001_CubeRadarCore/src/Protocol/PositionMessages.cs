using System.Buffers.Binary;

namespace CubeRadar.Core.Protocol;

/// <summary>
/// How an authoritative fix arrived.
/// </summary>
public enum PositionKind : byte
{
    /// <summary>0x2A38.</summary>
    BuffA = 0,

    /// <summary>0x2B38.</summary>
    BuffB = 1,

    /// <summary>0x0238.</summary>
    Cast = 2,

    /// <summary>0x0E38.</summary>
    Target = 3,

    /// <summary>The own coordinate in the zone-entry message (0x2136).</summary>
    Beam = 4,

    /// <summary>A guided skill's aim point: x and y only, z is 0.</summary>
    GuidedSkill = 5,

    /// <summary>A movement message, see PlayerMessages.TryParsePosition.</summary>
    Move = 6,
}

public readonly record struct PositionFix(uint EntityId, float X, float Y, float Z, PositionKind Kind);

/// <summary>
/// The four messages that carry an entity's coordinate.
/// </summary>
public static class PositionMessages
{
    public const ushort RecordA = 0x2A38;
    public const ushort RecordB = 0x2B38;
    public const ushort Cast = 0x0238;
    public const ushort Targeted = 0x0E38;

    /// <summary>
    /// Maps the opcode to its kind; any other opcode leaves fix at default and returns false.
    /// </summary>
    public static bool TryParse(ushort opcode, ReadOnlySpan<byte> b, out PositionFix fix)
    {
        switch (opcode)
        {
            case RecordA: return TryParse(PositionKind.BuffA, b, out fix);
            case RecordB: return TryParse(PositionKind.BuffB, b, out fix);
            case Cast: return TryParse(PositionKind.Cast, b, out fix);
            case Targeted: return TryParse(PositionKind.Target, b, out fix);
            default: fix = default; return false;
        }
    }

    /// <summary>
    /// Reads the entity id and its coordinate from the place the kind keeps them.
    /// A fix whose coordinate is not credible is rejected.
    /// </summary>
    public static bool TryParse(PositionKind kind, ReadOnlySpan<byte> b, out PositionFix fix)
    {
        fix = default;
        switch (kind)
        {
            case PositionKind.BuffA:
                // The two gap bytes right after the id must read 01 00; 16 bytes is the least that
                // holds the coordinate, the gap, a one-byte id and the byte before it.
                return b.Length >= 16 && b[^14] == 1 && b[^13] == 0
                    && TryCasterTail(b, kind, gap: 2, out fix);

            case PositionKind.BuffB:
                // The last of the six gap bytes must be 02; 20 bytes leaves the same two-byte head
                // as BuffA.
                return b.Length >= 20 && b[^13] == 2
                    && TryCasterTail(b, kind, gap: 6, out fix);

            case PositionKind.Cast:
            {
                // two leading varints, five bytes, then tag 02 and the entity id.
                int p = 0;
                if (!Wire.TryVarint(b, ref p, out _) || !Wire.TryVarint(b, ref p, out _)) return false;
                // These five bytes are skipped unread; running past the end is caught by the
                // length test on the next line.
                p += 5;
                if (p >= b.Length || b[p++] != 0x02 || !Wire.TryVarint(b, ref p, out var id)) return false;
                // The coordinate starts four bytes after the entity id; TryWorld fails if it would
                // not fit.
                return TryWorld(b, at: p + 4, entity: id, kind, out fix);
            }

            case PositionKind.Target:
            {
                // a varint, tag 02, the entity id; the coordinate 9 bytes on.
                int p = 0;
                if (!Wire.TryVarint(b, ref p, out _) || p >= b.Length || b[p++] != 0x02) return false;
                if (!Wire.TryVarint(b, ref p, out var id)) return false;
                return TryWorld(b, at: p + 9, entity: id, kind, out fix);
            }

            default: return false;
        }
    }

    /// <summary>
    /// The entity id is a varint that ends <paramref name="gap"/> bytes before
    /// the record's last 12 bytes, which hold the coordinate.
    /// </summary>
    static bool TryCasterTail(ReadOnlySpan<byte> b, PositionKind kind, int gap, out PositionFix fix)
    {
        fix = default;
        // Index where the id varint must end; e.g. a 30-byte record with gap 2 gives 16.
        int idEnd = b.Length - 12 - gap;
        // Only ids whose varint takes one to three bytes are found.
        for (int width = 1; width <= 3; width++)
        {
            int start = idEnd - width;
            // The byte before a candidate start must not have its high bit set, so the candidate
            // does not begin inside an earlier varint.
            if (start < 1 || b[start - 1] >= 0x80) continue;
            int p = start;
            // The varint must end exactly at the gap; otherwise the next width is tried.
            if (Wire.TryVarint(b, ref p, out uint entity) && p == idEnd)
                return TryWorld(b, at: b.Length - 12, entity, kind, out fix);
        }
        return false;
    }

    internal static bool TryWorld(ReadOnlySpan<byte> b, int at, uint entity, PositionKind kind, out PositionFix fix)
    {
        fix = default;
        // Catches a negative start as well as a coordinate that would run past the end.
        if (at < 0 || at + 12 > b.Length) return false;
        float x = BinaryPrimitives.ReadSingleLittleEndian(b[at..]);
        float y = BinaryPrimitives.ReadSingleLittleEndian(b[(at + 4)..]);
        float z = BinaryPrimitives.ReadSingleLittleEndian(b[(at + 8)..]);
        // A parsed id with an implausible coordinate still yields false.
        if (!IsWorldPosition(x, y, z)) return false;
        fix = new PositionFix(entity, x, y, z, kind);
        return true;
    }

    /// <summary>
    /// Finite, |x| and |y| under 420,000, |z| under 120,000, and more than
    /// 2,000 from the origin in the horizontal plane.
    /// </summary>
    public static bool IsWorldPosition(float x, float y, float z)
        => float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(z)
           && Single.Abs(x) < 420_000 && Single.Abs(y) < 420_000 && Single.Abs(z) < 120_000
           && Single.Sqrt(x * x + y * y) > 2000;
}
