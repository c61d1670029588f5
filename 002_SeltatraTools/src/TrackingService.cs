/*
 * Runs one packet-capture pipeline. Packets from a live sniffer, or from AcceptPacket, go into a
 * dump session whose Tap callback stamps each decoded frame with an arrival time and passes it, in
 * a fixed order, to the radar engine and the feature stores, then bumps a revision counter that
 * callers can poll. Start, Stop, the settings setters, State and Dispose all serialize on one
 * lock, and Start and Stop reset the frame clock and all eight stores. Settings persist as JSON,
 * and the faction is pinned to Elyos. A static parser reads server and character transmutation
 * quotas from a binary blob.
 */
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using CubeRadar.Core.Capture;
using CubeRadar.Core.Dump;
using CubeRadar.Core.Protocol;
using CubeRadar.Core.Radar;

namespace Seltatra.Tools;

/// <summary>Capture-owned synchronization: UI requests never touch SharpPcap or radar state directly.</summary>
public sealed class TrackingService : IDisposable
{
    /// <summary>
    /// Guards sniffer, Settings, stoppedStatus and disposed. The Tap callback runs without it,
    /// which is why revision is changed through Interlocked and importedFactionBlocked is volatile.
    /// </summary>
    private readonly object gate = new();
    private readonly string settingsPath;
    private readonly SqliteRadarStore store;
    private readonly DumpSession session;
    private readonly RadarEngine engine;
    private readonly CaptureFrameClock frameClock = new();
    private readonly FactionAccess factionAccess = new();
    private LiveSniffer? sniffer;
    private string stoppedStatus = "stopped";
    private bool disposed;
    /// <summary>
    /// Change counter for pollers. It is incremented even for frames dropped while blocked, so the
    /// blocked state itself shows up as a change.
    /// </summary>
    private long revision;
    private volatile bool importedFactionBlocked;
    internal ActivityStore Activities { get; }
    internal CombatStore Combat { get; }
    internal PetStore Pets { get; }
    internal InventoryStock Inventory { get; }
    internal FarmStore Farm { get; }
    internal ArcanaCapture Arcanas { get; }
    internal PantheonStore Pantheon { get; }
    internal FieldBossStore Bosses { get; }
    internal void SetImportedFactionBlocked(bool blocked)
    {
        // Bumps the revision only on a real change, so setting the same value twice causes no
        // extra refresh.
        if (importedFactionBlocked != blocked) { importedFactionBlocked = blocked; Interlocked.Increment(ref revision); }
    }
    /// <summary>
    /// Frames are blocked if either the live observation or the imported flag says so.
    /// </summary>
    internal bool FactionBlocked => factionAccess.Blocked || importedFactionBlocked;
    public long Revision => Interlocked.Read(ref revision);
    public Preferences Settings { get; private set; }
    public bool NpcapInstalled => OperatingSystem.IsWindows() && LiveSniffer.IsNpcapInstalled();

    public TrackingService(string root, string dataDirectory) : this(root, dataDirectory, null) { }

    internal TrackingService(string root, string dataDirectory, BossReferenceClock? bossClock)
    {
        Directory.CreateDirectory(dataDirectory);
        Activities = new(root, dataDirectory);
        Inventory = new(root);
        Farm = new(dataDirectory);
        Arcanas = new(root);
        Pantheon = new(dataDirectory);
        Combat = new(root, dataDirectory);
        Pets = new(root, dataDirectory);
        Bosses = new(root, dataDirectory, bossClock);
        // Routes field-boss health seen by Combat to Bosses, tagged with the server resolved for
        // that flow, so both stores must exist before this line.
        Combat.FieldBossHealth = (flow, npc, alive, at) => Bosses.ObserveCombat(Activities.ServerForFlow(flow), npc, alive, at);
        settingsPath = Path.Combine(dataDirectory, "settings.json");
        // A missing file raises an IOException, and invalid JSON a JsonException; both fall back
        // to defaults, as does a file holding JSON null. Other exception types are not caught.
        try { Settings = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(settingsPath)) ?? new("Elyos", "-y", null, 0); }
        catch (Exception ex) when (ex is IOException or JsonException) { Settings = new("Elyos", "-y", null, 0); }
        // One-time migration: settings below version 1 have "Auto" turned into Elyos and are
        // stamped version 1, and saving makes this step run only once.
        if (Settings.FactionDefaultsVersion < 1)
        {
            Settings = Settings with { Faction = Settings.Faction == "Auto" ? "Elyos" : Settings.Faction, FactionDefaultsVersion = 1 };
            SaveSettings();
        }
        // Any other faction is forced back to Elyos and saved.
        if (Settings.Faction != "Elyos") { Settings = Settings with { Faction = "Elyos" }; SaveSettings(); }
        RadarConfig cfg = RadarConfig.Load(Path.Combine(root, "config", "radar.json"), Path.Combine(root, "config", "cubes.json"), root);
        // The second argument is "tools_" plus the current Unix milliseconds, so each construction
        // passes a different value.
        store = new(Path.Combine(dataDirectory, "tracking.db"), "tools_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        engine = new(cfg, store, SpotIndex.TryLoad(cfg.SpotsCsv));
        // If the engine rejects a stored faction or north value with FormatException, every
        // setting is replaced by defaults and those are reapplied.
        try
        {
            engine.SetOwnFaction(Settings.Faction);
            engine.SetNorth(Settings.North);
        }
        catch (FormatException) { Settings = new("Elyos", "-y", null, 0); engine.SetOwnFaction("Elyos"); engine.SetNorth("-y"); }
        session = new(OpcodeBook.Load(Path.Combine(root, "config", "opcodes.json")), new DumpOptions());
        session.Tap = (flow, in meta, body) =>
        {
            // Converts the flow's capture timestamp into the arrival time used by every consumer
            // below; the clock is reset on Start and Stop.
            long arrived = frameClock.Translate(flow.Id, flow.TimeMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // Sees every frame, blocked or not, so a later frame can lift the block.
            factionAccess.Observe(meta.Opcode, body, arrived);
            // An Elyos identity response clears the imported block before the check below, so this
            // same frame is already processed.
            if (meta.Opcode == PlayerMessages.IdentityResponse && PlayerMessages.TryParseIdentity(body, true, out PlayerIdentity id) && id.Faction == PlayerFaction.Elyos)
                importedFactionBlocked = false;
            // While blocked, neither the engine nor any store sees the frame.
            if (FactionBlocked) { Interlocked.Increment(ref revision); return; }
            engine.OnFrame(arrived, meta.Opcode, body);
            // Local-player detection: the body's leading varint must equal the engine's self id,
            // and the opcode must be a configured self-id opcode or the identity response. The
            // engine runs first, so this frame may itself set SelfId.
            int off = 0;
            if (engine.SelfId is { } sid && Wire.TryVarint(body, ref off, out uint objectId) && objectId == sid
                && (cfg.SelfIdOpcodes.Contains(meta.Opcode) || meta.Opcode == PlayerMessages.IdentityResponse))
                Combat.ObserveLocal(flow.Id, arrived, sid);
            // Activities runs before the character lookup, so the stores below see a character
            // resolved from this very frame.
            Activities.OnFrame(flow.Id, arrived, meta.Opcode, body);
            (string Key, string Name, int Server)? character = Activities.CharacterForFlow(flow.Id);
            Farm.OnFrame(flow.Id, arrived, meta.Opcode, body, character);
            Pets.OnFrame(flow.Id, arrived, meta.Opcode, body, character, key => Activities.Contains(key) ? Activities.ServerFor(key) : null);
            Inventory.OnFrame(flow.Id, arrived, meta.Opcode, body, character?.Key, character?.Name, character?.Server ?? 0);
            Arcanas.OnFrame(flow.Id, arrived, meta.Opcode, body, character);
            Pantheon.OnFrame(flow.Id, arrived, meta.Opcode, body, character);
            Bosses.OnFrame(flow.Id, arrived, meta.Opcode, body, Activities.ServerForFlow(flow.Id));
            Combat.OnFrame(flow.Id, arrived, meta.Opcode, body);
            Interlocked.Increment(ref revision);
        };
    }

    internal object ChecklistDiagnostic()
    {
        var json = JsonSerializer.SerializeToNode(Activities.Diagnostic(), new JsonSerializerOptions(JsonSerializerDefaults.Web))!.AsObject();
        // Census entries are sorted by opcode, capped at 4096, and the opcode is written as four
        // lowercase hex digits, for example 0x1a becomes "001a".
        json["protocolCensus"] = session.Read(session => JsonSerializer.SerializeToNode(session.Census.Ops.OrderBy(x => x.Key).Take(4096).Select(x => new { opcode = x.Key.ToString("x4"), count = x.Value.Count, minLen = x.Value.MinLen, maxLen = x.Value.MaxLen, firstMs = x.Value.FirstMs, lastMs = x.Value.LastMs }).ToArray())!);
        return json;
    }

    public void Start(string? device = null)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // State is cleared before the Npcap check, so a failed start still leaves no stale
            // data from the earlier capture.
            sniffer?.Dispose(); sniffer = null; frameClock.Reset(); Activities.ResetSessions(); Pets.ResetSessions(); Bosses.ResetSessions(); Combat.ResetSession(); Inventory.Reset(); Farm.ResetCapture(); Arcanas.Reset(); Pantheon.Reset();
            // This status stays until Stop, because State reports it whenever there is no sniffer.
            if (!NpcapInstalled) { stoppedStatus = "npcap_missing"; return; }
            // A blank device name is stored as null, and the choice is saved before the sniffer is
            // built.
            Settings = Settings with { Device = string.IsNullOrWhiteSpace(device) ? null : device };
            SaveSettings();
            sniffer = new(new() { DeviceName = Settings.Device });
            // Live packets enter through the same AcceptPacket method that is exposed internally.
            sniffer.PacketArrived += (packet, adapter) => AcceptPacket(packet, adapter.Name, LiveSniffer.Describe(adapter));
            sniffer.Start();
        }
    }

    internal void AcceptPacket(SharpPcap.RawCapture packet, string? adapter, string? description = null) => session.OnPacket(packet, adapter, description);

    public void Stop()
    {
        lock (gate)
        {
            sniffer?.Dispose(); sniffer = null; frameClock.Reset(); Activities.ResetSessions(); Pets.ResetSessions(); Bosses.ResetSessions(); Combat.ResetSession(); Inventory.Reset(); Farm.ResetCapture(); Arcanas.Reset(); Pantheon.Reset(); stoppedStatus = "stopped";
        }
    }

    public void SetFaction(string faction)
    {
        // Rejected before taking the lock. The engine is updated first, so if it throws, Settings
        // stays unchanged.
        if (faction != "Elyos") throw new FormatException("Seltatra Tools est réservé aux Élyséens.");
        lock (gate) { engine.SetOwnFaction(faction); Settings = Settings with { Faction = faction }; SaveSettings(); }
    }

    /// <summary>
    /// Same order as SetFaction: Settings is saved only after the engine accepts the value.
    /// </summary>
    public void SetNorth(string north) { lock (gate) { engine.SetNorth(north); Settings = Settings with { North = north }; SaveSettings(); } }

    private void SaveSettings()
    {
        // Writes a temporary file and then moves it over the target, so settings.json is replaced
        // only once the whole text is written.
        string tmp = settingsPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(Settings));
        File.Move(tmp, settingsPath, true);
    }

    public object State()
    {
        // capture.active is always true; without a sniffer, status falls back to stoppedStatus and
        // the device and dropped fields are null.
        lock (gate) return new
        {
            version = SoftwareUpdate.Version,
            petRevision = Pets.Revision,
            factionBlocked = FactionBlocked,
            snapshot = engine.Snapshot(),
            capture = new { active = true, source = "live", status = sniffer?.Status ?? stoppedStatus, device = sniffer?.DeviceDescription, installed = NpcapInstalled, packets = session.Read(s => s.Packets), gameFlows = session.Read(s => s.Tracker.GameFlows.Count), lastPacketMs = session.Read(s => s.LastPacketMs), dropped = sniffer?.Health()?.Dropped },
            serverTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// Returns an empty array when Npcap is not installed.
    /// </summary>
    public object Devices() => NpcapInstalled ? LiveSniffer.ListDevices().Select(d => new { name = d.Item1, description = d.Item2 }).ToArray() : Array.Empty<object>();
    public object History() => store.History();
    public string Export(bool json) => store.Export(json);
    public void Dispose()
    {
        lock (gate)
        {
            // A repeated call returns at once.
            if (disposed) return;
            sniffer?.Dispose(); sniffer = null; session.Dispose(); Farm.ResetCapture(); store.Dispose(); Activities.Dispose(); Pets.Dispose(); Combat.Dispose(); disposed = true;
        }
    }
}

/// <summary>
/// Both maps link a recipe id to its weekly used count; SeenMs is the caller's timestamp.
/// </summary>
internal sealed record TransmutationSnapshot(Dictionary<int, int> Server, Dictionary<int, int> Character, long SeenMs);

/// <summary>Live quotas stored by the client. Invalid or modified blobs return no snapshot.</summary>
internal static class TransmutationProtocol
{
    internal const int ServerOdRecipe = 31070001;
    internal const int CharacterOdRecipe = 31070002;

    [SuppressMessage("Major Bug", "S3358:Ternary operators should not be nested", Justification = "Bounded defensive parser")]
    internal static bool Parse(ReadOnlySpan<byte> body, long at, out TransmutationSnapshot snapshot)
    {
        snapshot = new([], [], at);
        // Bodies must be 6 to 4096 bytes and start with a little-endian zero uint32. Six bytes is
        // the smallest size: four header bytes plus one count byte per empty group.
        if (body.Length is < 6 or > 4096 || System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(body) != 0) return false;
        int p = 4;
        // The two groups must use up the body exactly. For example, a zero header, count 1, one
        // 8-byte entry and count 0 make 14 bytes, which is accepted; any trailing byte makes the
        // whole body fail.
        if (!ReadGroup(body, ref p, out Dictionary<int, int> server) || !ReadGroup(body, ref p, out Dictionary<int, int> character) || p != body.Length) return false;
        snapshot = new(server, character, at);
        return true;
    }

    private static bool ReadGroup(ReadOnlySpan<byte> body, ref int p, out Dictionary<int, int> values)
    {
        values = [];
        if (p >= body.Length) return false;
        // The count is one byte, so a group holds at most 255 eight-byte entries: a recipe int32,
        // then a weekly uint32.
        int count = body[p++];
        // All entries are bounds-checked up front, so the loop never reads past the span.
        if (body.Length - p < count * 8) return false;
        for (int i = 0; i < count; i++, p += 8)
        {
            int recipe = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(body[p..]);
            uint weekly = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(body[(p + 4)..]);
            // A non-positive recipe, a weekly count above 1,000,000 or a duplicate recipe rejects
            // the whole blob.
            if (recipe <= 0 || weekly > 1_000_000 || !values.TryAdd(recipe, (int)weekly)) return false;
        }
        return true;
    }

#pragma warning disable S3358 // Existence plus bounded quota are checked in separate expressions.
    /// <summary>
    /// Gives the remaining quota as maximum minus used, for example maximum 7 with 3 used gives 4.
    /// It returns null if the recipe is absent or the used count is outside 0 to maximum.
    /// </summary>
    internal static ScreenQuota? Quota(Dictionary<int, int> values, int recipe, int maximum, long at) =>
        values.TryGetValue(recipe, out int used) && used is >= 0 && used <= maximum
            ? new(maximum - used, maximum, at, "network")
            : null;
#pragma warning restore S3358
}
