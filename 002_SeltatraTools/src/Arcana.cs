/*
 * Recovers a player's five arcana cards from raw packet bodies and links them to a player
 * identity. Parse scans a body byte by byte for a fixed card header, checks the id against the
 * known set and the slot, then reads enchant, experience, god fields and two skill-level lists
 * around a marker. OnFrame keeps each flow's parsed cards as pending. An identity response on the
 * same flow within 120000 time units then makes them the published state. One lock guards all
 * state, and Snapshot and Reset take it too.
 */
using System.Buffers.Binary;
using System.Text.Json;
using CubeRadar.Core.Protocol;

namespace Seltatra.Tools;
internal sealed record ArcanaCapturedLine(string Skill, int Level);
internal sealed record ArcanaCapturedCard(string Slot, string Id, int Enchant, int Experience, int GodId, int GodValue, ArcanaCapturedLine[] Lines);
internal sealed class ArcanaCapture
{
    readonly object gate = new();
    readonly Dictionary<int, Flow> flows = new();
    /// <summary>
    /// Card ids that Parse accepts, compared ordinally as decimal strings.
    /// </summary>
    readonly HashSet<string> known;
    string? key;
    string? name;
    int server;
    long seen;
    /// <summary>
    /// Cards published with the current identity; empty whenever no identity is attached.
    /// </summary>
    ArcanaCapturedCard[] cards = Array.Empty<ArcanaCapturedCard>();
    internal ArcanaCapture(string root)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "wwwroot", "arcana-global.json")));
        // Reads ids from the "cards" array of wwwroot/arcana-global.json under root; an entry
        // without an "id" property throws.
        known = doc.RootElement.GetProperty("cards").EnumerateArray().Select(x => x.GetProperty("id").GetString()!).ToHashSet(StringComparer.Ordinal);
    }
    internal ArcanaCapture(IEnumerable<string> ids)
    {
        known = ids.ToHashSet(StringComparer.Ordinal);
    }
    /// <summary>
    /// Indexed by slot byte minus 41, so slot bytes 41 to 45 map to these five names in order.
    /// </summary>
    static readonly string[] Slots = { "arcana-grail", "arcana-parchment", "arcana-compass", "arcana-bell", "arcana-mirror" };
    sealed class Flow
    {
        /// <summary>
        /// Cards parsed on this flow and the frame time they arrived at, kept until an identity
        /// response or eviction.
        /// </summary>
        internal ArcanaCapturedCard[] Pending = Array.Empty<ArcanaCapturedCard>();
        internal long At;
    }
    internal static ArcanaCapturedCard[] Parse(ReadOnlySpan<byte> body, ISet<string> known)
    {
        // Bodies over four million bytes are rejected outright.
        if (body.Length > 4000000) return Array.Empty<ArcanaCapturedCard>();
        var found = new Dictionary<int, ArcanaCapturedCard>();
        // Every offset is tried as a card start, and a candidate needs at least 15 bytes from
        // start.
        for (var start = 0; start + 14 < body.Length; start++)
        {
            // The header is four id bytes, then byte 1, seven zero bytes, 0x0b, then the slot
            // byte.
            if (body[start + 4] != 1 || body[start + 5] != 0 || body[start + 6] != 0 ||
                body[start + 7] != 0 || body[start + 8] != 0 || body[start + 9] != 0 ||
                body[start + 10] != 0 || body[start + 11] != 0 || body[start + 12] != 0x0b)
                continue;
            var slot = body[start + 13];
            var id = BinaryPrimitives.ReadInt32LittleEndian(body[start..]);
            // The id must encode its slot. For slot byte 43, the id 10300007 gives 10300007 /
            // 100000 = 103, and 103 % 100 = 3 = 43 - 40.
            if (slot is < 41 or > 45 || id / 100000 % 100 != slot - 40 || !known.Contains(id.ToString())) continue;
            ArcanaCapturedCard? parsed = null;
            // The optional block begins at the first nonzero byte from start+34 to start+44. If
            // that byte fails any check, the candidate is dropped without trying later bytes.
            for (var optional = start + 34; optional < Math.Min(body.Length, start + 45); optional++)
            {
                if (body[optional] == 0) continue;
                // The optional byte must be followed by three zeros, and 0x01 must sit 28 bytes
                // after it.
                if (optional < 14 || optional + 38 > body.Length || body[optional + 1] != 0 ||
                    body[optional + 2] != 0 || body[optional + 3] != 0 || body[optional + 28] != 0x01) break;
                var enchant = body[optional - 14];
                var experience = BinaryPrimitives.ReadInt32LittleEndian(body[(optional - 13)..]);
                var godId = body[optional + 29];
                var godValue = BinaryPrimitives.ReadInt32LittleEndian(body[(optional + 31)..]);
                if (enchant > 5 || experience is < 0 or > 1_000_000 || godId is < 1 or > 20 || godValue is < 0 or > 10_000) break;
                var at = optional + 37;
                // Two line lists follow at optional+37, base levels first and rolled levels
                // second. Both must hold the same ids, and the base list must have one to four of
                // them.
                if (!ReadLines(body, ref at, out var basic) || !ReadLines(body, ref at, out var rolled) ||
                    basic.Count == 0 || basic.Count > 4 || basic.Keys.Any(id => !rolled.ContainsKey(id)) || rolled.Keys.Any(id => !basic.ContainsKey(id))) break;
                // A line's level is its base level plus its rolled level, e.g. 2 + 1 = 3, and it
                // must stay between 1 and 4.
                var lines = basic.Select(x => new ArcanaCapturedLine(x.Key.ToString(), x.Value + rolled[x.Key])).ToArray();
                if (lines.Any(x => x.Level is < 1 or > 4)) break;
                parsed = new ArcanaCapturedCard(Slots[slot - 41], id.ToString(), enchant, experience, godId, godValue, lines);
                break;
            }
            if (parsed is null) continue;
            // If a slot is matched again and the two records are not equal, the whole parse
            // returns empty.
            if (found.TryGetValue(slot, out var old) && old != parsed) return Array.Empty<ArcanaCapturedCard>();
            found[slot] = parsed;
        }
        return found.OrderBy(x => x.Key).Select(x => x.Value).ToArray();
    }
    /// <summary>
    /// Reads a count byte (at most 8), then that many 5-byte entries, each a little-endian int32 id
    /// and a level byte. Ids must be positive and unique, and levels at most 4. On success, at
    /// points just past the list.
    /// </summary>
    static bool ReadLines(ReadOnlySpan<byte> body, ref int at, out Dictionary<int, int> values)
    {
        values = new();
        if (at >= body.Length) return false;
        var count = body[at++];
        if (count > 8 || at + count * 5 > body.Length) return false;
        for (var x = 0; x < count; x++)
        {
            var id = BinaryPrimitives.ReadInt32LittleEndian(body[at..]);
            var level = body[at + 4];
            if (id <= 0 || level > 4 || !values.TryAdd(id, level)) return false;
            at += 5;
        }
        return true;
    }
    internal void OnFrame(int flow, long at, ushort opcode, ReadOnlySpan<byte> body, (string Key, string Name, int Server)? owner)
    {
        lock (gate)
        {
            // Opcode 0x2636 drops the flow's pending cards and clears the published state.
            if (opcode == 0x2636)
            {
                flows.Remove(flow);
                key = null; name = null; server = 0; seen = 0; cards = Array.Empty<ArcanaCapturedCard>();
                return;
            }
            if (opcode == 0x1156)
            {
                // A card frame clears everything first, so a failed parse leaves nothing published
                // and no pending entry for the flow.
                key = null; name = null; server = 0; seen = 0; cards = Array.Empty<ArcanaCapturedCard>();
                flows.Remove(flow);
                var parsed = Parse(body, known);
                if (parsed.Length > 0)
                {
                    // At most 64 pending flows are kept; a new flow evicts the one held longest.
                    if (flows.Count >= 64 && !flows.ContainsKey(flow)) flows.Remove(flows.MinBy(f => f.Value.At).Key);
                    flows[flow] = new() { Pending = parsed, At = at };
                    key = null; name = null; server = 0; seen = 0; cards = Array.Empty<ArcanaCapturedCard>();
                }
                return;
            }
            // The identity must arrive on the same flow, no earlier than the card frame and at
            // most 120000 units after it.
            if (opcode == PlayerMessages.IdentityResponse && owner is { } current && flows.TryGetValue(flow, out var ready) &&
                at >= ready.At && at - ready.At <= 120000)
            {
                // seen records when the cards arrived, not when the identity did.
                key = current.Key; name = current.Name; server = current.Server; seen = ready.At;
                cards = ready.Pending;
                flows.Remove(flow);
                return;
            }
            // An identity response for a different player clears the published cards.
            if (opcode == PlayerMessages.IdentityResponse && owner is { } other && key is not null && other.Key != key)
            {
                key = null; name = null; server = 0; seen = 0; cards = Array.Empty<ArcanaCapturedCard>();
            }
        }
    }
    internal object Snapshot()
    {
        // connected needs both an identity and cards; full means all five slots were found.
        lock (gate) return new { connected = key is not null && cards.Length > 0, session = key, name, server, seen, full = cards.Length == 5, cards };
    }
    internal void Reset()
    {
        lock (gate) { flows.Clear(); key = null; name = null; server = 0; seen = 0; cards = Array.Empty<ArcanaCapturedCard>(); }
    }
}
