using System.Buffers.Binary;
using System.Text;

namespace CubeRadar.Core.Protocol;

/// <summary>The primitive encodings of the game's messages: LEB128 varints, little-endian words and UTF-8 names.</summary>
public static class Wire
{
    static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>Reads an unsigned LEB128 varint of at most five bytes; p moves past it only on success.</summary>
    public static bool TryVarint(ReadOnlySpan<byte> b, ref int p, out uint value)
    {
        value = 0;
        ulong v = 0;
        // The fifth byte may only carry the top four bits of a 32-bit value.
        for (int i = 0, at = p; i < 5 && at < b.Length; i++, at++)
        {
            v |= (ulong)(b[at] & 0x7F) << (7 * i);
            if (b[at] < 0x80)
            {
                if (v > uint.MaxValue) return false;
                value = (uint)v;
                p = at + 1;
                return true;
            }
        }
        return false;
    }

    /// <summary>Reads a little-endian u16; p moves past it only on success.</summary>
    public static bool TryU16(ReadOnlySpan<byte> b, ref int p, out ushort value)
    {
        value = 0;
        if (p < 0 || p + 2 > b.Length) return false;
        value = BinaryPrimitives.ReadUInt16LittleEndian(b[p..]);
        p += 2;
        return true;
    }

    /// <summary>A character name: valid UTF-8, not empty, no control characters or surrounding spaces.</summary>
    public static bool TryName(ReadOnlySpan<byte> b, out string name)
    {
        name = "";
        if (b.IsEmpty) return false;
        string text;
        try { text = StrictUtf8.GetString(b); }
        catch (DecoderFallbackException) { return false; }
        if (text.Any(char.IsControl) || text.Trim().Length != text.Length) return false;
        name = text;
        return true;
    }
}
