using System.Buffers.Binary;

namespace CubeRadar.Core.Protocol;

/// <summary>The two sides of the game; the values are the byte the identity messages carry.</summary>
public enum PlayerFaction : byte
{
    Unknown = 0,
    Elyos = 1,
    Asmodian = 2,
}

/// <summary>
/// One character as an identity message names it. <see cref="ClassCode"/> is the class code (blocks of
/// four from 5); <see cref="RankCode"/> is the PvP rank, which only other players' messages carry.
/// </summary>
public readonly record struct PlayerIdentity(uint EntityId, string Name, uint ClassCode, PlayerFaction Faction, uint? RankCode);

/// <summary>The messages that name players, take them out of sight and move them.</summary>
public static class PlayerMessages
{
    /// <summary>The server's answer that names the own character (0x3336).</summary>
    public const ushort IdentityResponse = 13110;

    /// <summary>
    /// Identity of the own character (<paramref name="self"/>, opcode 13110) or of another player
    /// (opcode 17718). Both start alike: varint entity id (not 0), 5 bytes, u8 name length (1 to 36)
    /// and the UTF-8 name, u16le server, u32le class code, u8 faction (0 to 2). The own body then
    /// holds the u32le level; another player's holds the u32le PvP rank code, 0 or missing for none.
    /// </summary>
    public static bool TryParseIdentity(ReadOnlySpan<byte> b, bool self, out PlayerIdentity identity)
    {
        identity = default;
        int p = 0;
        if (!Wire.TryVarint(b, ref p, out uint id) || id == 0) return false;
        p += 5;
        if (p >= b.Length) return false;
        int length = b[p++];
        // The name, the server, the class code and the faction must all fit.
        if (length is < 1 or > 36 || p + length + 7 > b.Length || !Wire.TryName(b.Slice(p, length), out var name)) return false;
        p += length + 2;
        uint classCode = BinaryPrimitives.ReadUInt32LittleEndian(b[p..]);
        byte faction = b[p + 4];
        if (faction > 2) return false;
        p += 5;
        uint? rank = null;
        // The own body keeps its level in this place, so only another player's word is a rank.
        if (!self && p + 4 <= b.Length && BinaryPrimitives.ReadUInt32LittleEndian(b[p..]) is var code and > 0) rank = code;
        identity = new(id, name, classCode, (PlayerFaction)faction, rank);
        return true;
    }

    /// <summary>
    /// Removal (opcode 18230), as <see cref="ObjectRemoved"/> holds it: varint object id (not 0),
    /// then a u8 reason, which nothing reads yet.
    /// </summary>
    public static bool TryParseRemoved(ReadOnlySpan<byte> b, out uint id)
    {
        id = 0;
        int p = 0;
        if (!Wire.TryVarint(b, ref p, out uint value) || value == 0 || p >= b.Length) return false;
        id = value;
        return true;
    }

    /// <summary>
    /// Movement (opcodes 6711, 6967, 7223, 10551): varint entity id (not 0), then the f32le x, y, z.
    /// In 6711 (<paramref name="direct"/>) the coordinate follows the id; the other three carry
    /// more fields after the id and keep the coordinate in their last 12 bytes. A coordinate that
    /// is not a world position is refused.
    /// </summary>
    public static bool TryParsePosition(ReadOnlySpan<byte> b, bool direct, out PositionFix fix)
    {
        fix = default;
        int p = 0;
        if (!Wire.TryVarint(b, ref p, out uint id) || id == 0) return false;
        int at = direct ? p : b.Length - 12;
        // The coordinate may not overlap the id.
        return at >= p && PositionMessages.TryWorld(b, at, id, PositionKind.Move, out fix);
    }
}
