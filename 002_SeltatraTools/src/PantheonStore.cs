/*
 * Decodes Pantheon frames from game traffic into per-character team data and keeps it as JSON in
 * pantheon.json. OnFrame keeps a Flow per connection under one lock. Readings whose owner is known
 * and already stored go straight into that character's PantheonReading and are saved. Other
 * readings are buffered on the flow until an identity response names the character within 120
 * seconds. The static Try* parsers check each byte layout before anything is kept, and Snapshot
 * and Reset share the lock and the current key.
 */
using System.Buffers.Binary;
using System.Text.Json;
using CubeRadar.Core.Protocol;

namespace Seltatra.Tools;

/// <summary>
/// Contenu du Panthéon lu dans le flux du jeu, sauvegardé à part dans son propre
/// fichier et indexé par le personnage qui l'a montré.
/// Une mesure qui arrive avant que le personnage soit connu est gardée sur son
/// couloir et adoptée quand celui-ci se nomme, dans les deux minutes.
/// </summary>
internal sealed class PantheonStore
{
    /// <summary>
    /// Per-connection state. Key is the character bound to the flow and is null while readings are
    /// buffered. At is the time of the last buffered reading and dates the whole buffer when it is
    /// adopted. SeenMs is the last frame time and decides eviction.
    /// </summary>
    private sealed class Flow
    {
        public string? Key;
        public long At;
        public int[]? Owned;
        public int[]? ActiveSlots;
        public long ActiveMs;
        public long SeenMs;
        /// <summary>
        /// Buffered presets by composition number; a later frame for the same number replaces the
        /// earlier one.
        /// </summary>
        public Dictionary<int, int[]> Presets = [];
    }

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading of the saved JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string path;
    private readonly object gate = new();
    private readonly Dictionary<int, Flow> flows = [];
    /// <summary>
    /// Key of the character last identified or written to on any flow. It is cleared when its flow
    /// closes or on Reset, and Snapshot uses it when no key is requested.
    /// </summary>
    private string? current;
    private string? error;
    private bool unreadable;
    /// <summary>
    /// Stored readings keyed by character key; Save writes this whole dictionary.
    /// </summary>
    private Dictionary<string, PantheonReading> characters = [];

    internal PantheonStore(string directory)
    {
        // Creating the directory first lets Save write its temporary file even on a first run.
        Directory.CreateDirectory(directory);
        path = Path.Combine(directory, "pantheon.json");
        try
        {
            if (File.Exists(path))
                characters = JsonSerializer.Deserialize<Dictionary<string, PantheonReading>>(File.ReadAllText(path), Json) ?? [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Setting unreadable blocks every later Save, so a file that could not be read is
            // never overwritten by the empty set.
            error = "Sauvegarde du Panthéon illisible ; le fichier existant est conservé.";
            unreadable = true;
        }
    }

    /// <summary>Un octet de compte puis, pour chaque valet possédé, son index sur
    /// quatre octets et son emplacement (0 à 17).</summary>
    internal static bool TryOwned(ReadOnlySpan<byte> b, out int[] owned)
    {
        owned = [];
        // The length must match the count exactly: for a count of 2 the span is 1 + 2 * 5 = 11
        // bytes, with entries at offsets 1 and 6. A count of 0 or above 200 is refused.
        if (b.Length < 1 || b[0] == 0 || b[0] > 200 || b.Length != 1 + b[0] * 5)
            return false;
        var ids = new List<int>();
        var seen = new HashSet<int>();
        for (var i = 0; i < b[0]; i++)
        {
            var x = 1 + i * 5;
            var id = BinaryPrimitives.ReadInt32LittleEndian(b[x..]);
            var slot = b[x + 4];
            // Any bad entry fails the whole frame, so a half-decoded list is never returned, and a
            // repeated index also fails. Slot 0 is accepted here and means the valet is not
            // placed.
            if (id <= 0 || id > 100_000 || slot > 17 || !seen.Add(id)) return false;
            ids.Add(id);
        }
        owned = [.. ids];
        return true;
    }

    /// <summary>Valets possédés et les 17 emplacements de l'équipe de base ensemble.</summary>
    internal static bool TryOwnedSlots(ReadOnlySpan<byte> b, out int[] owned, out int[] slots)
    {
        slots = new int[17];
        if (!TryOwned(b, out owned)) return false;
        // Second pass over entries TryOwned already checked. Slot s fills position s - 1, and two
        // valets on one slot make the frame invalid.
        for (var i = 0; i < b[0]; i++)
        {
            var x = 1 + i * 5;
            var s = b[x + 4];
            if (s == 0) continue;
            if (slots[s - 1] != 0) return false;
            slots[s - 1] = BinaryPrimitives.ReadInt32LittleEndian(b[x..]);
        }
        return true;
    }

    /// <summary>Un octet de compte puis un index et un emplacement de 1 a 17.</summary>
    internal static bool TryPlaced(ReadOnlySpan<byte> b, out int[] slots)
    {
        slots = new int[17];
        // Unlike TryOwned, a count of 0 is allowed and gives an empty team. Slots must be 1 to 17,
        // and each may hold one index.
        if (b.Length < 1 || b[0] > 17 || b.Length != 1 + b[0] * 5)
            return false;
        var seen = new HashSet<int>();
        for (var i = 0; i < b[0]; i++)
        {
            var x = 1 + i * 5;
            var id = BinaryPrimitives.ReadInt32LittleEndian(b[x..]);
            var s = b[x + 4];
            if (id <= 0 || id > 100_000 || s < 1 || s > 17 || slots[s - 1] != 0 || !seen.Add(id))
                return false;
            slots[s - 1] = id;
        }
        return true;
    }

    /// <summary>Un octet 1, le numero de la composition (1 a 3), un compte de 0 ou 17,
    /// puis un index et un emplacement par case (index 0 si la case est libre).</summary>
    internal static bool TryPreset(ReadOnlySpan<byte> b, out int preset, out int[] slots)
    {
        preset = 0;
        slots = [];
        // Only a minimum length is checked, so trailing bytes after the entries are allowed. A
        // count of 0 leaves all 17 values at 0.
        if (b.Length < 3 || b[0] != 1 || b[1] is < 1 or > 3
            || (b[2] is not 0 and not 17) || b.Length < 3 + b[2] * 5)
            return false;
        var values = new int[17];
        var seen = new HashSet<int>();
        for (var i = 0; i < b[2]; i++)
        {
            var x = 3 + i * 5;
            var id = BinaryPrimitives.ReadInt32LittleEndian(b[x..]);
            // Entry i must carry slot i + 1, so slots come in order 1 to 17. Index 0 marks a free
            // slot and is the only value that may repeat.
            if (b[x + 4] != i + 1 || id < 0 || id > 100_000 || id > 0 && !seen.Add(id))
                return false;
            values[i] = id;
        }
        preset = b[1];
        slots = values;
        return true;
    }

    /// <summary>
    /// Routes one frame of a flow. Closing and anonymous frames clear state, an identity response
    /// binds the flow and adopts its buffer, and the four team opcodes are parsed and then stored
    /// or buffered. Every path runs under gate, so Save is never run twice at once.
    /// </summary>
    internal void OnFrame(int flow, long at, ushort opcode, ReadOnlySpan<byte> b, (string Key, string Name, int Server)? owner)
    {
        lock (gate)
        {
            // Opcode 0x2636 drops the flow; current is cleared only if it was this flow's
            // character.
            if (opcode == 0x2636) { if (flows.TryGetValue(flow, out var closed) && closed.Key == current) current = null; flows.Remove(flow); return; }
            if (opcode == 0x1156 && owner is null)
            {
                // Opcode 0x1156 without an owner forgets a flow already bound to a character,
                // keeps an unbound buffer, and clears current.
                if (flows.TryGetValue(flow, out var unnamed) && unnamed.Key is not null) flows.Remove(flow);
                current = null;
                return;
            }
            if (opcode is not (PlayerMessages.IdentityResponse or 0x8CE2 or 0x96E2 or 0xAF8A or 0xB18A)) return;

            if (!flows.TryGetValue(flow, out var state))
            {
                // At 64 connections, the one whose last frame is oldest is evicted.
                if (flows.Count >= 64) flows.Remove(flows.MinBy(f => f.Value.SeenMs).Key);
                flows[flow] = state = new Flow();
            }
            state.SeenMs = at;
            if (opcode == PlayerMessages.IdentityResponse && owner is { } identity)
            {
                // A different character on the same flow must not inherit the previous one's
                // buffered readings.
                if (state.Key != null && state.Key != identity.Key)
                { state.Owned = null; state.ActiveSlots = null; state.Presets.Clear(); }
                state.Key = identity.Key;
                current = identity.Key;
                if (!characters.TryGetValue(identity.Key, out var stored))
                    characters[identity.Key] = stored = new PantheonReading { Key = identity.Key };
                stored.Name = identity.Name;
                stored.Server = identity.Server;
                // Adoption window: the buffer is taken only if its last reading is at most 120000
                // ms before the identity and not after it. With At at 10000, an identity at 100000
                // adopts it. An identity at 140000 does not, and the buffer stays on the flow.
                if (at >= state.At && at - state.At <= 120_000)
                {
                    if (state.Owned is not null) { stored.Owned = state.Owned; stored.OwnedMs = state.At; }
                    if (state.ActiveSlots is not null) { stored.ActiveSlots = state.ActiveSlots; stored.ActiveMs = state.ActiveMs; }
                    foreach (var (id, saved) in state.Presets) { stored.Presets[id] = saved; stored.PresetMs[id] = state.At; }
                    state.Owned = null; state.ActiveSlots = null; state.Presets.Clear();
                    // Save runs only inside the window; otherwise the new name and server reach
                    // the file with a later save.
                    Save();
                }
                return;
            }

            int[]? owned = null, values = null, slots = null;
            int preset = 0;
            bool valid;
            // 0xAF8A carries owned valets with their slots and 0xB18A only placed slots. 0x8CE2
            // carries a preset at the end of a longer body. 0x96E2 is a bare preset of 3 to 4
            // bytes (count 0) or 88 to 89 bytes (count 17). For 0x8CE2, the last 88 bytes are
            // exactly one 17-slot preset (3 + 17 * 5).
            if (opcode == 0xAF8A)
                valid = TryOwnedSlots(b, out owned, out slots);
            else if (opcode == 0xB18A)
                valid = TryPlaced(b, out slots);
            else if (opcode == 0x8CE2)
                valid = b.Length >= 88 && TryPreset(b[^88..], out preset, out values);
            else valid = opcode == 0x96E2 && b.Length is (>= 3 and <= 4) or (>= 88 and <= 89) && TryPreset(b, out preset, out values);
            if (!valid) return;
            // A reading is stored at once only when the owner is known and already has a stored
            // record. Otherwise it falls through to buffering.
            if (owner is { } proved && characters.TryGetValue(proved.Key, out var character))
            {
                if (state.Key != proved.Key)
                {
                    state.Key = proved.Key;
                    state.Owned = null;
                    state.ActiveSlots = null;
                    state.Presets.Clear();
                }
                current = proved.Key;
                // An owned list also replaces the active team, with both times set to this frame.
                if (owned is not null) { character.Owned = owned; character.ActiveSlots = slots; character.ActiveMs = at; character.OwnedMs = at; }
                else if (opcode == 0xB18A) { character.ActiveSlots = slots; character.ActiveMs = at; }
                else { character.Presets[preset] = values!; character.PresetMs[preset] = at; }
                Save();
                return;
            }
            // Buffering marks the flow unbound and moves At to this reading's time, so every
            // buffered part is dated by the latest one when adopted.
            state.Key = null;
            state.At = at;
            if (owned is not null)
            {
                state.Owned = owned;
                state.ActiveSlots = slots;
                state.ActiveMs = at;
                return;
            }
            if (opcode == 0xB18A)
            {
                state.ActiveSlots = slots;
                state.ActiveMs = at;
                return;
            }
            // Presets fill the buffer by composition number, next to any buffered owned list or
            // team.
            state.Presets[preset] = values!;
        }
    }

    /// <summary>
    /// Writes the whole dictionary to a temporary file, then moves it over pantheon.json, so a
    /// failed write leaves the previous file in place. An I/O failure is reported through error and
    /// a success clears it; callers hold gate.
    /// </summary>
    private void Save()
    {
        if (unreadable) return;
        try
        {
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(characters, Json));
            File.Move(temporary, path, true);
            error = null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            error = "Sauvegarde du Panthéon impossible : " + exception.Message;
        }
    }

    /// <summary>
    /// A blank request falls back to current. A key refused by allowed reports found as false, but
    /// the key is still returned along with the last error.
    /// </summary>
    internal object Snapshot(string? requested, Func<string, bool> allowed)
    {
        lock (gate)
        {
            var key = string.IsNullOrWhiteSpace(requested) ? current : requested;
            var found = key is not null && allowed(key);
            var setup = found ? characters.GetValueOrDefault(key!) : null;
            return new { key, found = setup is not null, setup, error };
        }
    }

    /// <summary>
    /// Forgets connections and the current character but keeps the stored readings.
    /// </summary>
    internal void Reset()
    {
        lock (gate)
        {
            flows.Clear();
            current = null;
        }
    }
}
