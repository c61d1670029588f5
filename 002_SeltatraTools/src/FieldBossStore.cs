/*
 * Keeps per-server field boss readings taken from captured frames and combat events, and saves
 * them as JSON in the data folder. The constructor loads map definitions from config, applies
 * learned map ids and reloads saved readings. OnFrame parses opcode 401 bodies into slot readings
 * held per flow, and commits them only when a later call on the same flow brings a server number
 * between 1000 and 2999 within 120 seconds; opcode 9782 drops a flow's pending entry.
 * ObserveCombat writes readings directly, and Snapshot merges stored and shared readings for one
 * server under the same lock.
 */
using System.Buffers.Binary;

namespace Seltatra.Tools;

internal sealed record FieldBossMap(string Key, int Id, string Name, FieldBoss[] Bosses);
internal sealed record BossReading(int Server, int Map, int Slot, bool Alive, long RespawnMs, long SeenMs, double? X = null, double? Y = null, string Source = "local");

internal sealed class FieldBossStore
{
    private readonly BossReferenceClock clock;
    private readonly object gate = new();
    private readonly string path, mapPath;
    private readonly FieldBossMap[] maps;
    /// <summary>
    /// Keyed "server:map:slot", so a newer reading for the same slot replaces the older one.
    /// </summary>
    private Dictionary<string, BossReading> readings = [];
    /// <summary>
    /// Seen is the capture time, used for the 120 second window and eviction; ReferenceSeen comes
    /// from the clock and becomes the committed reading's SeenMs.
    /// </summary>
    private readonly Dictionary<int, (int Map, List<BossReading> Slots, long Seen, long ReferenceSeen)> pending = [];
    /// <summary>
    /// Holds the last four opcode 401 bodies, parsed or not, for Diagnostic.
    /// </summary>
    private readonly Queue<object> samples = new();
    private readonly System.Text.Json.JsonSerializerOptions json = new(System.Text.Json.JsonSerializerDefaults.Web);
    private string? error;
    internal FieldBossStore(string root, string data, BossReferenceClock? clock = null)
    {
        // With no clock, capture times are used in place of reference times.
        this.clock = clock;
        path = Path.Combine(data, "field-bosses.json");
        mapPath = Path.Combine(data, "field-boss-maps.json");
        using var configDocument = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "config", "field-bosses.json")));
        maps = System.Text.Json.JsonSerializer.Deserialize<FieldBossMap[]>(configDocument.RootElement.GetProperty("maps"), json) ?? [];
        try {
            // Learned ids apply only to maps without a configured id. Each must be in the range
            // Parse accepts (map 20 included) and unused by another map. A missing or unreadable
            // file is ignored.
            var learned = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string,int>>(File.ReadAllText(mapPath), json); for (var i = 0; i < maps.Length; i++) if(maps[i].Id==0||maps[i].Key=="Abyss_Reshanta_A") { var id=learned?.GetValueOrDefault(maps[i].Key)??null; if(id is (>=1000 and <=99999) or 20 && !maps.Any(m=>m.Id==id.Value&&m.Key!=maps[i].Key)) maps[i]=maps[i] with{Id=id.Value}; } } catch(Exception ex) when(ex is IOException or System.Text.Json.JsonException){}
        // If the saved readings cannot be read or parsed, the store starts empty.
        try { readings = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, BossReading>>(File.ReadAllText(path), json) ?? []; } catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException) { }
    }
    /// <summary>
    /// Expects two zero bytes, a little-endian int32 map, an entry count of 1 to 64, then entries
    /// of a flag byte, a varint of map*100+slot, three finite floats when alive (X and Y first),
    /// and an int64 timestamp that is 0 or within a fixed millisecond range.
    /// </summary>
    internal static bool Parse(ReadOnlySpan<byte> body, out int map, out List<BossReading> values)
    {
        values = []; map = 0;
        if (body.Length < 7 || body[0] != 0 || body[1] != 0) return false;
        map = BinaryPrimitives.ReadInt32LittleEndian(body[2..]); var count = body[6]; var p = 7;
        if ((map < 1000 && map!=20) || map > 99999 || count is < 1 or > 64) return false;
        for (var index = 0; index < count; index++) {
            if (!Header(body, p, map, out var alive, out var slot, out p)) return false; double? x=null,y=null; if (alive) { if (p + 12 > body.Length) return false; for(var i=0;i<3;i++) if(!float.IsFinite(BinaryPrimitives.ReadSingleLittleEndian(body[(p+i*4)..]))) return false; x=BinaryPrimitives.ReadSingleLittleEndian(body[p..]); y=BinaryPrimitives.ReadSingleLittleEndian(body[(p+4)..]); p+=12; }
            var parsed=false;
            // The timestamp is tried at p and then one byte later; a position is accepted only if
            // the next entry's header parses right after it, or, for the last entry, at most 8
            // trailing bytes remain and all are zero.
            for (var delta=0; delta<=1; delta++) { var t=p+delta; if (t+8>body.Length) break; var ms=BinaryPrimitives.ReadInt64LittleEndian(body[t..]); if(ms!=0&&(ms<1600000000000||ms>2600000000000)) continue; var next=t+8; var ok=index==count-1 ? body.Length-next<=8 && body[next..].IndexOfAnyExcept((byte)0)<0 : Header(body,next,map,out _,out _,out _); if(ok) { values.Add(new(0,map,slot,alive,ms,0,x,y)); p=next; parsed=true; break; } }
            if (!parsed) return false;
        }
        // Fails when two entries share a slot.
        return values.Select(v=>v.Slot).Distinct().Count()==count;
    }
    private static bool Header(ReadOnlySpan<byte> b, int p, int map, out bool alive, out int slot, out int next)
    {
        // The flag byte must be 0 or 1.
        alive=false; slot=0; next=p; if (p >= b.Length || b[p] > 1) return false; alive = b[p++] == 1;
        if (!CombatProtocol.Var(b, ref p, out var raw)) return false;
        // The varint must encode a slot of 1 to 99 under this map: for map 1234, raw 123405 gives
        // slot 5 and raw 123400 is rejected.
        var value = raw - map * 100L; if (value < 1 || value > 99) return false; slot = (int)value; next = p; return true;
    }
    internal void OnFrame(int flow, long at, int opcode, ReadOnlySpan<byte> body, int server)
    {
        lock (gate)
        {
            // Sampling happens before the 9782 check, and the stored hex is cut at 8192 bytes.
            if (opcode == 401) { if(samples.Count>=4)samples.Dequeue(); var ok=Parse(body,out var sampleMap,out var sampleSlots); samples.Enqueue(new{Ms=at,Flow=flow,Server=server,Map=sampleMap,Slots=sampleSlots.Count,Parsed=ok,Length=body.Length,Hex=Convert.ToHexString(body[..Math.Min(body.Length,8192)])}); }
            if (opcode == 9782) { pending.Remove(flow); return; }
            if (opcode == 401 && Parse(body, out var map, out var slots))
            {
                var known = maps.FirstOrDefault(m => m.Id == map);
                if (known is null) {
                    // An unknown id is matched against maps without a configured id (or
                    // Abyss_Reshanta_A) that have the same boss count, needing at least one alive
                    // slot with coordinates, each within 500 units of its configured boss on both
                    // axes.
                    var alive = slots.Where(v => v.Alive && v.X is not null && v.Y is not null).ToArray(); var candidates = maps.Where(m => (m.Id==0||m.Key=="Abyss_Reshanta_A") && m.Bosses.Length == slots.Count && alive.Length > 0 && alive.All(v => v.Slot >= 1 && v.Slot <= m.Bosses.Length && Math.Abs(m.Bosses[v.Slot-1].X-v.X!.Value)<500 && Math.Abs(m.Bosses[v.Slot-1].Y-v.Y!.Value)<500)).ToArray();
                    // Only a single match adopts the id; learned ids go to a temp file that is
                    // then moved over the old one, and a failure is kept in error.
                    if (candidates.Length == 1) { known = candidates[0] with { Id = map }; maps[Array.IndexOf(maps, candidates[0])] = known; try { var tmp=mapPath+".tmp"; File.WriteAllText(tmp,System.Text.Json.JsonSerializer.Serialize(maps.Where(m=>m.Id>0).ToDictionary(m=>m.Key,m=>m.Id),json)); File.Move(tmp,mapPath,true); } catch(Exception ex) when(ex is IOException or UnauthorizedAccessException) { error="Identification de carte non sauvegardée : "+ex.Message; } }
                }
                // Frames whose slots do not fit the map's boss list are dropped.
                if (known is null || slots.Count != known.Bosses.Length || slots.Any(v => v.Slot > known.Bosses.Length)) return;
                // Keeps at most 64 flows waiting for a server, dropping the one waiting longest.
                if (pending.Count >= 64) pending.Remove(pending.MinBy(p => p.Value.Seen).Key);
                // A new frame on the same flow replaces the one waiting there.
                pending[flow] = (map, slots, at, clock?.UtcNowMs??at);
            }
            if (server >= 1000 && server <= 2999 && pending.Remove(flow, out var waiting) && at - waiting.Seen <= 120000)
            {
                // Every slot of the frame is stored with the server and the reference time of
                // capture.
                foreach (var value in waiting.Slots) { var item=value with{Server=server,SeenMs=waiting.ReferenceSeen}; readings[$"{server}:{item.Map}:{item.Slot}"]=item; }
                // Written through a temp file; a successful save clears any earlier error.
                try { var tmp=path+".tmp"; File.WriteAllText(tmp,System.Text.Json.JsonSerializer.Serialize(readings,json)); File.Move(tmp,path,true); error=null; } catch(Exception ex) when(ex is IOException or UnauthorizedAccessException) { error="Sauvegarde des timers impossible : "+ex.Message; }
            }
        }
    }
    internal object Diagnostic() { lock(gate) return new{Build="0.40.59",Source="Relevés locaux des boss de terrain uniquement",Samples=samples.ToArray()}; }
    internal void ResetSessions() { lock (gate) { pending.Clear(); } }
    internal void ObserveCombat(int server, int npc, bool alive, long at)
    {
        if (server is < 1000 or > 2999) return;
        lock (gate)
        {
            // Only the World_L_A map is updated from combat, and the slot is the NPC's index in
            // its boss list plus one.
            var map = maps.FirstOrDefault(m => m.Key == "World_L_A" && m.Bosses.Any(b => b.Npc == npc)); if (map is null) return;
            // A repeat of the same alive state from combat within 1000 ms of the last one is
            // ignored.
            var slot = Array.FindIndex(map.Bosses, b=>b.Npc==npc)+1; var key=$"{server}:{map.Id}:{slot}"; var localAt=clock?.UtcNowMs??at; if(readings.TryGetValue(key,out var old)&&old.Alive==alive&&old.Source=="local-combat"&&localAt-old.SeenMs<1000) return;
            readings[key]=new BossReading(server,map.Id,slot,alive,0,localAt,Source:"local-combat");
        }
    }
    /// <summary>
    /// Shared readings count only when they are for this server, and replace a local one only with
    /// a larger SeenMs; Now falls back to the local clock.
    /// </summary>
    internal object Snapshot(int server, long? serverNowMs = null, bool clockSynchronized = false, BossCommunitySnapshot? shared = null) { lock(gate) { var now=serverNowMs??DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); var selected=readings.Values.Where(v=>v.Server==server).ToDictionary(v=>(v.Map,v.Slot)); if(shared is not null && shared.Server==server) foreach(var value in shared.Readings.Where(v=>v.Server==server)) if(!selected.TryGetValue((value.Map,value.Slot),out var old)||value.SeenMs>old.SeenMs) selected[(value.Map,value.Slot)]=value; var matching=shared is not null&&shared.Server==server; return new{Server=server,Now=now,ClockSynchronized=clockSynchronized,Maps=maps,Readings=selected.Values.ToArray(),Error=error,Community=new{Source="A2Tools",Active=matching&&shared!.Readings.Length>0,Error=matching?shared!.Error:null,UpdatedMs=matching?shared!.UpdatedMs:0L,ReceivedMs=matching?shared!.ReceivedMs:0L}}; } }
}
