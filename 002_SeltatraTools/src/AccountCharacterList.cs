using System.Buffers.Binary;
using System.Text;
using System.Text.Unicode;

namespace Seltatra.Tools;

/// <summary>Un personnage d'un compte, exactement ce que le serveur a envoyé, sans rien inventer.</summary>
public sealed record AccountCharacter(string Name, int ClassCode, int Faction, int Level, int ItemLevel, string? Legion,
    long LastOnlineMs, long CreatedMs, int ServerId, int CharacterId);

/// <summary>
/// Liste des personnages d'un compte, lue dans le corps du paquet qui les énumère.
/// </summary>
public static class AccountCharacterList
{
    // Bornes plausibles pour des dates de connexion et de création (2023 à 2039).
    private const long EpochMin = 1700000000000L;
    private const long EpochMax = 2200000000000L;

    /// <summary>
    /// Extrait les personnages d'un corps de paquet. Chaque fiche est recalée sur son nom.
    /// Liste vide sur un corps qui n'est pas reconnu.
    /// </summary>
    public static List<AccountCharacter> Parse(ReadOnlySpan<byte> frame)
    {
        var hits = new List<(int NameAt, int StatsAt, string Name)>();
        // Starts at 2 and stops 60 bytes early so every candidate leaves room for the 60-byte
        // stats block checked below.
        for (var i = 2; i + 60 < frame.Length; i++)
        {
            if (!TryName(frame, i, out var name))
            {
                continue;
            }

            // Stats begin right after the length byte and the name bytes.
            var at = i + 1 + frame[i];

            if (at + 60 > frame.Length)
            {
                continue;
            }

            var code = BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(at));
            // Accepts codes 5 to 40 only: 5 gives (5-1)/4 = 1, 40 gives 9, 41 gives 10. The code <
            // 1 test stops 0 - 1 from wrapping around.
            if (code < 1 || (code - 1) / 4 is < 1 or > 9)
            {
                continue;
            }

            var head = frame[at + 4];
            if (head != 0x01 && head != 0x02)
            {
                continue;
            }

            if (frame[at + 6] is <= 0 or > 200)
            {
                continue;
            }

            hits.Add((i, at, name));
            // Resumes scanning after the stats start, so bytes inside an accepted name are never
            // read as another name and hits stay in ascending order.
            i = at;
        }

        var characters = new List<AccountCharacter>();
        for (var i = 0; i < hits.Count; i++)
        {
            var (_, stats, name) = hits[i];
            // A record's fields are read only up to the next character's name, so one fiche never
            // borrows bytes from the next.
            var limit = i + 1 < hits.Count ? hits[i + 1].NameAt : frame.Length;

            var classCode = (int)BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(stats));
            var faction = frame[stats + 4];
            var level = frame[stats + 6];

            // Clamped so a UInt32 above int.MaxValue does not turn negative in the cast.
            var itemLevel = (int)Math.Min((uint)int.MaxValue, BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(stats + 14)));
            var end = stats + 38;
            var legionLength = frame[end];
            string? legionName = null;
            // The guild name is kept only when it is 1 to 40 bytes of valid UTF-8 inside the
            // record; otherwise it stays null.
            if (legionLength is > 0 and <= 40 && end + 1 + legionLength <= limit && Utf8.IsValid(frame.Slice(end + 1, legionLength)))
            {
                legionName = Encoding.UTF8.GetString(frame.Slice(end + 1, legionLength));
            }

            // A length byte whose name was rejected leaves the date offset unknown, so both dates
            // stay 0.
            var datesKnown = legionLength == 0 || legionName is not null;
            // Example: stats 100 gives end 138; a 5-byte guild puts the dates at 144.
            var fields = end + 1 + (legionName is null ? 0 : legionLength);

            long lastMs = 0, createdMs = 0;
            if (datesKnown && fields + 32 <= limit)
            {
                lastMs = Plausible(BinaryPrimitives.ReadUInt64LittleEndian(frame.Slice(fields)));
                createdMs = Plausible(BinaryPrimitives.ReadUInt64LittleEndian(frame.Slice(fields + 24)));
            }

            // L'identifiant du personnage n'a pas d'adresse fixe : c'est le premier Int32 suivi de deux
            // octets nuls, d'un serveur entre 1001 et 2999, d'un UInt32 nul et d'une date plausible.
            var serverId = 0;
            var characterId = 0;
            // 20 bytes per candidate: 4 id, 2 zero, 2 server, 4 zero, 8 date. With no match both
            // ids stay 0.
            for (var p = fields + 32; p + 20 <= limit; p++)
            {
                var candidate = BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(p));
                var server = BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(p + 6));
                if (candidate > 0 && candidate < 100_000_000 && frame[p + 4] == 0 && frame[p + 5] == 0
                    && server is >= 1001 and <= 2999
                    && BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(p + 8)) == 0
                    && Plausible(BinaryPrimitives.ReadUInt64LittleEndian(frame.Slice(p + 12))) > 0)
                {
                    characterId = (int)candidate;
                    serverId = server;
                    break;
                }
            }

            characters.Add(new AccountCharacter(name, classCode, faction, level, itemLevel, legionName,
                lastMs, createdMs, serverId, characterId));
        }

        return characters;
    }

    /// <summary>
    /// Anything outside the bounds becomes 0 rather than an error.
    /// </summary>
    private static long Plausible(ulong ms) => ms is >= (ulong)EpochMin and <= (ulong)EpochMax ? (long)ms : 0;

    /// <summary>Un nom valide à cet emplacement : rien d'autre que des lettres et des chiffres, de 2 à 24 octets.</summary>
    private static bool TryName(ReadOnlySpan<byte> frame, int at, out string name)
    {
        name = "";
        var len = frame[at];
        if (len is < 2 or > 24 || at + 1 + len > frame.Length)
        {
            return false;
        }

        var bytes = frame.Slice(at + 1, len);
        if (!Utf8.IsValid(bytes))
        {
            return false;
        }

        var text = Encoding.UTF8.GetString(bytes);
        foreach (var c in text)
        {
            // Checked per UTF-16 unit, so characters outside the BMP arrive as surrogates and
            // reject the name.
            if (!char.IsLetterOrDigit(c))
            {
                return false;
            }
        }

        name = text;
        return true;
    }
}
