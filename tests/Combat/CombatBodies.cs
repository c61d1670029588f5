using System.Buffers.Binary;
using System.Text;
using Seltatra.Tools;

namespace Seltatra.Tests.Combat;

/// <summary>Message bodies in the layouts the combat decoders read, and a store on the shipped assets.</summary>
internal static class CombatBodies
{
    internal const int Conn = 7;
    internal const uint Own = 100, Mate = 200, Monster = 900;

    static IEnumerable<byte> V(ulong v)
    {
        for (; v >= 128; v >>= 7) yield return (byte)(v | 128);
        yield return (byte)v;
    }
    static byte[] I32(int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); return b; }
    static byte[] U16(int v) { var b = new byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); return b; }

    /// <summary>1080: target, flags 4, actor, skill, critical mark, the 1-0-0-0 marker, amounts.</summary>
    internal static byte[] Direct(uint actor, uint target, int skill, long amount, bool critical = false) =>
        [.. V(target), 4, 0, .. V(actor), .. I32(skill), 0, (byte)(critical ? 3 : 0), 1, 0, 0, 0, .. V(0), .. V((ulong)amount)];

    /// <summary>1336: target, flags (bit 1 adds the heal), actor, skill, effect, amounts, skill.</summary>
    internal static byte[] Tick(uint actor, uint target, int skill, long amount, long heal, uint effect = 7) =>
        [.. V(target), (byte)(heal > 0 ? 11 : 10), .. V(actor), .. V((ulong)skill), .. I32((int)effect), .. V((ulong)amount),
         .. (heal > 0 ? V((ulong)heal) : []), .. I32(skill)];

    /// <summary>568: actor, a byte, skill, two bytes (no position), target, rotation 0.</summary>
    internal static byte[] Cast(uint actor, uint target, int skill) => [.. V(actor), 0, .. I32(skill), 0, 0, .. V(target), 0, 0, 0, 0];

    /// <summary>1165: room, four bytes, entity, server, name.</summary>
    internal static byte[] Seen(uint entity, string name, int server = 1001) =>
        [.. V(1), 0, 0, 0, 0, .. V(entity), .. U16(server), (byte)Encoding.UTF8.GetByteCount(name), .. Encoding.UTF8.GetBytes(name)];

    /// <summary>16694: id, two bytes, no name, template, then the owner 16 bytes after the 0xFF run.</summary>
    internal static byte[] Spawn(uint id, uint owner, int template = 555) =>
        [.. V(id), 0, 0, 0, .. I32(template), 255, 255, 255, 255, 255, 255, 255, 255, 0, 0, 0, 0, 0, 0, 0, 0, .. V(owner)];

    /// <summary>One full member record as CombatRoster.Update and RaidRoster read it.</summary>
    internal static byte[] Row(string name, int key, int slot = 1, int server = 1001, int home = 0, int classCode = 29) =>
        [1, (byte)slot, .. I32(key), .. U16(home), .. U16(server), (byte)Encoding.UTF8.GetByteCount(name),
         .. Encoding.UTF8.GetBytes(name), .. I32(classCode), .. I32(45)];

    /// <summary>A store on the assets the program extracts, with own named "Moi" and "Ami" in its raid.</summary>
    internal static CombatStore Group(string dir, long t, params string[] more)
    {
        var store = new CombatStore(AssetBundle.Prepare(dir), Path.Combine(dir, "data"));
        store.ObserveLocal(Conn, t, Own);
        store.OnFrame(Conn, t, 1165, Seen(Own, "Moi"));
        store.OnFrame(Conn, t, 662, [0, 0, .. Row("Moi", 1), .. Row("Ami", 2, 2), .. more.SelectMany((n, i) => Row(n, 3 + i, 3 + i))]);
        store.OnFrame(Conn, t, 1165, Seen(Mate, "Ami"));
        return store;
    }
}
