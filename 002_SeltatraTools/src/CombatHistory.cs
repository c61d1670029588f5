/*
 * Keeps a list of combat summaries and the full fights behind them, saved as one gzip JSON file
 * per fight plus a separate index file. Add updates the summary list and holds the fight in memory
 * until Save writes it. Save first writes all held fights, then the index, and only then clears
 * them. Get looks in held fights, then a one-fight cache, then disk. If the index cannot be read,
 * the constructor switches every later save to a recovered index file.
 */
using System.IO.Compression;
using System.Text.Json;

namespace Seltatra.Tools;

internal sealed class CombatHistory
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Dictionary<string, CombatFight> pending = new();
    private readonly string indexPath, folder;
    private CombatFight? cached;
    private bool dirty;
    internal List<CombatSummary> Items { get; } = [];
    internal string? Error { get; private set; }
    internal CombatHistory(string directory)
    {
        indexPath=Path.Combine(directory,"combats.json");
        folder=Path.Combine(directory,"combats");
        Directory.CreateDirectory(folder);
        try
        {
            if(File.Exists(indexPath))
            {
                using var doc=JsonDocument.Parse(File.ReadAllText(indexPath));
                // A bare array of full fights goes through Add, so each one is held, and the next
                // Save writes it to its own file and rewrites the index as a schema 2 object.
                if(doc.RootElement.ValueKind==JsonValueKind.Array)
                    foreach(var f in JsonSerializer.Deserialize<List<CombatFight>>(doc.RootElement.GetRawText(),Json)??[]) Add(f);
                else
                {
                    var index=JsonSerializer.Deserialize<CombatIndex>(doc.RootElement.GetRawText(),Json)??throw new JsonException("Index vide");
                    if(index.Schema!=2) throw new JsonException("Version d’historique inconnue");
                    // Entries with malformed ids are dropped, and for a repeated id only the first
                    // entry is kept.
                    Items.AddRange(index.Fights.Where(f=>Valid(f.Id)).DistinctBy(f=>f.Id));
                }
            }
        }
        catch(Exception ex) when(ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Error="Historique illisible : le fichier existant est conservé ; nouveaux combats dans un index séparé.";
            // Saves now go to a separate index, so the unreadable file is never overwritten. The
            // separate index an earlier session wrote is read back, so its fights stay listed.
            indexPath=Path.Combine(directory,"combats-recovered.json");
            try{if(File.Exists(indexPath))Items.AddRange(JsonSerializer.Deserialize<CombatIndex>(File.ReadAllText(indexPath),Json)?.Fights?.Where(f=>Valid(f.Id)).DistinctBy(f=>f.Id)??[]);}
            catch(Exception inner) when(inner is IOException or JsonException or UnauthorizedAccessException){}
        }
    }
    /// <summary>
    /// Only 32-hex-digit Guid text without hyphens passes, and PathFor refuses anything else before
    /// it builds a file name.
    /// </summary>
    static bool Valid(string id)=>Guid.TryParseExact(id,"N",out _);
    string PathFor(string id)
    {
        if(!Valid(id))throw new FormatException("Identifiant de combat invalide.");
        return Path.Combine(folder,id+".json.gz");
    }
    internal void Add(CombatFight fight)
    {
        // Streaming the same combat may save it several times. Keep only its latest totals
        // in the list/badge, otherwise outgoing damage appears doubled after a refresh.
        Items.RemoveAll(i=>i.Id==fight.Id);
        // Duration never drops below 1000 ms: a start of 5000 and a last event at 5300 gives 1000.
        Items.Add(new(fight.Id,fight.StartMs,Math.Max(1000,fight.LastMs-fight.StartMs),fight.Players.Count,fight.Players.Values.Sum(p=>p.Damage),fight.Reason,fight.Events.Count>0,fight.Title));
        // Making the fight the cached one too means Get serves it from memory even after Save
        // clears the held fights.
        pending[fight.Id]=fight;cached=fight;dirty=true;
    }
    internal CombatFight? Get(string? id)
    {
        // With no id, the fight added last is used, since Add always appends after removing any
        // earlier copy.
        id??=Items.LastOrDefault()?.Id;
        // An id not in the summary list returns null, even if its file exists.
        if(id is null||!Items.Any(f=>f.Id==id))return null;
        if(pending.TryGetValue(id,out var p))return p;
        if(cached?.Id==id)return cached;
        try
        {
            using var file=File.OpenRead(PathFor(id));
            using var gzip=new GZipStream(file,CompressionMode.Decompress);
            // Only the most recently loaded fight stays cached, and each disk read replaces it.
            return cached=JsonSerializer.Deserialize<CombatFight>(gzip,Json);
        }
        catch(Exception ex) when(ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Error="Ce combat est illisible ; les autres combats restent disponibles.";return null;
        }
    }
    internal void Save()
    {
        if(!dirty)return;
        try
        {
            foreach(var f in pending.Values)
            {
                string path=PathFor(f.Id),tmp=path+".tmp";
                // The fight is written to a temporary file and then moved over the old one, so a
                // failed write leaves the earlier file in place.
                using(var file=File.Create(tmp))using(var gzip=new GZipStream(file,CompressionLevel.Fastest))JsonSerializer.Serialize(gzip,f,Json);
                File.Move(tmp,path,true);
            }
            var tmpIndex=indexPath+".tmp";
            File.WriteAllText(tmpIndex,JsonSerializer.Serialize(new CombatIndex(2,Items),Json));
            File.Move(tmpIndex,indexPath,true);
            // On failure these lines are skipped, so every held fight stays dirty and the next
            // Save writes it again.
            pending.Clear();dirty=false;Error=null;
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException)
        {
            Error="Historique non enregistré : les nouveaux combats restent en mémoire.";
        }
    }
    internal void Clear()
    {
        foreach(var f in Directory.EnumerateFiles(folder,"*.json.gz"))File.Delete(f);
        var tmpIndex=indexPath+".tmp";
        // The empty schema 2 index goes through the same temporary-file move as Save.
        File.WriteAllText(tmpIndex,JsonSerializer.Serialize(new CombatIndex(2,[]),Json));
        File.Move(tmpIndex,indexPath,true);
        Items.Clear();pending.Clear();cached=null;dirty=false;Error=null;
    }
}
