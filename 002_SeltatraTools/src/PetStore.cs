/*
 * Reads pet collection frames from game traffic and keeps a record per character, written to
 * pets.json every two seconds when something changed. OnFrame decodes frames with TryRead and
 * applies them to the owning character, or queues them per flow until the flow names its owner
 * within 120 seconds. Characters sharing a scope are treated as one collection, so each update
 * starts from the freshest record of the scope. One lock guards all shared state for OnFrame,
 * Snapshot, Diagnostics, the timer's Flush and Dispose, and revision rises on each visible change.
 */
using System.Buffers.Binary; using System.Text.Json; using CubeRadar.Core.Protocol;

namespace Seltatra.Tools;

/// <summary>
/// Level is 0 in progress readings and Progress is 0 in level readings; only the field a reading
/// carries counts.
/// </summary>
internal sealed record PetProgress(int Id, int Level, int Progress);
/// <summary>
/// Kind is list, progress or level as set by TryRead, and Apply branches on it.
/// </summary>
internal sealed record PetReading(string Kind, PetProgress[] Values);

internal sealed class PetCharacter
{
    public Dictionary<int, PetProgress> Pets { get; set; } = [];
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public int Server { get; set; }
    /// <summary>
    /// Scope groups characters that share one collection; null falls back to unlinked: plus the
    /// key.
    /// </summary>
    public string? Scope { get; set; }
    /// <summary>
    /// Time of the last applied reading; a reading older than the freshest record of the scope is
    /// dropped.
    /// </summary>
    public long SeenMs { get; set; }
    /// <summary>
    /// True once a full list was applied to this record or copied from one that had it.
    /// </summary>
    public bool Complete { get; set; }
}
sealed class PetStore : IDisposable {
  static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
  readonly object gate=new(); readonly string path; readonly JsonElement catalog;
  /// <summary>
  /// Readings waiting for an owner, per flow, each with its frame time.
  /// </summary>
  readonly HashSet<int> ids; readonly Dictionary<int,List<(long At,PetReading Reading)>> pending=[];
  /// <summary>
  /// Per-opcode frame counts and the last four frames, kept for Diagnostics.
  /// </summary>
  readonly Dictionary<string,(int Total,int Matched)> stats=[]; readonly Queue<object> samples=[];
  readonly System.Threading.Timer timer;
  /// <summary>
  /// dirty marks unsaved changes for Flush, and revision rises on each change a reader could see.
  /// </summary>
  Dictionary<string,PetCharacter> characters=[]; string? current; bool dirty; long revision;
  internal string? Error { get; private set; }
  internal PetStore(string root,string directory){
    // The root element is cloned so the catalog outlives the parsed document disposed at the end
    // of the constructor.
    using var doc=JsonDocument.Parse(File.ReadAllText(Path.Combine(root,"config","pets.json"))); catalog=doc.RootElement.Clone();
    ids=catalog.GetProperty("pets").EnumerateArray().Select(p=>p.GetProperty("id").GetInt32()).ToHashSet(); Directory.CreateDirectory(directory); path=Path.Combine(directory,"pets.json");
    // If the old file cannot be read, saves go to a separate file, so the unreadable one is not
    // overwritten. The separate file an earlier session wrote is read back.
    try{if(File.Exists(path))characters=JsonSerializer.Deserialize<Dictionary<string,PetCharacter>>(File.ReadAllText(path),Json)??[];}
    catch(Exception e) when(e is IOException or JsonException or UnauthorizedAccessException){path=Path.Combine(directory,"pets-recovered.json");Error="Ancien relevé de familiers illisible ; il est conservé séparément.";
      try{if(File.Exists(path))characters=JsonSerializer.Deserialize<Dictionary<string,PetCharacter>>(File.ReadAllText(path),Json)??[];}catch(Exception inner) when(inner is IOException or JsonException or UnauthorizedAccessException){}}
    // Flush runs every 2000 ms on a pool thread, so it takes the same lock as OnFrame.
    timer=new(_=>Flush(),null,2000,2000);
  }
  internal long Revision{get{lock(gate)return revision;}} internal JsonElement Catalog=>catalog;
  internal static bool TryRead(ushort opcode,ReadOnlySpan<byte> body,IReadOnlySet<int> known,out PetReading? reading){
    reading=null;
    if(opcode==0x90){
      // Opcode 0x90 is a full list. It holds a 4-byte value that is 0 or 1000 to 99999, then a
      // count read by CombatProtocol.Var. Next come 12-byte entries of id, the same id again and a
      // level of 1 to 3, then a second count of 8-byte id and progress pairs.
      if(body.Length<6)return false; var avatar=BinaryPrimitives.ReadInt32LittleEndian(body); if(avatar!=0&&(avatar<1000||avatar>99999))return false;
      int position=4; if(!CombatProtocol.Var(body,ref position,out var total)||total is <0 or >1000||position+total*12>body.Length)return false;
      var values=new Dictionary<int,PetProgress>();
      for(int i=0;i<total;i++){
        int id=BinaryPrimitives.ReadInt32LittleEndian(body[position..]), progress=BinaryPrimitives.ReadInt32LittleEndian(body[(position+4)..]);
        int level=BinaryPrimitives.ReadInt32LittleEndian(body[(position+8)..]);
        // Each entry starts at Progress 0; a duplicate or an id out of range rejects the whole
        // frame.
        if(id<1000||id>99999||id!=progress||level is <1 or >3||!values.TryAdd(id,new(id,level,0)))return false; position+=12;
      }
      if(!CombatProtocol.Var(body,ref position,out var progressCount)||progressCount is <0 or >1000||position+progressCount*8>body.Length)return false;
      var seen=new HashSet<int>();
      for(int i=0;i<progressCount;i++){
        int id=BinaryPrimitives.ReadInt32LittleEndian(body[position..]), progress=BinaryPrimitives.ReadInt32LittleEndian(body[(position+4)..]);
        // A progress pair may only name a pet from the list, once, with a value of 0 to 100000.
        if(!values.TryGetValue(id,out var current)||progress is <0 or >100000||!seen.Add(id))return false; values[id]=current with{Progress=progress};position+=8;
      }
      // With an empty list the body must end right after the progress section.
      if(total==0&&position!=body.Length)return false;
      reading=new("list",[.. values.Values]);return true;
    }
    if(opcode==0xd80){
      // Opcode 0xd80 holds gains: a count byte, then an id and an amount per 8 bytes. A count of 3
      // needs exactly 25 bytes, and amounts must be 1 to 999.
      if(body.Length<1||body[0]==0||body.Length!=1+body[0]*8)return false;
      var rows=new List<PetProgress>();
      for(int i=0,p=1;i<body[0];i++,p+=8){int id=BinaryPrimitives.ReadInt32LittleEndian(body[p..]),progress=BinaryPrimitives.ReadInt32LittleEndian(body[(p+4)..]);if(id<1000||id>99999||progress is <1 or >999)return false;rows.Add(new(id,0,progress));}
      reading=new("progress",[.. rows]);return true;
    }
    // Opcodes 0x990 and 0x1490 are 10 bytes, with the pet id at offset 2 and its level at offset
    // 6.
    if((opcode==0x990||opcode==0x1490)&&body.Length==10){int id=BinaryPrimitives.ReadInt32LittleEndian(body[2..]),level=BinaryPrimitives.ReadInt32LittleEndian(body[6..]);if(id<1000||id>99999||level is <1 or >3)return false;reading=new("level",[new(id,level,0)]);return true;}
    return false;
  }
  internal void OnFrame(int flow,long at,ushort opcode,ReadOnlySpan<byte> body,(string Key,string Name,int Server)? owner,Func<string,string?>? scopeFor=null){
    // Other opcodes return before the lock is taken.
    if(opcode is not(0x90 or 0xd80 or 0x990 or 0x1490 or 0x2636 or PlayerMessages.IdentityResponse))return;
    lock(gate){
      // Scopes are refreshed before any reading, so Apply groups characters by current scopes.
      ReconcileScopes(scopeFor);
      if(opcode==0x2636){pending.Remove(flow);current=null;return;}
      if(owner is {} person){Bind(person,scopeFor);if(current!=person.Key){current=person.Key;revision++;}
        // Queued readings replay in arrival order, keeping only those at most 120000 ms old and
        // not later than this frame; the rest of the queue is dropped.
        if(pending.Remove(flow,out var earlier))foreach(var r in earlier.Where(r=>at>=r.At&&at-r.At<=120000))Apply(person,r.At,r.Reading);}
      if(opcode==0x2636||opcode==PlayerMessages.IdentityResponse)return;
      // Stats count every decoded opcode, matched or not. Samples keep the last four bodies as
      // hex, cut at 16384 bytes.
      bool matched=TryRead(opcode,body,ids,out var reading); var name=opcode.ToString("x4"); var cell=stats.GetValueOrDefault(name);
      stats[name]=(cell.Total+1,cell.Matched+(matched?1:0)); if(samples.Count>=4)samples.Dequeue();
      samples.Enqueue(new{Opcode=name,At=at,Flow=flow,Matched=matched,Size=body.Length,Truncated=body.Length>16384,Hex=Convert.ToHexString(body[..Math.Min(body.Length,16384)])});
      if(!matched)return;
      // With no owner known, readings wait per flow. At most 64 flows (the one with the oldest last
      // reading goes first) and 64 readings per flow are kept, and a full list clears the queue
      // because it replaces everything before it.
      if(owner is {} sure)Apply(sure,at,reading!);
      else{if(pending.Count>=64&&!pending.ContainsKey(flow))pending.Remove(pending.MinBy(p=>p.Value[^1].At).Key);if(!pending.TryGetValue(flow,out var queue))pending[flow]=queue=[];if(reading!.Kind=="list")queue.Clear();if(queue.Count>=64)queue.RemoveAt(0);queue.Add((at,reading));}
    }
  }
  void ReconcileScopes(Func<string,string?>? scopeFor){
    if(scopeFor is null)return;
    foreach(var character in characters.Values){var scope=scopeFor(character.Key);if(scope is not null&&scope!=character.Scope){character.Scope=scope;dirty=true;revision++;}}
  }
  PetCharacter Bind((string Key,string Name,int Server) owner,Func<string,string?>? scopeFor){
    if(!characters.TryGetValue(owner.Key,out var person)){characters[owner.Key]=person=new(){Key=owner.Key,Name=owner.Name,Server=owner.Server};dirty=true;revision++;}
    // Name follows the latest identity, and Server is set only when the record is created. Scope
    // prefers scopeFor, then the stored scope, then unlinked: plus the key.
    person.Name=owner.Name; person.Scope=scopeFor?.Invoke(owner.Key)??person.Scope??$"unlinked:{owner.Key}"; return person;
  }
  static string Scope(PetCharacter character)=>character.Scope??$"unlinked:{character.Key}";
  void Apply((string Key,string Name,int Server) owner,long at,PetReading reading){
    // The freshest record of the scope is sought among all characters, ordered by SeenMs and then
    // Complete. It can be this character itself, so First always finds one.
    var character=Bind(owner,null); var freshest=characters.Values.Where(p=>Scope(p)==Scope(character)).OrderByDescending(p=>p.SeenMs).ThenByDescending(p=>p.Complete).First();
    // A reading older than the scope's newest state is dropped, so a replayed queue cannot roll
    // back newer data.
    if(at<freshest.SeenMs)return;
    // The character starts from a copy of the freshest record, so characters in one scope keep the
    // same collection.
    character.Pets=new(freshest.Pets);character.Complete=freshest.Complete;
    if(reading.Kind=="list"){character.Pets=reading.Values.ToDictionary(p=>p.Id);character.Complete=true;}
    else foreach(var value in reading.Values){
      // Level readings replace the entry. Progress adds to known pets below level 3 with a cap, so
      // 99990 plus 50 gives 100000, and unknown pets are skipped.
      if(reading.Kind=="level")character.Pets[value.Id]=value;
      else if(character.Pets.TryGetValue(value.Id,out var current)&&current.Level<3)character.Pets[value.Id]=current with{Progress=Math.Min(100000,current.Progress+value.Progress)};
    }
    character.SeenMs=at;dirty=true;revision++;
  }
  internal object Snapshot(string? selected=null,Func<string,bool>? accepted=null,Func<string,string?>? scopeFor=null){
    lock(gate){
      ReconcileScopes(scopeFor);
      var visible=characters.Values.Where(c=>accepted?.Invoke(c.Key)??true).ToArray(); var groups=visible.GroupBy(Scope).ToArray();
      // The selected key, or else current, is looked up among visible characters; if none matches,
      // the value itself is taken as a scope id.
      var requested=selected??current; var requestedRecord=visible.FirstOrDefault(c=>c.Key==requested); var selectedScope=requestedRecord is null?requested:Scope(requestedRecord);
      var selectedGroup=groups.FirstOrDefault(g=>g.Key==selectedScope);
      // The collection shown is the freshest record of the scope across all characters, not only
      // visible ones.
      var person=selectedGroup is null?null:characters.Values.Where(c=>Scope(c)==selectedGroup.Key).OrderByDescending(c=>c.SeenMs).ThenByDescending(c=>c.Complete).First();
      var currentRecord=visible.FirstOrDefault(c=>c.Key==current); var currentScope=currentRecord is null?null:Scope(currentRecord);
      // SelectionKeys lists each member's key in three forms: bare, unlinked: plus the key, and
      // server:unlinked: plus the key.
      return new{CurrentCharacterId=currentScope,SelectedCharacterId=selectedGroup?.Key,
        Characters=visible.Select(c=>new{Id=c.Key,c.Name,c.Server}),
        Scopes=groups.Select(g=>new{Id=g.Key,g.First().Server,Aliases=g.Select(c=>c.Name).Distinct().ToArray()}),
        GroupMembers=selectedGroup is null?[]:characters.Values.Where(c=>Scope(c)==selectedGroup.Key).Select(c=>c.Key).ToArray(),
        SelectionKeys=selectedGroup is null?[]:characters.Values.Where(c=>Scope(c)==selectedGroup.Key).SelectMany(c=>new[]{c.Key,$"unlinked:{c.Key}",$"{c.Server}:unlinked:{c.Key}"}).ToArray(),
        Complete=person?.Complete??false,SeenMs=person?.SeenMs,Pets=person?.Pets.Values.ToArray()??[],Error};}
  }
  internal object Diagnostics(){lock(gate)return new{Privacy="Relevés locaux de collection de familiers uniquement",Stats=stats.ToDictionary(p=>p.Key,p=>new{p.Value.Total,p.Value.Matched}),Samples=samples.ToArray()};}
  /// <summary>
  /// Queues and current are cleared, while stored characters are kept.
  /// </summary>
  internal void ResetSessions(){lock(gate){pending.Clear();current=null;revision++;}}
  /// <summary>
  /// dirty is cleared only after a successful move, so a failed write is tried again on the next
  /// tick.
  /// </summary>
  void Flush(){lock(gate){if(!dirty)return;try{File.WriteAllText(path+".tmp",JsonSerializer.Serialize(characters,Json));File.Move(path+".tmp",path,true);dirty=false;}catch(Exception e) when(e is IOException or UnauthorizedAccessException){Error="Impossible d’enregistrer les familiers dans le dossier choisi.";}}}
  /// <summary>
  /// The timer is stopped before a last flush, so unsaved changes are written on dispose.
  /// </summary>
  public void Dispose(){timer.Dispose();Flush();}
}
