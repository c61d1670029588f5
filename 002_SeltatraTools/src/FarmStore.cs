/*
 * Tracks farming sessions by turning captured game frames into per-item gains, and keeps at most
 * 60 sessions persisted as JSON. Every entry point takes the single gate lock. OnFrame routes
 * frames: inventory frames go to ObserveReward and ObserveAbyss, which diff against a
 * per-connection baseline; gather results are tallied per item; and drop, pickup and inventory
 * frames are paired within 1500 ms to credit mob loot. Add writes into the current session.
 * Counting changes call Save, which writes a temp file and then moves it over the target.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace Seltatra.Tools;

internal sealed class FarmStore
{
    /// <summary>
    /// Web defaults give camelCase names on write and case-insensitive matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// These two counters are reported by Diagnostics and are not reset by Control or ResetCapture.
    /// </summary>
    private int exactRewardFrames;
    private int rejectedRewardFrames;
    /// <summary>
    /// One row per item and source pair; Picks counts how many Add calls contributed to Quantity.
    /// </summary>
    public sealed class Entry { public int ItemId { get; set; } public long Quantity { get; set; } public int Picks { get; set; } public string Source { get; set; } = "mob"; }
    /// <summary>
    /// Upgraded is counted on top of Success, not instead of it.
    /// </summary>
    public sealed class GatherCount { public int ItemId { get; set; } public int Success { get; set; } public int Failed { get; set; } public int Upgraded { get; set; } }
    /// <summary>
    /// ActiveMs grows only through Advance while Running is true.
    /// </summary>
    public sealed class Session { public string Id { get; set; } = Guid.NewGuid().ToString("N"); public long StartedMs { get; set; } public long ActiveMs { get; set; } public string? Character { get; set; } public int ServerId { get; set; } public List<Entry> Items { get; set; } = []; public List<GatherCount> Gathers { get; set; } = []; public bool Running { get; set; } }
    /// <summary>
    /// A null top-level value becomes an empty list, but a null session, a null list or a null item
    /// throws, so the constructor treats the file as unreadable.
    /// </summary>
    private static List<Session> ReadSessions(string file)
    {
        var sessions = JsonSerializer.Deserialize<List<Session>>(File.ReadAllText(file), Json) ?? [];
        if (sessions.Any(s => s == null || s.Items == null || s.Gathers == null || s.Items.Any(i => i == null)))
            throw new JsonException("Historique Farm incomplet.");
        return sessions;
    }
    private readonly string path;
    private readonly string? loadWarning;
    private readonly bool saveDisabled;
    /// <summary>
    /// Last gather body, as hex, and its time for each connection, used to drop repeats within 250
    /// ms.
    /// </summary>
    private readonly Dictionary<int, (long At, string Body)> lastGather = [];
    private readonly Queue<object> rewardEvidence = new();
    /// <summary>
    /// Per-connection stacks keyed by ItemKey: a 4438 frame replaces them, and 6998 changes update
    /// them.
    /// </summary>
    private readonly Dictionary<int, Dictionary<long, CurrencyItem>> rewardStacks = [];
    /// <summary>
    /// Same as rewardStacks, but holding only item 930100003 in container 1.
    /// </summary>
    private readonly Dictionary<int, Dictionary<long, CurrencyItem>> abyssStacks = [];
    private readonly object gate = new();
    /// <summary>
    /// Drops maps a drop id to its item and count. Pending holds picked-up drops waiting for an
    /// inventory frame. Inventory holds inventory additions waiting for a pickup.
    /// </summary>
    private sealed class Flow { internal Dictionary<uint, (int Item, long Count)> Drops = []; internal List<(int Item, long Quantity, long At)> Pending = []; internal List<(int Item, long At)> Inventory = []; }
    private readonly Dictionary<int, Flow> flows = [];
    private readonly List<Session> sessions = [];
    /// <summary>
    /// Newest session, at index 0, or null; Add dereferences it without a check.
    /// </summary>
    private Session? current;
    /// <summary>
    /// Unix milliseconds of the last Advance; 0 means none yet.
    /// </summary>
    private long tick;
    private string? error;
    /// <summary>
    /// If the main file fails to read, path moves to the recovered file. If that also fails,
    /// saveDisabled stays set and nothing is ever written. A missing file simply leaves the list
    /// empty.
    /// </summary>
    internal FarmStore(string directory)
    {
        path = Path.Combine(directory, "farm-sessions.json");
        try { if (File.Exists(path)) sessions = ReadSessions(path); }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // Preserve a corrupt or partially written prior Farm file for
            // inspection and recovery. The next persist writes a separate
            // file, avoiding truncation of the original evidence during startup.
            path = Path.Combine(directory, "farm-sessions-recovered.json");
            loadWarning = "Ancien historique Farm illisible : original conservé, nouvelles sessions dans un fichier séparé.";
            try { if (File.Exists(path)) sessions = ReadSessions(path); }
            catch (Exception secondary) when (secondary is IOException or JsonException or UnauthorizedAccessException)
            { saveDisabled = true; loadWarning = "Historique Farm et récupération illisibles : fichiers conservés, nouvelles sessions en mémoire uniquement."; }
        }
        // A session that was running when saved is not resumed; it needs a new start action.
        foreach (var session in sessions) session.Running = false;
        current = sessions.FirstOrDefault();
    }
    /// <summary>
    /// Deep copy, so returned data shares no lists with the live sessions.
    /// </summary>
    private static Session CopySession(Session s) => new()
    {
        Id = s.Id, StartedMs = s.StartedMs, ActiveMs = s.ActiveMs, Character = s.Character, ServerId = s.ServerId, Running = s.Running,
        Items = s.Items.Select(i => new Entry { ItemId = i.ItemId, Quantity = i.Quantity, Picks = i.Picks, Source = i.Source }).ToList(),
        Gathers = s.Gathers.Select(g => new GatherCount { ItemId = g.ItemId, Success = g.Success, Failed = g.Failed, Upgraded = g.Upgraded }).ToList(),
    };
    /// <summary>
    /// Example: tick 1000, now 4000 and running, so ActiveMs grows by 3000. tick moves forward even
    /// while paused, so paused time is never counted later. A clock that steps backwards adds 0.
    /// </summary>
    private void Advance()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (current?.Running == true && tick > 0) current.ActiveMs += Math.Max(0, now - tick);
        tick = now;
    }
    /// <summary>
    /// current is looked up by Id among the 60 copies and becomes null if it is not among them. A
    /// save error takes precedence over the load warning.
    /// </summary>
    internal object Snapshot()
    { lock (gate) { Advance(); var visible = sessions.Take(60).Select(CopySession).ToArray(); return new
    {
        current = visible.FirstOrDefault(s => s.Id == current?.Id), sessions = visible, error = error ?? loadWarning,
        rewardSourceConfidence = "ground-and-verified-reward-reasons",
        honesty = "Mobs, récoltes et quêtes : codes d’acquisition vérifiés. Récompenses de fin de donjon : origine non encore vérifiée.",
    }; } }
    internal void Control(string action)
    { lock (gate)
        {
            Advance();
            // start reuses a session that already has StartedMs, so pause then start resumes it; a
            // session is created only when none exists.
            if (action == "start") { if (current == null || current.StartedMs == 0) { current = new Session { StartedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }; sessions.Insert(0, current); } current.Running = true; }
            else if (action == "pause") { if (current != null) current.Running = false; }
            else if (action == "new") { if (current != null) current.Running = false; current = new Session { StartedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }; sessions.Insert(0, current); }
            else if (action == "clear") { sessions.Clear(); current = null; rewardEvidence.Clear(); }
            else throw new FormatException("Action Farm inconnue.");
            // Dropping half-matched drop and pickup pairs and gather repeats stops state from
            // before the action crediting the session after it.
            flows.Clear(); lastGather.Clear();
            while (sessions.Count > 60) sessions.RemoveAt(sessions.Count - 1);
            Save();
        } }
    /// <summary>
    /// The temp-then-move sequence leaves the previous file whole if writing fails. IO errors set
    /// error instead of throwing, and a later successful save clears it.
    /// </summary>
    private void Save()
    {
        if (saveDisabled) return;
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); var tmp = path + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(sessions, Json)); File.Move(tmp, path, true); error = null; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { error = "Sauvegarde Farm indisponible."; }
    }
    /// <summary>
    /// frames is the evidence queue, at most 300 entries.
    /// </summary>
    internal object Diagnostics()
    { lock (gate) return new { schemaVersion = 1, privacy = "Codes de récompense locaux : identifiants d’objets, quantités et codes ; aucun nom de personnage ni paquet brut.", exactRewardFrames, rejectedRewardFrames, frames = rewardEvidence.ToArray() }; }
    /// <summary>
    /// Oldest evidence is discarded first to keep 300 entries.
    /// </summary>
    private void Evidence(object evidence)
    { while (rewardEvidence.Count >= 300) rewardEvidence.Dequeue(); rewardEvidence.Enqueue(evidence); }
    /// <summary>
    /// Reason 11 counts only for the two listed items. A null result is logged as unclassified and
    /// never credited.
    /// </summary>
    internal static string? RewardSource(int item, byte reason) => reason switch
    {
        24 => "quest",
        11 when item is 930100001 or 930100031 => "mob-kinah",
        41 => "gather",
        _ => null,
    };
    /// <summary>
    /// Op 3981 only logs the quest id read from body offset 2, and only when recording and the body
    /// has at least 7 bytes.
    /// </summary>
    private void ObserveReward(int connection, long at, ushort op, ReadOnlySpan<byte> body, bool record = false)
    {
        if (op == 3981) { if (record && body.Length >= 7) { var questId = BinaryPrimitives.ReadUInt32LittleEndian(body[2..]); Evidence(new { source = "quest-turn-in", at, questId }); } return; }
        if (op is not 4438 and not 6998) return;
        // The two leading bytes stay zero, so parser offset 2 lines up with the body start.
        var frame = new byte[body.Length + 2]; body.CopyTo(frame.AsSpan(2));
        var parsed = CurrencyItemParser.ParseAllExact(frame, 2, op == 6998);
        // A frame that does not parse exactly is counted and otherwise ignored.
        if (parsed.Mode != CurrencyParseMode.Exact) { rejectedRewardFrames++; return; }
        exactRewardFrames++;
        // A full inventory update is also emitted after login, map loading and
        // revival. It supplies a safe baseline, but only a later positive diff
        // can be enrolled as a reward. This also prevents old white/black-bag
        // identities from being enrolled merely because the inventory opened.
        if (op == 4438)
        {
            // Duplicate ItemKeys would make ToDictionary throw, so such frames are rejected
            // instead.
            if (parsed.Items.Select(x => x.Item.ItemKey).Distinct().Count() != parsed.Items.Count) { rejectedRewardFrames++; return; }
            rewardStacks[connection] = parsed.Items.ToDictionary(x => x.Item.ItemKey, x => x.Item);
            abyssStacks[connection] = parsed.Items.Where(x => x.Item.ItemId == 930100003 && x.Item.Container == 1).ToDictionary(x => x.Item.ItemKey, x => x.Item);
            return;
        }
        // Abyss runs before the baseline check because it can start its own baseline.
        ObserveAbyss(connection, at, parsed, record);
        // Until a 4438 baseline exists for this connection, 6998 changes credit nothing.
        if (!rewardStacks.TryGetValue(connection, out var stacks)) return;
        foreach (var change in parsed.Items)
        {
            var item = change.Item;
            // The old count is used only when the same key still holds the same item and
            // container. Example: 5 becomes 12, a gain of 7. A key reused by another item with
            // count 3 gains 3.
            var previousCount = stacks.TryGetValue(item.ItemKey, out var previous) && previous.ItemId == item.ItemId && previous.Container == item.Container ? previous.Count : 0;
            var gain = item.Count - previousCount;
            // Only container 1 is credited, and the abyss item is left to ObserveAbyss.
            if (record && item.Container == 1 && item.ItemId != 930100003 && gain > 0)
            {
                var source = RewardSource(item.ItemId, change.IncreaseReason);
                Evidence(new { source = source ?? "inventory-increase-unclassified", at, item = item.ItemId, quantity = gain, increaseReason = change.IncreaseReason, decreaseReason = change.DecreaseReason, updateReason = change.UpdateReason });
                if (source != null) Add(item.ItemId, gain, source);
            }
            // The baseline updates even when not recording, so later diffs stay correct.
            if (change.Type == ItemChangeType.Remove) stacks.Remove(item.ItemKey); else stacks[item.ItemKey] = item;
        }
    }
    /// <summary>
    /// Gain is the change in the summed total across all abyss stacks, so moves between stacks net
    /// to zero. Example: stacks of 100 and 50, with 50 updated to 80, gain 30. A first sighting
    /// without a baseline, or an update to an unknown key, credits nothing. Sums use decimal, and
    /// casts happen only within the long range.
    /// </summary>
    private void ObserveAbyss(int connection, long at, CurrencyItemParse parsed, bool record)
    {
        var events = parsed.Items.Where(x => x.Item.ItemId == 930100003 && x.Item.Container == 1).ToArray();
        if (events.Length == 0) return;
        var hadBaseline = abyssStacks.TryGetValue(connection, out var stacks);
        if (!hadBaseline)
        {
            // At most 64 connections get an abyss baseline.
            if (abyssStacks.Count >= 64) return;
            stacks = [];
            abyssStacks[connection] = stacks;
        }
        var previousTotal = stacks!.Values.Sum(i => (decimal)i.Count);
        var incomplete = !hadBaseline;
        foreach (var change in events)
        {
            var item = change.Item;
            if (change.Type == ItemChangeType.Update && !stacks.ContainsKey(item.ItemKey)) incomplete = true;
            if (change.Type == ItemChangeType.Remove) stacks.Remove(item.ItemKey); else stacks[item.ItemKey] = item;
        }
        var gain = stacks.Values.Sum(i => (decimal)i.Count) - previousTotal;
        if (record && !incomplete && gain > 0 && gain <= long.MaxValue)
        {
            Add(930100003, (long)gain, "abyss-points");
            Evidence(new { source = "abyss-points", at, item = 930100003, quantity = (long)gain });
        }
    }
    /// <summary>
    /// Pauses and drops every baseline, so rewards need a fresh 4438 frame before they are credited
    /// again.
    /// </summary>
    internal void ResetCapture()
    { lock (gate) { Advance(); if (current != null) current.Running = false; flows.Clear(); lastGather.Clear(); rewardStacks.Clear(); abyssStacks.Clear(); Save(); } }
    internal void OnFrame(int connection, long at, ushort op, ReadOnlySpan<byte> body, (string Key, string Name, int Server)? owner)
    {
        lock (gate)
        {
            // Op 9782 forgets all state held for that connection.
            if (op == 9782) { flows.Remove(connection); lastGather.Remove(connection); rewardStacks.Remove(connection); abyssStacks.Remove(connection); return; }
            // Inventory frames update baselines even when stopped. They record only while running,
            // with a known owner whose key matches or is unset.
            if (op is 4438 or 6998) ObserveReward(connection, at, op, body, current?.Running == true && owner.HasValue && (current.Character == null || current.Character == owner.Value.Key));
            if (current?.Running != true) return;
            Advance();
            if (owner == null) return;
            // A different character auto-pauses the session instead of mixing counts.
            if (current.Character != null && current.Character != owner.Value.Key) { current.Running = false; flows.Clear(); lastGather.Clear(); Save(); return; }
            current.Character = owner.Value.Key; current.ServerId = owner.Value.Server;
            if (op == 13197)
            {
            if (GatherResult.TryRead(body, out var gather))
            {
                var bytes = Convert.ToHexString(body);
                // An identical body within 250 ms on the same connection is ignored; a negative
                // gap is not treated as a repeat.
                if (lastGather.TryGetValue(connection, out var previous) && previous.Body == bytes && at - previous.At is >= 0 and < 250) return;
                // At most 64 connections are tracked for repeats.
                if (lastGather.Count >= 64 && !lastGather.ContainsKey(connection)) return; lastGather[connection] = (at, bytes);
                var g = current.Gathers.FirstOrDefault(g => g.ItemId == gather.Item);
                // At most 1000 gather rows; new items beyond that are dropped.
                if (g == null) { if (current.Gathers.Count >= 1000) return; current.Gathers.Add(g = new GatherCount { ItemId = gather.Item }); }
                // Status 2 counts as failure and anything else as success, with status 1 also
                // counting as upgraded. Each counter stops at int.MaxValue.
                if (gather.Status == 2) { if (g.Failed < int.MaxValue) g.Failed++; }
                else
                {
                    if (g.Success < int.MaxValue) g.Success++;
                    if (gather.Status == 1 && g.Upgraded < int.MaxValue) g.Upgraded++;
                }
                Save();
            }
            return;
            }
            if (op == 3981) ObserveReward(connection, at, op, body, true);
            // 6998 reaches here too, after ObserveReward has already handled it.
            if (op is not (7766 or 8022 or 6998)) return;
            if (!flows.TryGetValue(connection, out var flow)) { if (flows.Count >= 64) return; flows[connection] = flow = new(); }
            // Matching works both ways within 1500 ms. An 8022 frame ending in 1 lists up to
            // packet[2] drop ids at 11 + 20k, and each known drop takes a queued inventory entry
            // of the same item or else waits in Pending. A 6998 frame with packet[2] 1 and
            // packet[3] at most 1 reads the item at offset 13 and takes a pending drop or else
            // queues itself. Example: drop 5 gives item X ×3, it is picked up at t=100, and X
            // appears at t=900, so X gains 3.
            flow.Pending.RemoveAll(x => at - x.At > 1500); flow.Inventory.RemoveAll(x => at - x.At > 1500);
            // Rebuild the physical frame with its two header bytes so the
            // offsets below apply.
            var packet = new byte[body.Length + 2]; packet[0] = (byte)(op >> 8); packet[1] = (byte)op; body.CopyTo(packet.AsSpan(2));
            // Drop id, item and quantity sit at offsets 35, 39 and 43. Quantities outside 1 to 1e9
            // are ignored. At 500 drops the first enumerated key is evicted, and TryAdd keeps the
            // first record for an id.
            if (op == 7766)
            { if (packet.Length < 47) return; var id = BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(35)); var item = BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(39)); var qty = BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(43)); if (item <= 0 || qty <= 0 || qty > 1000000000) return; if (flow.Drops.Count >= 500) flow.Drops.Remove(flow.Drops.First().Key); flow.Drops.TryAdd(id, (item, qty)); }
            else if (op == 8022)
            { if (packet.Length < 24 || packet[^1] != 1) return; for (int i = Math.Min(packet[2], (packet.Length - 4) / 20), k = 0; k < i; k++) { var id = BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(11 + 20 * k)); if (flow.Drops.Remove(id, out var drop)) { var index = flow.Inventory.FindIndex(x => x.Item == drop.Item && Math.Abs(at - x.At) <= 1500); if (index >= 0) { flow.Inventory.RemoveAt(index); Add(drop.Item, drop.Count); } else { if (flow.Pending.Count >= 500) flow.Pending.RemoveAt(0); flow.Pending.Add((drop.Item, drop.Count, at)); } } } }
            else
            { if (packet.Length < 17 || packet[2] != 1 || packet[3] > 1) return; var item = BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(13)); var match = flow.Pending.FindIndex(x => x.Item == item && Math.Abs(at - x.At) <= 1500); if (match >= 0) { var pending = flow.Pending[match]; flow.Pending.RemoveAt(match); Add(item, pending.Quantity); } else { if (flow.Inventory.Count >= 500) flow.Inventory.RemoveAt(0); flow.Inventory.Add((item, at)); } }
        }
    }
    /// <summary>
    /// The mob source skips the three ids that RewardSource and ObserveAbyss credit, so they are
    /// not counted twice. At most 10000 rows exist. An addition that would overflow is dropped
    /// whole.
    /// </summary>
    private void Add(int item, long quantity, string source = "mob")
    {
        if (source == "mob" && item is 930100001 or 930100003 or 930100031) return;
        var row = current!.Items.FirstOrDefault(x => x.ItemId == item && x.Source == source);
        if (row == null) { if (current.Items.Count >= 10000) return; row = new Entry { ItemId = item, Source = source }; current.Items.Add(row); }
        if (row.Quantity > long.MaxValue - quantity) return;
        row.Quantity += quantity; row.Picks++; Save();
    }
}
