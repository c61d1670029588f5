/*
 * Collects per-character activity counters and quest, currency, supply, shop, transmutation and
 * season-mission readings decoded from game network frames, keeps them in a JSON file, and serves
 * them as a snapshot grouped by character and by server/account. OnFrame routes each accepted
 * opcode under the single gate lock. A flow whose character is not yet known buffers its readings
 * in its FlowState, and the identity response later binds the flow to a character and replays
 * whatever is at most 120 seconds old. The character list frame, or ObserveList, creates and
 * updates ActivityCharacter records and archives the ones no longer listed. A two-second timer
 * writes the dictionary through a temporary file whenever dirty is set, and Dispose stops the
 * timer and flushes once more.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using CubeRadar.Core.Protocol;
using Timer = System.Threading.Timer;

namespace Seltatra.Tools;

internal sealed class ActivityStore : IDisposable
{
    /// <summary>
    /// Single lock for every field below, taken by the timer callback as well as by callers;
    /// Monitor locks are reentrant, so Diagnostic and Remove can call Snapshot and Flush while
    /// holding it.
    /// </summary>
    private readonly object gate = new();
    private readonly string path;
    private readonly ActivityDefinition[] definitions;
    private readonly HashSet<int> globalIds;
    /// <summary>
    /// Per-connection parsing state keyed by the caller's flow id, capped at 64 entries in OnFrame.
    /// </summary>
    private readonly Dictionary<int, FlowState> flows = [];
    /// <summary>
    /// Not readonly because the constructor replaces it with the deserialized file contents; keys
    /// come from Key, ApplyList or Get, and archived records stay in it.
    /// </summary>
    private Dictionary<string, ActivityCharacter> characters = [];
    private readonly ActivityDiagnostics diagnostics = new();
    private readonly Timer timer;
    private bool dirty;
    /// <summary>
    /// Key of the active character, chosen by the newest identity frame; activeAt holds that
    /// frame's timestamp so an older identity cannot take over.
    /// </summary>
    private string? current;
    private long activeAt;
    private string? screenError;
    /// <summary>
    /// Set when loading or saving fails and cleared by the next successful Flush; it is exposed in
    /// Snapshot.
    /// </summary>
    internal string? SaveError { get; private set; }

    internal ActivityStore(string root, string data)
    {
        Directory.CreateDirectory(data);
        this.path = Path.Combine(data, "activities.json");
        // The config files are read outside any try, so a missing or malformed definitions file
        // makes construction throw; a JSON null yields an empty definition list.
        this.definitions = JsonSerializer.Deserialize<ActivityDefinition[]>(File.ReadAllText(Path.Combine(root, "config", "activities.json")), Json) ?? [];
        // Requires a root "ids" array of integers; GetProperty throws if the property is absent.
        using (var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "config", "activities-global.json"))))
            this.globalIds = doc.RootElement.GetProperty("ids").EnumerateArray().Select(id => id.GetInt32()).ToHashSet();
        // An unreadable saved file is left untouched, and later saves go to
        // activities-recovered.json instead, which is read back when an earlier session wrote it.
        try { if (File.Exists(this.path)) this.characters = JsonSerializer.Deserialize<Dictionary<string, ActivityCharacter>>(File.ReadAllText(this.path), Json) ?? []; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            SaveError = "Ancien relevé illisible ; les nouveaux relevés seront enregistrés séparément."; path = Path.Combine(data, "activities-recovered.json");
            // A failure reading the recovered file is swallowed, leaving the store empty while
            // still saving to the recovered path.
            try { if (File.Exists(path)) characters = JsonSerializer.Deserialize<Dictionary<string, ActivityCharacter>>(File.ReadAllText(path), Json) ?? []; }
            catch (Exception inner) when (inner is IOException or JsonException or UnauthorizedAccessException) { }
        }
        // Every two seconds is enough for close/restart use without flushing on every incoming game frame.
        timer = new Timer(_ => Flush(), null, 2000, 2000);
    }

    /// <summary>
    /// Name-based character key, e.g. Key(1003, "Ana") gives "1003:Ana"; ApplyList uses a different
    /// shape when a character id is known.
    /// </summary>
    internal static string Key(int server, string name) => server + ":" + name;
    /// <summary>
    /// Daily reset is 07:00 UTC, weekly reset is Wednesday 07:00 UTC. At Tuesday 05:00 UTC, today's
    /// 07:00 is still ahead, so the daily value steps back to Monday 07:00 and the weekly loop
    /// walks back to the previous Wednesday 07:00. A time of exactly 07:00 already counts as reset.
    /// </summary>
    internal static DateTimeOffset LastReset(DateTimeOffset now, bool weekly = false)
    {
        var value = new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero).AddHours(7);
        if (value > now) value = value.AddDays(-1);
        while (weekly && value.DayOfWeek != DayOfWeek.Wednesday) value = value.AddDays(-1);
        return value;
    }
    internal static DateTimeOffset NextReset(DateTimeOffset now, bool weekly = false)
    => LastReset(now, weekly).AddDays(weekly ? 7 : 1);
    /// <summary>
    /// Archived characters are reported as absent here, but ServerFor below still resolves them.
    /// </summary>
    internal bool Contains(string key) { lock (gate) return characters.TryGetValue(key, out var value) && !value.Archived; }
    /// <summary>
    /// Throws FormatException for unknown keys; for the key format, see ServerKey.
    /// </summary>
    internal string ServerFor(string key) { lock (gate) return characters.TryGetValue(key, out var value) ? ServerKey(value) : throw new FormatException("Personnage inconnu."); }
    internal object Diagnostic() { lock (gate) return diagnostics.Export(Snapshot()); }
    internal (string Key, string Name, int ServerId)? CharacterForFlow(int flow)
    { lock (gate) return flows.TryGetValue(flow, out var state) && state.Character is { } key && characters.TryGetValue(key, out var value) ? (key, value.Name, value.ServerId) : null; }
    internal int ServerForFlow(int flow)
    { lock(gate) return flows.TryGetValue(flow, out var state) && state.Character is { } key && characters.TryGetValue(key, out var value) ? value.ServerId : 0; }
    internal int CurrentServer
    { get { lock (gate) return current != null && characters.TryGetValue(current, out var value) ? value.ServerId : 0; } }

    internal string? ScreenOwner()
    { lock (gate) return current is { } key && characters.TryGetValue(key, out var value) && !value.Archived && value.Faction == 1 && flows.Values.Any(f => !f.Awaiting && f.Character == key) ? key : null; }

    internal void ObserveScreen(string expected, ScreenReading reading, long at, string? error = null)
    {
        // Drops the reading if the screen owner changed since the caller captured expected, so a
        // reading is never stored on a character that has since been switched away from.
        lock (gate)
        {
            if (ScreenOwner() != expected || !characters.TryGetValue(expected, out var value)) return;
            // The error is stored even when the reading carries no values; each value below
            // overwrites the saved one only when present.
            screenError = error;
            if (reading.ServerCraft is { } server) { value.ServerOdCraft = server; dirty = true; }
            if (reading.CharacterCraft is { } character) { value.CharacterOdCraft = character; dirty = true; }
            if (reading.Abyss is { } abyss) { value.AbyssScreen = abyss; dirty = true; }
            if (reading.JournalActive is { } journal) { value.JournalActive = journal; value.JournalSeenMs = at; dirty = true; }
        }
    }

    internal void ResetSessions()
    { lock (gate) { flows.Clear(); current = null; activeAt = 0; } }

    internal void OnFrame(int flow, long at, ushort opcode, ReadOnlySpan<byte> body)
    {
        // Any other opcode returns here, before the lock is taken.
        if (opcode != 396 && opcode != 908 && opcode != 2913 && opcode != 3169 && opcode != 3981 && opcode != 4237 &&
            opcode != 4438 && opcode != 4493 && opcode != 6998 && opcode != 7309 && opcode != 9443 && opcode != 9782 && opcode != PlayerMessages.IdentityResponse &&
            opcode != 15331 && opcode != 16098 && opcode != 22242 && opcode != 33622 &&
            opcode != 33878 && opcode != 36438 && opcode != 36694 && opcode != 36749) return;
        lock (gate)
        {
            // A new flow starts with Awaiting set, so its readings are buffered until an identity
            // frame arrives.
            if (!flows.TryGetValue(flow, out var state))
            {
                // Keeps at most 64 flows by dropping the one whose last frame is oldest before
                // adding a new one.
                if (flows.Count >= 64) flows.Remove(flows.MinBy(f => f.Value.SeenMs).Key);
                state = new();
                flows[flow] = state;
            }
            // Last-frame time, used only to pick the flow evicted by the 64-flow cap.
            state.SeenMs = at;
            // raw is the opcode as two big-endian bytes followed by the body, e.g. opcode 2913
            // gives raw[0]=0x0B, raw[1]=0x61. Parsers handed raw skip this two-byte header
            // themselves, while those handed body do not.
            byte[] raw = new byte[body.Length + 2];
            raw[0] = (byte)(opcode >> 8); raw[1] = (byte)opcode;
            body.CopyTo(raw.AsSpan(2));
            if (opcode is 33622 or 33878)
            {
                var ok = SeasonMissionProtocol.Parse(opcode, body, at, out var rows);
                diagnostics.Note(opcode, flow, at, raw, ok, ok ? $"{rows.Count} compteurs de missions de saison lus" : "Format des missions de saison non reconnu ; relevés conservés");
                if (!ok) return;
                // A full season list replaces the flow's buffered missions and detaches the flow,
                // so the identity frame that follows decides the owner; SeasonListMs later makes
                // that owner's old missions be cleared.
                if (opcode == 33622) { state.Character = null; state.Awaiting = true; state.PendingMs = at; state.SeasonMissions = rows; state.SeasonListMs = at; return; }
                // An incremental season update merges into the buffer while awaiting, otherwise
                // into the bound character; with no bound character it is dropped.
                if (state.Awaiting)
                { foreach (var row in rows) state.SeasonMissions[row.Key] = row.Value; if (state.PendingMs == 0) { state.PendingMs = at; return; } }
                else if (state.Character is { } seasonOwner && characters.TryGetValue(seasonOwner, out var seasonCharacter))
                { foreach (var row in rows) seasonCharacter.SeasonMissions[row.Key] = row.Value; dirty = true; }
                return;
            }
            if (opcode == 36749)
            {
                var ok = TransmutationProtocol.Parse(body, at, out var value);
                diagnostics.Note(opcode, flow, at, raw, ok, ok ? $"{value.Server.Count} compteurs serveur et {value.Character.Count} compteurs personnage lus" : "Réponse sans liste de transmutation reconnue ; compteurs conservés");
                if (ok)
                {
                    // Applied directly to an identified owner; otherwise only the latest snapshot
                    // is kept on the flow, for replay at identity time.
                    if (!state.Awaiting && state.Character is { } owner && characters.TryGetValue(owner, out var character)) ApplyTransmutation(character, value);
                    else state.Transmutation = value;
                }
                return;
            }
            if (opcode == 9782)
            {
                // Any stashed transmutation is dropped on every character list, even when the
                // other buffers are kept.
                state.Transmutation = null;
                var prior = state.Character;
                // Buffers survive only if the flow is still awaiting, holds buffered counters or
                // season data, and the list arrives 0 to 120000 ms after PendingMs. E.g. PendingMs
                // 1000 and at 100000 gives 99 s, so they are kept; a list timestamped before
                // PendingMs discards them.
                var keepBuffered = state.Awaiting && (state.Pending.Count > 0 || state.SeasonListMs > 0 || state.SeasonMissions.Count > 0) && at >= state.PendingMs && at - state.PendingMs <= 120000;
                // The active character is dropped if it was bound to this flow, because the flow
                // is now re-selecting a character.
                if (current == state.Character) current = null;
                state.Character = null;
                state.Awaiting = true;
                if (!keepBuffered)
                {
                    state.Pending.Clear();
                    state.PendingMs = at;
                    state.QuestFrames.Clear();
                    state.CommandFrames.Clear();
                    state.Transmutation = null;
                }
                // Season, supply and currency buffers follow the same rule: they are discarded
                // together with the counters.
                if (!keepBuffered)
                {
                    state.SeasonMissions.Clear();
                    state.SeasonListMs = 0;
                    state.Supplies.Clear();
                    state.SupplyMs = 0;
                    state.Currency = new();
                    state.CurrencyPending = false;
                }
                // Null when no account marker is found in the frame; ApplyList and later identity
                // frames then leave existing account links as they are.
                state.Account = AccountHash(raw);
                var listed = AccountCharacterList.Parse(raw);
                diagnostics.Note(opcode, flow, at, raw, listed.Count > 0, $"{listed.Count} personnage(s) lu(s)");
                // prior lets ApplyList upgrade a name-keyed record that had no character id to the
                // id-bearing entry for the same character.
                ApplyList(state, listed, at, prior);
            }
            else if (opcode == 4438 || opcode == 6998)
            {
                // Both parsers read raw starting at offset 2, i.e. just past the opcode header.
                var parsed = opcode == 4438 ? CurrencyItemParser.ParseDepotList(raw, 2) : CurrencyItemParser.ParseModificationList(raw, 2);
                if (state.Currency.Apply(parsed, opcode == 4438, at))
                {
                    // A depot list detaches the flow and sets CurrencyPending, so a following
                    // activity list (2913) keeps this currency session instead of resetting it.
                    if (opcode == 4438) { state.Character = null; state.Awaiting = true; state.CurrencyPending = true; }
                    // After a depot list the flow is awaiting, so only modification frames are
                    // applied directly; the session snapshot is copied row by row onto the
                    // character.
                    if (!state.Awaiting && state.Character is { } owner && characters.TryGetValue(owner, out var character))
                    { foreach (var row in state.Currency.Snapshot()) character.Currencies[row.Key] = row.Value; dirty = true; }
                }
            }
            else if (opcode is 16098 or 22242)
            {
                // currentOwner picks the target dictionary: the bound character's supplies, or the
                // flow's buffer until identity.
                var currentOwner = !state.Awaiting && state.Character is { } owner && characters.ContainsKey(owner);
                var rows = currentOwner ? characters[state.Character!].Supplies : state.Supplies;
                bool ok;
                if (opcode == 22242)
                {
                    ok = SupplyProtocol.List(body, at, out var listedRows);
                    if (ok)
                    {
                        // A full list rebuilds the groups: each listed group is merged with the
                        // previous group of the same id through Preserve, and groups missing from
                        // the list are dropped.
                        var old = new Dictionary<int, SupplyGroup>(rows);
                        rows.Clear();
                        foreach (var row in listedRows) rows[row.Id] = SupplyProtocol.Preserve(old.GetValueOrDefault(row.Id), row);
                    }
                }
                else
                {
                    ok = SupplyProtocol.Update(body, out var group, out var row);
                    // An update only replaces an entry already present in a known group; unknown
                    // groups or entries are ignored although ok stays true.
                    if (ok && rows.TryGetValue(group, out var existing) && existing.Entries.Any(e => e.Id == row.Id))
                        rows[group] = existing with { SeenMs = at, Entries = existing.Entries.Select(e => e.Id == row.Id ? row : e).ToArray() };
                }
                diagnostics.Note(opcode, flow, at, raw, ok, ok ? "Ravitaillements lus" : "Format de ravitaillement non reconnu");
                // For buffered supplies, SupplyMs marks the time used for the 120-second replay
                // window.
                if (ok) { if (currentOwner) dirty = true; else state.SupplyMs = at; }
            }
            else if (opcode == 396 || opcode == 908)
            {
                var ok = CommandShopProtocol.Parse(opcode, body, out var shop, at);
                diagnostics.Note(opcode, flow, at, raw, ok, ok ? "Achats de parchemins reçus" : "Autre boutique ou format non reconnu");
                if (ok)
                {
                    // Parsed shops are applied at once when identified; otherwise up to 16 raw
                    // bodies are buffered, copied because the span does not outlive the call, and
                    // re-parsed at identity time.
                    if (!state.Awaiting && state.Character is { } currentCharacter && characters.TryGetValue(currentCharacter, out var character)) ApplyCommand(character, shop!);
                    else if (state.CommandFrames.Count < 16) state.CommandFrames.Add((opcode, at, body.ToArray()));
                }
            }
            else if (opcode is 3981 or 4237 or 4493)
            {
                if (!state.Awaiting && state.Character is { } owner && characters.TryGetValue(owner, out var character))
                {
                    // Count of not-yet-rewarded quests before the update, used to detect a newly
                    // added quest.
                    var before = character.Quests.Values.Count(q => q.State != "rewarded");
                    var ok = QuestProtocol.Apply(character.Quests, opcode, body, at);
                    if (ok)
                    {
                        if (character.JournalActive is { } active)
                        {
                            // The journal count is adjusted only once known: 4493 adds one (capped
                            // at 20) when open quests grew, and 3981 removes one (floored at 0).
                            if (opcode == 4493 && character.Quests.Values.Count(q => q.State != "rewarded") > before) character.JournalActive = Math.Min(20, active + 1);
                            if (opcode == 3981) character.JournalActive = Math.Max(0, active - 1);
                            character.JournalSeenMs = at;
                        }
                    }
                    diagnostics.Note(opcode, flow, at, raw, ok, ok ? "Quête mise à jour" : "Format de quête non reconnu ou acceptation non reçue");
                    if (ok) dirty = true;
                }
                else if (body.Length <= 4096 && state.QuestFrames.Count < 128) state.QuestFrames.Add((opcode, at, body.ToArray()));
            }
            else if (opcode == PlayerMessages.IdentityResponse)
            {
                if (!PlayerMessages.TryParseIdentity(body, true, out var player)) return;
                // Walks the body by hand to reach the server id: a varint, five fixed bytes, then
                // a one-byte length and that many bytes. E.g. a one-byte varint gives offset 1,
                // then 6; a length byte of 4 moves offset to 11, where the u16 server is read.
                int offset = 0;
                if (!Wire.TryVarint(body, ref offset, out _)) return;
                offset += 5;
                if (offset >= body.Length) return;
                int accountLength = body[offset++];
                offset += accountLength;
                // Server ids outside 1000 to 2999 reject the whole frame.
                if (!Wire.TryU16(body, ref offset, out var server) || server is < 1000 or > 2999) return;
                // Prefers the record the latest character list mapped to this server and name;
                // otherwise Get finds or creates one by name and account.
                ActivityCharacter c = state.Listed.TryGetValue((server, player.Name), out var listedKey) && characters.TryGetValue(listedKey, out var listedCharacter)
                    ? listedCharacter : Get(server, player.Name, state.Account);
                c.Account = state.Account ?? c.Account;
                c.Archived = false;
                c.ClassCode = (int)player.ClassCode;
                c.Faction = (int)player.Faction;
                // The level is a little-endian uint32 five bytes past the server id, so nine bytes
                // must remain; only values 1 to 200 are stored.
                if (offset + 9 <= body.Length)
                {
                    var level = BinaryPrimitives.ReadUInt32LittleEndian(body.Slice(offset + 5));
                    if (level is > 0 and <= 200) c.Level = (int)level;
                }
                state.Character = c.Key;
                // Every replay below uses the same window: the buffered timestamp must be no later
                // than this frame and at most 120000 ms older.
                if (state.Transmutation is { } transmutation && at >= transmutation.SeenMs && at - transmutation.SeenMs <= 120000)
                    ApplyTransmutation(c, transmutation);
                state.Transmutation = null;
                foreach (var frame in state.CommandFrames.Where(q => at >= q.At && at - q.At <= 120000))
                    if (CommandShopProtocol.Parse(frame.Opcode, frame.Body, out var shop, frame.At)) ApplyCommand(c, shop!);
                state.CommandFrames.Clear();
                foreach (var frame in state.QuestFrames.Where(q => at >= q.At && at - q.At <= 120000)) QuestProtocol.Apply(c.Quests, frame.Opcode, frame.Body, frame.At);
                state.QuestFrames.Clear();
                if (state.Currency.SeenMs > 0 && at >= state.Currency.SeenMs && at - state.Currency.SeenMs <= 120000)
                    foreach (var row in state.Currency.Snapshot()) if (!c.Currencies.TryGetValue(row.Key, out var old) || old.SeenMs <= row.Value.SeenMs) c.Currencies[row.Key] = row.Value;
                state.CurrencyPending = false;
                if (state.SupplyMs > 0 && at >= state.SupplyMs && at - state.SupplyMs <= 120000)
                { c.Supplies = state.Supplies.ToDictionary(x => x.Key, x => SupplyProtocol.Preserve(c.Supplies.GetValueOrDefault(x.Key), x.Value)); state.Supplies.Clear(); state.SupplyMs = 0; }
                // A recent full season list clears the character's missions first; buffered
                // counters are then added one by one within their own windows.
                if (state.SeasonListMs > 0 && at >= state.SeasonListMs && at - state.SeasonListMs <= 120000)
                { c.SeasonMissions.Clear(); c.SeasonListMs = state.SeasonListMs; }
                foreach (var counter in state.SeasonMissions.Where(m => at >= m.Value.SeenMs && at - m.Value.SeenMs <= 120000))
                    c.SeasonMissions[counter.Key] = counter.Value;
                state.SeasonMissions.Clear(); state.SeasonListMs = 0;
                diagnostics.Note(opcode, flow, at, raw, true, "Personnage identifié");
                if (state.Awaiting)
                {
                    // Pending counters outside the window are discarded, but the flow still
                    // becomes identified.
                    if (at >= state.PendingMs && at - state.PendingMs <= 120000)
                        foreach (var row in state.Pending) c.Counters[row.Key] = row.Value;
                    state.Pending.Clear();
                    state.Awaiting = false;
                }
                // The most recently identified flow becomes the active character. An identity
                // frame older than activeAt leaves current unchanged.
                if (at >= activeAt) { current = c.Key; activeAt = at; }
                dirty = true;
            }
            else if (opcode == 2913)
            {
                var ok = ActivityProtocol.TryParseList(raw, out var rows);
                diagnostics.Note(opcode, flow, at, raw, ok, ActivityProtocol.ExplainList(raw));
                if (!ok) return;
                // Duplicate ids keep the last value; every row gets this frame's time.
                var rowsById = rows!.GroupBy(x => x.Id).ToDictionary(g => g.Key, g => new ActivityObservation(g.Last().Value, at));
                // The currency session is reset unless a depot list came first and set
                // CurrencyPending.
                if (!state.CurrencyPending) state.Currency = new();
                state.Character = null;
                state.Awaiting = true;
                state.PendingMs = at;
                // Buffered entries with ids of 99000000 and up survive the replacement by the new
                // list; all other pending counters are replaced.
                var missions = state.Pending.Where(x => x.Key >= 99000000).ToArray();
                state.Pending = rowsById;
                foreach (var mission in missions) state.Pending[mission.Key] = mission.Value;
            }
            else
            {
                var rows = new List<TicketReading>();
                // Each opcode has its own parser; 9443 and 15331 can yield several rows, the
                // others at most one.
                if (opcode == 3169 && ActivityProtocol.TryParseUpdate(raw, out var update, out _, out _)) rows.Add(update!);
                else if (opcode == 7309 && ActivityProtocol.TryParseMissions(raw, out var mission)) rows.Add(mission!);
                else if (opcode == 36438 && ActivityProtocol.TryParseShopCounters(raw, out var shop)) rows.Add(shop!);
                else if (opcode == 36694 && ActivityProtocol.TryParseShopUpdate(raw, out var shopUpdate)) rows.Add(shopUpdate!);
                else if (opcode == 9443 && ActivityProtocol.TryParsePass(raw, out var passRows)) rows.AddRange(passRows!);
                else if (opcode == 15331 && ActivityProtocol.TryParseMembershipFrame(raw, out var membershipRows)) rows.AddRange(membershipRows!);
                diagnostics.Note(opcode, flow, at, raw, rows.Count > 0, rows.Count > 0 ? $"{rows.Count} compteur(s) lu(s)" : opcode == 36438 ? "Achat Od absent ou format non reconnu" : "Format non reconnu");
                foreach (var row in rows)
                {
                    var observed = new ActivityObservation(row.Value, at);
                    if (state.Awaiting)
                    {
                        // Once 256 entries are buffered, further rows are dropped, including
                        // updates to ids already held; PendingMs is set by the first buffered row
                        // only.
                        if (state.Pending.Count < 256) { state.Pending[row.Id] = observed; if (state.PendingMs == 0) state.PendingMs = at; }
                    }
                    else if (state.Character is { } owner && characters.TryGetValue(owner, out var character))
                    { character.Counters[row.Id] = observed; dirty = true; }
                }
            }
        }
    }

    /// <summary>
    /// Only faction 1 characters get transmutation quotas. A stored quota is replaced unless it was
    /// seen after the snapshot, e.g. by a newer screen reading.
    /// </summary>
    private void ApplyTransmutation(ActivityCharacter owner, TransmutationSnapshot snapshot)
    {
        if (owner.Faction != 1) return;
        var server = TransmutationProtocol.Quota(snapshot.Server, TransmutationProtocol.ServerOdRecipe, 16, snapshot.SeenMs);
        var character = TransmutationProtocol.Quota(snapshot.Character, TransmutationProtocol.CharacterOdRecipe, 4, snapshot.SeenMs);
        if (owner.ServerOdCraft is null || owner.ServerOdCraft.SeenMs <= snapshot.SeenMs) owner.ServerOdCraft = server;
        if (owner.CharacterOdCraft is null || owner.CharacterOdCraft.SeenMs <= snapshot.SeenMs) owner.CharacterOdCraft = character;
        dirty = true;
    }

    private void ApplyCommand(ActivityCharacter owner, CommandShop next)
    {
        // Weekly reset preceding the shop frame's own time, passed to Merge.
        var reset = LastReset(DateTimeOffset.FromUnixTimeMilliseconds(next.SeenMs), true).ToUnixTimeMilliseconds();
        // Newest record of the same shop id among non-archived characters sharing this ServerKey,
        // so shop state carries across characters of one server and account.
        var previous = characters.Values.Where(c => !c.Archived && ServerKey(c) == ServerKey(owner)).Select(c => c.CommandShops.GetValueOrDefault(next.Id)).Where(s => s is not null).OrderByDescending(s => s!.SeenMs).FirstOrDefault();
        owner.CommandShops[next.Id] = CommandShopProtocol.Merge(previous, next, reset);
        dirty = true;
    }

    internal void ObserveList(IEnumerable<AccountCharacter> list, string account, long at)
        { lock (gate) { var state = new FlowState { Account = account }; ApplyList(state, list.ToList(), at); } }

    private void ApplyList(FlowState state, List<AccountCharacter> listed, long at, string? priorCharacter = null)
    {
        state.Listed.Clear();
        var present = new HashSet<string>();
        // Entries with ServerId 0 or less are skipped entirely.
        foreach (var c in listed) if (c.ServerId > 0)
        {
            // Matches by server and character id; creation times must agree unless either one is
            // 0.
            var existing = c.CharacterId > 0 ? characters.Values.FirstOrDefault(old => old.ServerId == c.ServerId && old.CharacterId == c.CharacterId && (old.CreatedMs == 0 || c.CreatedMs == 0 || old.CreatedMs == c.CreatedMs)) : null;
            // Adopts a prior name-keyed record without an id when server, name and account agree,
            // its newest counter lies between the listed creation time and at, and the listed
            // last-online time is at most 120 s before that counter. E.g. a newest counter at
            // 500000 needs LastOnlineMs of at least 380000.
            if (existing is null && c.CharacterId > 0 && priorCharacter is { } prior && characters.TryGetValue(prior, out var priorOld) &&
                priorOld.CharacterId == 0 && priorOld.ServerId == c.ServerId && priorOld.Name == c.Name && (priorOld.Account is null || state.Account == priorOld.Account) &&
                c.CreatedMs > 0 && priorOld.Counters.Values.Select(v => v.SeenMs).DefaultIfEmpty(0).Max() is var cached && cached >= c.CreatedMs && cached <= at && c.LastOnlineMs >= cached - 120000) existing = priorOld;
            // Key preference: the matched record, then "server:id:characterId:createdMs" such as
            // "1003:id:42:5000", then the name key.
            var key = existing?.Key ?? (c.CharacterId > 0 ? $"{c.ServerId}:id:{c.CharacterId}:{c.CreatedMs}" : Key(c.ServerId, c.Name));
            if (!characters.TryGetValue(key, out var old)) { old = new ActivityCharacter { Key = key, Name = c.Name, ServerId = c.ServerId }; characters[key] = old; }
            if (c.CharacterId > 0)
                foreach (var previous in characters.Values.Where(old => old.Key != key && old.ServerId == c.ServerId && old.Name == c.Name)) previous.Archived = true;
            old.Name = c.Name; old.CharacterId = c.CharacterId; old.CreatedMs = c.CreatedMs > 0 ? c.CreatedMs : old.CreatedMs; old.Account = state.Account ?? old.Account; old.Level = c.Level; old.ClassCode = c.ClassCode;
            old.Faction = c.Faction; old.ItemLevel = c.ItemLevel; old.Legion = c.Legion; old.LastOnlineMs = c.LastOnlineMs;
            old.ListedMs = at; old.Archived = false; present.Add(key); state.Listed[(c.ServerId, c.Name)] = key; dirty = true;
        }
        // Characters of this account that are missing from the list are archived only when every
        // listed entry has both server and character id; a partial list archives nothing.
        if (state.Account is not null && listed.Count > 0 && listed.All(c => c.ServerId > 0 && c.CharacterId > 0))
            foreach (var old in characters.Values.Where(c => c.Account == state.Account && !present.Contains(c.Key))) old.Archived = true;
    }

    internal void Remove(string key)
    {
        lock (gate)
        {
            if (!characters.TryGetValue(key, out var value) || value.Archived) throw new FormatException("Personnage inconnu.");
            // Only per-server counters are kept, since archived records still take part in the
            // server groups built in Snapshot.
            value.Archived = true; value.Counters = value.Counters.Where(t => definitions.Any(d => d.Id == t.Key && d.PerServer)).ToDictionary(t => t.Key, t => t.Value);
            if (current == key) current = null;
            foreach (var flow in flows.Values)
            {
                // Flows bound to the removed character return to awaiting and lose their pending
                // counters; its list mappings are dropped so identity cannot resolve to it.
                if (flow.Character == key) { flow.Character = null; flow.Awaiting = true; flow.Pending.Clear(); }
                foreach (var listed in flow.Listed.Where(e => e.Value == key).ToArray()) flow.Listed.Remove(listed.Key);
            }
            // Saved immediately instead of waiting for the timer.
            dirty = true; Flush();
        }
    }

    private ActivityCharacter Get(int server, string name, string? account = null)
    {
        // A null account matches any account; archived records never match.
        var matches = characters.Values.Where(c => !c.Archived && c.ServerId == server && c.Name == name && (account is null || c.Account == account)).ToArray();
        if (matches.Length == 1) return matches[0];
        // A deleted/recreated character can reuse its name. Keep the oldest active name
        // mapping untouched and attach new frames to the current session character.
        var key = Key(server, name);
        // When zero or several records match but the name key is taken, the new record gets a
        // unique ":new:" suffix.
        if (characters.ContainsKey(key)) key += ":new:" + Guid.NewGuid().ToString("N");
        if (!characters.TryGetValue(key, out var value)) { value = new ActivityCharacter { Key = key, Name = name, ServerId = server }; characters[key] = value; }
        return value;
    }

    private static string? AccountHash(ReadOnlySpan<byte> frame)
    {
        // Scans at most the first 64 bytes, and no closer than 20 bytes to the end, for a 12-byte
        // run starting with '$', preceded by the byte 12, and followed by the fixed byte pattern
        // checked below.
        for (int i = 13; i < Math.Min(frame.Length - 20, 64); i++)
        {
            if (frame[i - 13] == 12 && frame[i - 12] == '$' && frame[i + 1] == 0 && frame[i + 2] == 0 && frame[i + 3] == 0 && frame[i + 4] is 1 or 2 && frame[i + 5] == 2 && frame[i + 6] == 1)
            {
                var value = frame.Slice(i - 12, 12);
                bool visible = true;
                foreach (byte b in value) if (b is < 33 or > 126) visible = false;
                // Only fully printable runs qualify; the result is the uppercase hex SHA-256 of
                // the 12 bytes, so only the hash is stored.
                if (visible) return Convert.ToHexString(SHA256.HashData(value));
            }
        }
        return null;
    }

    /// <summary>
    /// E.g. "1003:" plus the account hash; characters without an account get "1003:unlinked:" plus
    /// their own key, so each one forms its own server group.
    /// </summary>
    internal static string ServerKey(ActivityCharacter c) => c.ServerId + ":" + (c.Account ?? "unlinked:" + c.Key);

    private object Counter(ActivityDefinition d, ActivityObservation? seen, ActivityCharacter source, DateTimeOffset now)
    {
        var dayStart = LastReset(now).ToUnixTimeMilliseconds();
        var weekStart = LastReset(now, true).ToUnixTimeMilliseconds();
        // Daily and weekly counters expire when last seen before the current reset; the
        // ShopOdyleId counter expires once its time value has passed.
        var expired = seen is not null && (d.Group == "daily" && seen.SeenMs < dayStart || d.Group == "weekly" && seen.SeenMs < weekStart || d.Id == ActivityProtocol.ShopOdyleId && seen.Value.TimeMs > 0 && seen.Value.TimeMs <= now.ToUnixTimeMilliseconds());
        // Null when no membership counter is known, true when its time lies in the future.
        var premium = source.Counters.GetValueOrDefault(ActivityProtocol.PremiumId) is { } membership ? membership.Value.TimeMs > now.ToUnixTimeMilliseconds() : default(bool?);
        // E.g. Maximum 3 and PremiumMaximum 5 give 5 for premium, 3 for non-premium, and null when
        // premium is unknown, because the cap cannot be chosen; Maximum of 0 or less always gives
        // null.
        var max = d.Maximum <= 0 ? default(int?) : premium == true ? Math.Max(d.Maximum, d.PremiumMaximum) : (premium == false || d.PremiumMaximum <= d.Maximum ? d.Maximum : default(int?));
        var bonus = d.Mode == "experience" ? seen?.Value.Bonus : seen?.Value.Count;
        // The ShopOdyleId counter is valid only with a bonus between 0 and a known maximum.
        var valid = seen is not null && (d.Id != ActivityProtocol.ShopOdyleId || (bonus is >= 0 && max is not null && bonus <= max));
        // Completed and experience modes report what is left, e.g. max 5 and bonus 2 give 3,
        // floored at 0 and falling back to d.Maximum when max is null; other modes report Count as
        // is.
        var remaining = valid ? d.Mode is "completed" or "experience" ? Math.Max(0, (max ?? d.Maximum) - (bonus ?? 0)) : seen!.Value.Count : default(int?);
        return new { d.Id, d.Title, d.Group, d.PerServer, d.IsTime, d.Mode, Maximum = max, BaseMaximum = d.Maximum, d.PremiumMaximum, DailyRefill = d.DailyRefill, WeeklyRefill = d.WeeklyRefill, Current = valid, Expired = expired, SeenMs = seen?.SeenMs, Bonus = valid ? bonus : default, Used = d.Mode != "experience" ? seen?.Value.Bonus : null, Completed = d.Mode == "experience" ? seen?.Value.Count : null, UnlockLevel = ActivityProtocol.UnlockLevel(d.Id), DisplayMaximum = d.Id == 80000001 ? 1000 : 0, ItemLevel = source.ItemLevel, ItemLevelMissing = !d.PerServer && (source.Level > 0 && source.Level < ActivityProtocol.UnlockLevel(d.Id) || d.Id == 80000001 && source.ItemLevel is > 0 and < 1000), TimeStartMs = seen?.Value.TimeMs, TimeEndMs = d.IsTime && seen is not null ? seen.Value.AuxiliaryMs.GetValueOrDefault() : default(long?), TimeSource = "network", TimeSeenMs = seen?.Value.AuxiliaryMs, Value = remaining, SourceCharacter = seen is not null ? source.Name : null, SourceCharacterKey = seen is not null ? source.Key : null };
    }

    internal object Snapshot(DateTimeOffset? time = null)
    {
        lock (gate)
        {
            var now = time ?? DateTimeOffset.UtcNow;
            // Lists non-archived characters other than faction 2, the active one first, then by
            // server and name; character Od craft is hidden once older than the weekly reset, and
            // currencies in container 2 move to the server group.
            return new { Host = "global-eu", ActiveCharacter = current, Diagnostics = diagnostics.Summary(), ScreenError = screenError, PendingCharacters = flows.Values.Count(f => f.Awaiting && f.Pending.Count > 0), Now = now.ToUnixTimeMilliseconds(), DailyResetMs = NextReset(now).ToUnixTimeMilliseconds(), WeeklyResetMs = NextReset(now, true).ToUnixTimeMilliseconds(), SaveError, Characters = characters.Values.Where(c => !c.Archived && c.Faction != 2).OrderByDescending(c => c.Key == current).ThenBy(c => c.ServerId).ThenBy(c => c.Name).Select(c => new { c.Key, c.Name, c.ServerId, c.Level, SeasonMissions = c.SeasonMissions, c.SeasonListMs, c.ClassCode, c.CharacterId, c.CreatedMs, c.ItemLevel, c.Legion, c.LastOnlineMs, c.ListedMs, CharacterOdCraft = c.CharacterOdCraft is { } q && q.SeenMs >= LastReset(now, true).ToUnixTimeMilliseconds() ? q : null, JournalActive = c.JournalActive, JournalSeenMs = c.JournalSeenMs, Quests = c.Quests.Values.OrderByDescending(q => q.SeenMs).ToArray(), Currencies = c.Currencies.Values.Where(v => v.Container != 2).ToArray(), Supplies = c.Supplies.Values.OrderBy(g => g.Tab).Select(g => new { g.Id, g.Tab, g.StartMs, g.EndMs, g.SeenMs, Expired = g.EndMs > 0 && g.EndMs <= now.ToUnixTimeMilliseconds(), g.Entries }).ToArray(), ServerKey = ServerKey(c), BackupMs = c.Counters.Where(IsCharacterCounter).Select(x => x.Value.SeenMs).DefaultIfEmpty(0).Max(), Counters = definitions.Where(IsCharacterDefinition).Select(d => Counter(d, c.Counters.GetValueOrDefault(d.Id), c, now)).ToArray() }).ToArray(), GlobalCounters = characters.Values.Where(c => c.Faction != 2).GroupBy(ServerKey).Where(g => g.Any(c => !c.Archived)).OrderBy(g => g.First().ServerId).ThenBy(g => g.Key, StringComparer.Ordinal).Select(g => new
            {
                Key = g.Key,
                ServerId = g.First().ServerId,
                Commands = g.SelectMany(c => c.CommandShops.Values).GroupBy(s => s.Id).Select(s => s.OrderByDescending(v => v.SeenMs).First()).Select(s => new { s.Id, s.Bought, s.SeenMs, s.Complete, Reset = s.SeenMs < LastReset(now, true).ToUnixTimeMilliseconds() }).ToArray(), HasAccount = g.First().Account is not null,
                ServerOdCraft = g.Select(c => c.ServerOdCraft).Where(q => q is not null && q.SeenMs >= LastReset(now, true).ToUnixTimeMilliseconds()).OrderByDescending(q => q!.SeenMs).FirstOrDefault(),
                Currencies = g.SelectMany(c => c.Currencies.Values).Where(v => v.Container == 2).GroupBy(v => v.Item).Select(rows => rows.OrderByDescending(v => v.SeenMs).First()).ToArray(),
                CharacterKeys = g.Where(c => !c.Archived).Select(c => c.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray(),
                Counters = definitions.Where(IsServerDefinition).Select(d => { var owner = g.Where(c => c.Counters.ContainsKey(d.Id)).OrderByDescending(c => c.Counters[d.Id].SeenMs).ThenBy(c => c.Key, StringComparer.Ordinal).FirstOrDefault(); var source = owner ?? g.First(); return Counter(d, owner?.Counters.GetValueOrDefault(d.Id), source, now); }).ToArray()
            }).ToArray() };
        }
    }

    internal void Flush()
    {
        lock (gate)
        {
            // Nothing to write unless something changed since the last successful save.
            if (!dirty) return;
            try
            {
                // Writing to a temporary file and then moving it over the target keeps the
                // previous file intact if the write fails partway.
                var temporary = path + ".tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(characters, Json));
                File.Move(temporary, path, true);
                dirty = false;
                SaveError = null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { SaveError = "Enregistrement indisponible ; les données restent en mémoire."; }
        }
    }

    /// <summary>
    /// Timer callbacks already running are serialized by the lock; the final flush writes any
    /// remaining changes.
    /// </summary>
    public void Dispose() { timer.Dispose(); Flush(); }

    /// <summary>
    /// Buffer and binding for one connection flow: readings collect here while Awaiting is set and
    /// move to the character when the identity frame arrives.
    /// </summary>
    private sealed class FlowState
    {
        /// <summary>
        /// (server, name) to character key, taken from the latest character list on this flow.
        /// </summary>
        public Dictionary<(int Server, string Name), string> Listed = [];
        public string? Character, Account;
        public long PendingMs;
        public long SeasonListMs;
        public TransmutationSnapshot? Transmutation;
        public long SupplyMs;
        public long SeenMs;
        public bool CurrencyPending;
        public bool Awaiting = true;
        public Dictionary<int, ActivityObservation> Pending = [];
        public Dictionary<int, SeasonCounter> SeasonMissions = [];
        public List<(ushort Opcode, long At, byte[] Body)> CommandFrames = [];
        public Dictionary<int, SupplyGroup> Supplies = [];
        public List<(ushort Opcode, long At, byte[] Body)> QuestFrames = [];
        public CurrencySession Currency = new();
    }
    /// <summary>
    /// Web defaults: camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Counters without a per-server definition count as character counters, including ids with no
    /// definition at all.
    /// </summary>
    private bool IsCharacterCounter(KeyValuePair<int, ActivityObservation> t) => !definitions.Any(d => d.Id == t.Key && d.PerServer);
    /// <summary>
    /// Character counters must be listed in the global id set, be non-per-server, and have an id
    /// either below 99000000 or among the specific 9900000x ids listed.
    /// </summary>
    private bool IsCharacterDefinition(ActivityDefinition d) => globalIds.Contains(d.Id) && !d.PerServer && (d.Id < 99000000 || d.Id is >= 99000001 and <= 99000004 or 99000010 or 99000011);
    private bool IsServerDefinition(ActivityDefinition d) => globalIds.Contains(d.Id) && d.PerServer;
}
