using System.Buffers.Binary;
using System.Text;

namespace Seltatra.Tests.Radar;

/// <summary>Message bodies laid out as the parsers' summaries say.</summary>
internal static class Bodies
{
    public static byte[] Varint(uint v)
    {
        var b = new List<byte>();
        for (; v >= 0x80; v >>= 7) b.Add((byte)(v | 0x80));
        b.Add((byte)v);
        return b.ToArray();
    }

    static byte[] Join(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    static byte[] U16(ushort v) { var b = new byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, v); return b; }
    static byte[] U32(uint v) { var b = new byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); return b; }
    static byte[] F32(params float[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();

    /// <summary>13110 (word = level) or 17718 (word = rank).</summary>
    public static byte[] Identity(uint id, string name, byte faction, uint word = 0, uint classCode = 5, byte? nameLength = null)
    {
        var n = Encoding.UTF8.GetBytes(name);
        return Join(Varint(id), new byte[5], [nameLength ?? (byte)n.Length], n, U16(1001), U32(classCode), [faction], U32(word));
    }

    public static byte[] Zone(int zone, float x, float y, float z)
    {
        var b = new byte[28];
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4), zone);
        F32(x, y, z).CopyTo(b, 16);
        return b;
    }

    /// <summary>6711: the coordinate right after the id.</summary>
    public static byte[] Move(uint id, float x, float y, float z) => Join(Varint(id), F32(x, y, z));

    public static byte[] Removed(uint id) => Join(Varint(id), [1]);

    public static byte[] Spawn(uint id, uint template, float x, float y, string? name = null)
    {
        byte[] named = name is null ? [0] : Join([1, (byte)name.Length], Encoding.UTF8.GetBytes(name));
        return Join(Varint(id), U16(2), named, U32(template), F32(x, y, 500, 90), [0]);
    }
}
