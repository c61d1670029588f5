/*
 * Turns captured inventory frames into per-connection slot tables and reports the stock of the
 * active character. OnFrame handles each frame under one lock. It drops a connection on its close
 * opcode and binds the frame's identity to that connection's Flow. For the snapshot and change
 * opcodes it runs Parse and merges the result into the Flow's slots, flagging items whose bag
 * count moved without matching storage data. Snapshot and Diagnostics read this shared state under
 * the same lock, and Reset clears it. The known-item set is fixed at construction and limits what
 * Parse accepts.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text.Json;
using CubeRadar.Core.Protocol;

namespace Seltatra.Tools;

/// <summary>
/// Stock of the connected character's inventory and storages, rebuilt from captured inventory frames.
/// </summary>
internal sealed class InventoryStock
{
    private readonly object gate = new();
    private readonly HashSet<int> known;
    private readonly Dictionary<int, Flow> flows = new();
    private int? active;
    private readonly Queue<object> samples = new();
    private int snapshots, changes, decoded;
    private string lastDetail = "Aucun relevé reçu.";
    private sealed class Flow
    {
        internal string Character;
        internal int Server;
        internal long SnapshotMs, UpdatedMs, SeenMs;
        internal bool Complete;
        internal string Name = "";
        internal Dictionary<(int, int), InventoryEntry> Slots = new();
        internal HashSet<int> UncertainBankItems = new();
    }
    internal InventoryStock(string root)
    {
        // The known set is the JSON int array plus every property name of the catalog object that
        // parses as an int; non-numeric names are skipped.
        known = JsonSerializer.Deserialize<int[]>(File.ReadAllText(Path.Combine(root, "config", "craft-item-ids.json")))?.ToHashSet() ?? [];
        foreach (System.Text.Json.JsonProperty p in JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "config", "stock-item-catalog.json"))).RootElement.EnumerateObject())
            if (int.TryParse(p.Name, out int id)) known.Add(id);
    }
    internal InventoryStock(IEnumerable<int> ids) => known = [.. ids];
    /// <summary>
    /// Scans every offset from 10 for a 14-byte record: the item id as an int32 at i, the quantity
    /// as a uint64 at i+4, the container at i+12 and the slot at i+13, with the kind 10 bytes
    /// before i. After a match, i jumps by 13 plus the loop step. So a match at 10 means the next
    /// try is at 24. If two matches give different entries for the same container and slot, the
    /// whole frame yields nothing.
    /// </summary>
    internal static InventoryEntry[] Parse(ReadOnlySpan<byte> body, ISet<int> known)
    {
        // Bodies over 4,000,000 bytes are rejected outright and yield an empty array.
        if (body.Length > 4_000_000) return [];
        var candidates = new Dictionary<(int, int), InventoryEntry>();
        for (int i = 10; i + 14 <= body.Length; i++)
        {
            int item = BinaryPrimitives.ReadInt32LittleEndian(body[i..]);
            int container = body[i + 12], kind = body[i - 10];
            // Bytes i+9 to i+11 are the top three bytes of the quantity, so requiring zero keeps
            // it below 2^40 before the 1,000,000,000 cap below.
            if (!known.Contains(item) || kind > 2 || container is not (1 or 2 or 15) || body[i + 9] != 0 || body[i + 10] != 0 || body[i + 11] != 0) continue;
            ulong quantity = BinaryPrimitives.ReadUInt64LittleEndian(body[(i + 4)..]);
            if (quantity > 1_000_000_000) continue;
            var entry = new InventoryEntry(container, body[i + 13], item, (long)quantity, kind);
            var key = (container, entry.Slot);
            if (candidates.TryGetValue(key, out InventoryEntry old) && old != entry) return [];
            candidates[key] = entry;
            i += 13;
        }
        return [.. candidates.Values];
    }
    internal void OnFrame(int connection, long at, ushort opcode, ReadOnlySpan<byte> body, string character, string name, int server)
    {
        lock (gate)
        {
            // The close opcode forgets the connection and clears active if it pointed there.
            if (opcode == 0x2636) { flows.Remove(connection); if (active == connection) active = null; return; }
            // Only the two stock opcodes, the identity response, or frames carrying a character go
            // further.
            if (opcode != 0x1156 && opcode != 0x1B56 && opcode != PlayerMessages.IdentityResponse && character is null) return;
            // Tracking is capped at 64 connections by evicting the one whose last frame is oldest.
            if (flows.Count >= 64 && !flows.ContainsKey(connection)) flows.Remove(flows.MinBy(x => x.Value.SeenMs).Key);
            if (!flows.TryGetValue(connection, out Flow f)) f = flows[connection] = new();
            f.SeenMs = at;
            if (character is not null && server != 0)
            {
                bool sameIdentity = f.Character is not null && f.Character == character;
                // A different character on the same connection gets a fresh Flow, so the old slots
                // never mix with the new ones.
                if (f.Character is not null && f.Character != character) { f = new() { SeenMs = at }; flows[connection] = f; }
                f.Character = character; f.Name = name ?? ""; f.Server = server;
                // Active moves here on a new identity, on an identity response, or when nothing is
                // active.
                if (!sameIdentity || opcode == PlayerMessages.IdentityResponse || active is null) active = connection;
            }
            switch (opcode)
            {
                case 0x1156 or 0x1B56:
                {
                    if (opcode == 0x1156) snapshots++; else changes++;
                    InventoryEntry[] entries = Parse(body, known);
                    lastDetail = entries.Length + " emplacement(s) reconnu(s) sur " + body.Length + " octets.";
                    // Only the last three frames are kept, and the hex dump is cut at 65,536
                    // bytes.
                    if (samples.Count >= 3) samples.Dequeue();
                    samples.Enqueue(new
                    {
                        opcode = $"{opcode:x4}",
                        bytes = body.Length,
                        truncated = body.Length > 65536,
                        hex = Convert.ToHexString(body[..Math.Min(body.Length, 65536)]),
                        recognized = entries.Length
                    });
                    if (entries.Length == 0) return;
                    decoded++;
                    // Only a snapshot of at least 5,000 bytes counts as a full listing that
                    // replaces the slots; smaller snapshots merge like changes.
                    if (opcode == 0x1156 && body.Length >= 5_000)
                    {
                        f.Slots.Clear();
                        f.UncertainBankItems.Clear();
                        f.Complete = true;
                        f.SnapshotMs = at;
                    }
                    // The first decoded frame sets the snapshot time, which Snapshot needs to
                    // report the data as available.
                    if (f.SnapshotMs == 0) f.SnapshotMs = at;
                    // Bag totals for each item in this frame, taken before merging, so a change
                    // frame can be compared afterwards.
                    int[] items = [.. entries.Where(r => r.Container == 1).Select(r => r.Item).Distinct()];
                    Dictionary<int, long> before = items.ToDictionary(item => item,
                        item => f.Slots.Values.Where(r => r.Container == 1 && r.Item == item).Sum(r => r.Quantity));
                    foreach (InventoryEntry r in entries)
                    {
                        var key = (r.Container, r.Slot);
                        // Kind 2 or a zero quantity deletes the slot instead of storing it.
                        if (r.Kind == 2 || r.Quantity == 0) f.Slots.Remove(key); else f.Slots[key] = r;
                    }
                    if (opcode == 0x1B56)
                        foreach (int item in items)
                        {
                            long after = f.Slots.Values.Where(r => r.Container == 1 && r.Item == item).Sum(r => r.Quantity);
                            bool otherCopy = f.Slots.Values.Any(r => r.Container is 2 or 15 && r.Item == item && r.Quantity > 0);
                            bool explicitBank = entries.Any(r => r.Container is 2 or 15 && r.Item == item);
                            // For example, if the bag drops from 10 to 7 and the frame has no
                            // storage entry for that item, the item is flagged. A rise is flagged
                            // only when a storage copy already exists.
                            if (after != before[item] && !explicitBank && (after < before[item] || otherCopy)) f.UncertainBankItems.Add(item);
                        }
                    f.UpdatedMs = at;
                    return;
                }
            }
        }
    }
    internal object Snapshot()
    {
        lock (gate)
        {
            Flow? f = active is int id ? flows.GetValueOrDefault(id) : null;
            // Data counts as available only once a snapshot time and a character are both set.
            bool available = f?.SnapshotMs > 0 && f.Character is not null;
            Dictionary<int, long> Bag(int container) => available
                ? f.Slots.Values.Where(r => r.Container == container).GroupBy(r => r.Item)
                    .ToDictionary(g => g.Key, g => Math.Min(1_000_000_000L, g.Sum(r => r.Quantity)))
                : new();
            Dictionary<int, long> inventory = Bag(1), characterStorage = Bag(15), serverStorage = Bag(2);
            // For example, bag 5, character storage 3 and server storage 2 give 10. A flagged item
            // counts only its bag, giving 5. Every sum is capped at 1,000,000,000.
            long StockOf(int id) => Math.Min(1_000_000_000L, inventory.GetValueOrDefault(id) + (f!.UncertainBankItems.Contains(id) ? 0 :
                characterStorage.GetValueOrDefault(id) + serverStorage.GetValueOrDefault(id)));
            Dictionary<int, long> stock = inventory.Keys.Union(characterStorage.Keys).Union(serverStorage.Keys).ToDictionary(id => id, StockOf);
            return new
            {
                available,
                character = f?.Character, characterName = f?.Name, server = f?.Server ?? 0,
                snapshotAt = available ? f!.SnapshotMs : 0,
                updatedAt = available ? f!.UpdatedMs : 0,
                stock, inventory = new { inventory, characterStorage, serverStorage },
                uncertainBankItems = f?.UncertainBankItems.Order().ToArray() ?? [],
                knownItemIds = known.Order().ToArray(), complete = f?.Complete ?? false,
                knownItems = f?.Slots.Values.Select(r => r.Item).Distinct().Order().ToArray() ?? [],
                diagnostics = new { snapshots, changes, decoded, lastDetail },
                source = "inventory-storage",
                note = available
                    ? "Inventaire et deux entrepôts du personnage connecté. Le partagé est compté une seule fois."
                    : snapshots + changes == 0
                        ? "Aucun paquet de stock reçu. Tracker actif : triez le sac ou reconnectez le personnage."
                        : decoded == 0
                            ? "Paquets reçus mais aucun objet reconnu. Exportez le diagnostic du stock."
                            : "Stock reçu, personnage pas encore identifié. Attendez son identification.",
            };
        }
    }
    internal object Diagnostics()
    {
        lock (gate) return new
        {
            version = "0.40.59", safety = "Relevés locaux inventaire et entrepôts uniquement ; aucun envoi automatique.",
            snapshots, changes, decoded, lastDetail, samples = samples.ToArray()
        };
    }
    internal void Reset()
    {
        // The known-item set survives a reset; only captured state and counters go.
        lock (gate) { flows.Clear(); active = null; samples.Clear(); snapshots = changes = decoded = 0; lastDetail = "Aucun relevé reçu."; }
    }
}
