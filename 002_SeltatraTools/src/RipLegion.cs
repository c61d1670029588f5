/*
 * Downloads one guild roster page, turns its HTML into checked member records, and keeps the last
 * good list in memory and in a JSON file. ReadAsync lets one caller in at a time. It reads the
 * file once on the first call, then fetches only when the throttle times allow. If anything fails,
 * it keeps the previous list and marks it stale. RoutineStore holds manual counters keyed by a
 * character or server scope and saves each change through a temporary file. Its snapshots show
 * counts older than the last reset as zero.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Seltatra.Tools;

internal sealed class RipLegion : IDisposable
{
  private readonly HttpClient http;
  private readonly string directory;
  internal const string Feed = "https://siel.tools/fr/guild/eu/nezekan/RIP";
  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
  /// <summary>
  /// Lets one ReadAsync run at a time, so the load flag, throttle times and member array are
  /// changed by one fetch at a time.
  /// </summary>
  private readonly SemaphoreSlim gate = new(1, 1);
  private static readonly string[] Classes = ["Gladiateur", "Templier", "Assassin", "Rôdeur", "Sorcier", "Spiritualiste", "Clerc", "Aède"];
  private LegionMember[] members = [];
  private DateTimeOffset? fetchedAt;
  /// <summary>
  /// Earliest time a plain read may fetch again: one minute after each attempt, five minutes after
  /// a success.
  /// </summary>
  private DateTimeOffset nextAttempt;
  /// <summary>
  /// Earliest time a refresh request may get past nextAttempt, 30 seconds after each attempt.
  /// </summary>
  private DateTimeOffset nextManualAttempt;
  private string? error;
  private bool loaded;
  /// <summary>
  /// Starts true, so a list taken only from the cache file is reported stale until a fetch
  /// succeeds.
  /// </summary>
  private bool stale = true;
  public RipLegion(HttpClient client, string directory) { http = client; this.directory = directory; }
  /// <summary>
  /// Each match has a one-second timeout. A slow match throws RegexMatchTimeoutException, which
  /// ReadAsync treats as a failed fetch.
  /// </summary>
  private static Match Match(string value, string pattern) => Regex.Match(value, pattern, RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
  /// <summary>
  /// Removes tags, decodes entities, trims and normalizes, so names from link text and from URL
  /// paths can be compared.
  /// </summary>
  private static string Text(string html) => System.Net.WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "", RegexOptions.Singleline, TimeSpan.FromSeconds(1))).Trim().Normalize();
  private static long Number(string value, bool signed = false)
  {
    // Drops every whitespace character and turns the Unicode minus into ASCII, so "1 234" gives
    // 1234 and, when signed, "−12" gives -12.
    string text = Text(value), normalized = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).Replace('−', '-');
    // NumberStyles.None refuses any sign on unsigned fields. An empty string or a value beyond
    // ±1,000,000,000 throws FormatException.
    if (!long.TryParse(normalized, signed ? System.Globalization.NumberStyles.AllowLeadingSign : System.Globalization.NumberStyles.None,
        System.Globalization.CultureInfo.InvariantCulture, out long parsed) || !signed && parsed < 0 || parsed is < -1_000_000_000 or > 1_000_000_000)
      throw new FormatException("Valeur de membre invalide.");
    return parsed;
  }
  internal static LegionMember[] Parse(string html)
  {
    // Rejects input over two million characters, or whose first h1 text is not exactly RIP, before
    // any member is read.
    if (html.Length > 2_000_000 || Text(Match(html, "<h1\\b[^>]*>(.*?)</h1>").Groups[1].Value) != "RIP")
      throw new FormatException("Page RIP non reconnue.");
    // The announced member count, from 1 to 1000, is kept to check later that the whole list was
    // read.
    Match count = Match(html, "class=\"guild-facts\"[^>]*>\\s*<span>([0-9]+) membres vus</span>");
    if (!int.TryParse(count.Groups[1].Value, out int expected) || expected is < 1 or > 1000)
      throw new FormatException("Effectif RIP non reconnu.");
    List<LegionMember> result = [];
    // Case-insensitive, so two entries that differ only by letter case count as duplicates.
    HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
    foreach (Match entry in Regex.Matches(html, "<li class=\"rk\">(.*?)</li>", RegexOptions.Singleline, TimeSpan.FromSeconds(1)))
    {
      string entryHtml = entry.Groups[1].Value;
      // A missing field span yields an empty string, which Number rejects, so every entry needs
      // lv, cp and il values.
      long Value(string field) => Number(Match(entryHtml, "<span class=\"v " + field + "\">([^<]*)").Groups[1].Value);
      Match link = Match(entryHtml, "<a\\b[^>]*href=\"(/fr/eu/nezekan/[^\"]+)\"[^>]*>(.*?)</a>");
      if (!link.Success) throw new FormatException("Un membre ne correspond pas à Nezekan EU.");
      // The path after the server prefix is HTML-decoded and URL-unescaped and must equal the
      // shown name. For example, link text Zoé matches path Zo%C3%A9.
      string name = Text(link.Groups[2].Value), path = Uri.UnescapeDataString(System.Net.WebUtility.HtmlDecode(link.Groups[1].Value)["/fr/eu/nezekan/".Length..]).Normalize();
      string playerClass = Text(Match(entryHtml, "<span class=\"sub\">(.*?)</span>").Groups[1].Value);
      long level = Value("lv"), power = Value("cp"), itemLevel = Value("il");
      Match gain = Match(entryHtml, "<span class=\"v gain[^\"]*\">(.*?)</span>");
      // One bad entry fails the whole page, so a partial or doubtful list never reaches ReadAsync.
      if (name.Length is < 1 or > 64 || name.Any(char.IsControl) || name != path || !names.Add(name) || !Classes.Contains(playerClass) ||
          level is < 0 or > 100 || power is < 0 or > 1_000_000_000 || itemLevel is < 0 or > 100_000)
        throw new FormatException("Membre RIP non reconnu.");
      // An absent gain span, or one holding only a dash or nothing, gives null. Otherwise the gain
      // is parsed with a sign allowed.
      result.Add(new LegionMember(name, playerClass, (int)level, power, (int)itemLevel, !gain.Success || Text(gain.Groups[1].Value) is "" or "—" or "–" or "-" ? null : Number(gain.Groups[1].Value, true)));
    }
    // Fails when the entries found differ in number from the header count.
    if (result.Count != expected) throw new FormatException("Liste RIP incomplète : dernière liste conservée.");
    return result.ToArray();
  }
  /// <summary>
  /// time lets the caller supply the clock. refresh asks for a fetch sooner than the plain throttle
  /// allows.
  /// </summary>
  internal async Task<LegionSnapshot> ReadAsync(bool refresh = false, DateTimeOffset? time = null)
  {
    await gate.WaitAsync();
    try
    {
      DateTimeOffset now = time ?? DateTimeOffset.UtcNow;
      // The cache file is tried once per instance, even when reading it fails.
      if (!loaded)
      {
        loaded = true;
        try
        {
          string file = Path.Combine(directory, "rip-legion.json");
          if (File.Exists(file) && new FileInfo(file).Length < 2_000_000)
          {
            LegionSnapshot? cached = JsonSerializer.Deserialize<LegionSnapshot>(File.ReadAllText(file), Json);
            // The cached list is used only if it names the same feed, is not dated later than now,
            // and every member passes about the same bounds as Parse. Otherwise it is ignored.
            if (cached?.Source == Feed && cached.FetchedAt <= now && cached.Members.Length is > 0 and <= 1000 && cached.Members.All(m =>
              m.Name.Length is > 0 and <= 64 && !m.Name.Any(char.IsControl) && Classes.Contains(m.PlayerClass) &&
              m.Level is >= 0 and <= 100 && m.CombatPower is >= 0 and <= 1_000_000_000 && m.ItemLevel is >= 0 and <= 100_000))
            { members = cached.Members; fetchedAt = cached.FetchedAt; }
          }
        }
        catch (Exception cacheError) when (cacheError is IOException or UnauthorizedAccessException or JsonException or NullReferenceException) { }
      }
      // Example: an attempt at 12:00:00 sets nextAttempt to 12:01:00 and nextManualAttempt to
      // 12:00:30. At 12:00:40 a refresh fetches, while a plain read returns the held snapshot.
      if (now < nextAttempt && (!refresh || now < nextManualAttempt)) return Snapshot();
      // Both times move before the fetch, so a failing source is retried at most once a minute, or
      // every 30 seconds on refresh.
      nextAttempt = now.AddMinutes(1);
      nextManualAttempt = now.AddSeconds(30);
      try
      {
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(15));
        // Parse finishes before the assignment, so a thrown error leaves members as they were.
        members = Parse(System.Text.Encoding.UTF8.GetString((await HomeNews.ReadPublicAsync(http, Feed, timeout.Token)).Span));
        fetchedAt = now; stale = false; error = null; nextAttempt = now.AddMinutes(5);
        try
        {
          Directory.CreateDirectory(directory); string file = Path.Combine(directory, "rip-legion.json");
          // The .tmp file is moved over the cache in one step. A save error keeps the new list in
          // memory and only sets a message.
          File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(Snapshot(), Json)); File.Move(file + ".tmp", file, true);
        }
        catch (Exception saveError) when (saveError is IOException or UnauthorizedAccessException) { error = "Liste reçue, mais cache local non enregistré."; }
      }
      catch (Exception fetchError) when (fetchError is HttpRequestException or IOException or OperationCanceledException or FormatException or System.Text.RegularExpressions.RegexMatchTimeoutException)
      { stale = true; error = "Siel indisponible ou format modifié. La dernière liste reçue est conservée."; }
      // After a failure, the previous members and fetchedAt remain but the snapshot is marked
      // stale.
      return Snapshot();
    }
    finally { gate.Release(); }
  }
  /// <summary>
  /// The first value is true whenever any member is held, whether it came from the file or from a
  /// fetch.
  /// </summary>
  private LegionSnapshot Snapshot() => new(members.Length != 0, stale, Feed, fetchedAt, error, members);
  /// <summary>
  /// Also disposes the HttpClient given to the constructor.
  /// </summary>
  public void Dispose() { http.Dispose(); gate.Dispose(); }
}

/// <summary>
/// Maximum caps what Set accepts. PerServer picks a shared server scope instead of a per-character
/// one.
/// </summary>
public sealed record RoutineDefinition(string Id, string Title, int Maximum, bool PerServer);

/// <summary>
/// UpdatedMs holds the Unix milliseconds of the last Set and is compared with the last reset in
/// Snapshot.
/// </summary>
public sealed record RoutineValue(int Count, long UpdatedMs);

public sealed record RoutineAction(string Character, string Id, int Count);

internal sealed class RoutineStore
{
  private readonly string path;
  /// <summary>
  /// The outer key is a scope such as "server:" or "character:" plus a name, and the inner key is a
  /// routine Id. The map is replaced whole on each change.
  /// </summary>
  private Dictionary<string, Dictionary<string, RoutineValue>> values;
  private readonly object gate = new();
  internal static readonly RoutineDefinition[] Definitions =
  [
    new("od-server", "Énergie Od à fabriquer · quota serveur",16,true),new("od-character", "Énergie Od à fabriquer · quota personnage",4,false),
    new("scroll-verteron", "Ordres de vocation · parchemins de région achetés",12,true),
    new("scroll-abyss", "Ordres de vocation · parchemins de l’Abysse achetés",20,true),
    new("winter-rage", "Hiver · matériaux de rage",1,true),new("winter-sync", "Hiver · pierres d’harmonisation",3,true),
    new("winter-dream", "Hiver · fragments oniriques",1,true),new("winter-oath", "Hiver · pièces de serment",1,true),
    new("winter-godstone", "Hiver · pierres sacrées",2,true),new("winter-od", "Hiver · Od éclatant",2,true),
    new("winter-mana", "Hiver · pierres de mana",15,true),new("winter-soul", "Hiver · pierres d’âme",15,true)
  ];
  internal RoutineStore(string directory)
  {
    Directory.CreateDirectory(directory); path = Path.Combine(directory, "checklist-routines.json");
    // A file holding JSON null gives an empty map. A malformed file makes the constructor throw.
    values = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, RoutineValue>>>(File.ReadAllText(path)) ?? [] : [];
  }
  internal object Snapshot(DateTimeOffset? time = null)
  {
    lock (gate)
    {
      // Counts set before the last reset show as zero without changing what is stored. For
      // example, 3 saved before the reset reads 0 after it.
      long reset = ActivityStore.LastReset(time ?? DateTimeOffset.UtcNow, true).ToUnixTimeMilliseconds();
      return new { Definitions,
        Values = values.ToDictionary(s => s.Key, s => s.Value.ToDictionary(v => v.Key, v => v.Value.UpdatedMs < reset ? v.Value with { Count = 0 } : v.Value)) };
    }
  }
  internal void Set(string character, string server, string id, int count, DateTimeOffset? time = null)
  {
    lock (gate)
    {
      RoutineDefinition definition = Definitions.SingleOrDefault(d => d.Id == id) ?? throw new FormatException("Compteur manuel inconnu.");
      // Unknown ids and counts outside 0..Maximum are rejected before anything is written.
      if (count < 0 || count > definition.Maximum) throw new FormatException($"Saisissez une valeur entre 0 et {definition.Maximum}.");
      // Per-server routines ignore the character, so every character on one server shares one
      // count.
      string scope = (definition.PerServer ? "server:" : "character:") + (definition.PerServer ? server : character);
      // Each bucket is copied, so a failed write leaves values unchanged.
      var copy = values.ToDictionary(s => s.Key, s => new Dictionary<string, RoutineValue>(s.Value));
      if (!copy.TryGetValue(scope, out var bucket)) copy[scope] = bucket = [];
      bucket[id] = new(count, (time ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds());
      string temporary = path + ".tmp"; File.WriteAllText(temporary, JsonSerializer.Serialize(copy)); File.Move(temporary, path, true); values = copy;
    }
  }

  internal void RemoveCharacter(string key)
  {
    lock (gate)
    {
      // Drops only that character's scope. Server scopes stay.
      var copy = values.Where(v => v.Key != "character:" + key).ToDictionary(v => v.Key, v => v.Value);
      string temporary = path + ".tmp"; File.WriteAllText(temporary, JsonSerializer.Serialize(copy)); File.Move(temporary, path, true); values = copy;
    }
  }
}
