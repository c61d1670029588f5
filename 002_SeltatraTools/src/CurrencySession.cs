/*
 * Tracks the counts of a fixed catalog of currency item and container pairs from parsed item
 * updates, and separately drives spoken boss warnings. CurrencySession.Apply takes a full snapshot
 * or incremental changes in timestamp order, and Snapshot sums stack counts per known pair into
 * observations keyed "item:container". DbmDispatcher polls every 250 ms under a lock, reading the
 * fight, alerts and a JSON settings string, and Tick filters the alerts before handing them to
 * speak.
 */
using System.Text.Json;
namespace Seltatra.Tools;
public readonly record struct CurrencyItemParse(CurrencyParseMode Mode, IReadOnlyList<CurrencyItemChange> Items, int DeclaredCount);
public sealed record CurrencyObservation(int Item, int Container, long Count, long SeenMs, bool Complete);

internal sealed class CurrencySession
{
    /// <summary>
    /// The same item ID can appear with several containers, and each pair is counted on its own.
    /// </summary>
    internal static readonly (int Item, int Container)[] Catalog = [(930100001, 1), (930100031, 1), (930100031, 15), (930100031, 2), (930100003, 1), (930100017, 1), (930100048, 1)];
    private readonly Dictionary<long, CurrencyItem> stacks = [];
    private readonly HashSet<(int, int)> known = [];
    private bool complete;
    private long last;
    internal long SeenMs => last;
    internal bool Apply(CurrencyItemParse parsed, bool snapshot, long at)
    {
        // Older timestamps are refused, but an equal timestamp is still applied.
        if (parsed.Mode == CurrencyParseMode.Rejected || at < last)
        {
            return false;
        }

        if (snapshot)
        {
            stacks.Clear();
            known.Clear();
            // Only an exact snapshot marks every catalog pair as known, so missing pairs later
            // report a count of 0 rather than being absent.
            complete = parsed.Mode == CurrencyParseMode.Exact;
            if (complete)
            {
                foreach (var currency in Catalog)
                {
                    known.Add(currency);
                }
            }
        }

        foreach (var change in parsed.Items)
        {
            var item = change.Item;
            if (Catalog.Contains((item.ItemId, item.Container)))
            {
                known.Add((item.ItemId, item.Container));
                if (stacks.TryGetValue(item.ItemKey, out var old))
                {
                    // A stack that moved away from another pair keeps that pair known, so its
                    // reduced total, possibly 0, is still reported.
                    known.Add((old.ItemId, old.Container));
                }
                if (change.Type == ItemChangeType.Remove || item.Count == 0)
                {
                    stacks.Remove(item.ItemKey);
                }
                else
                {
                    stacks[item.ItemKey] = item;
                }
            }
            // A tracked stack moved to a container or item outside the catalog leaves its old pair.
            else stacks.Remove(item.ItemKey);
        }
        last = at;
        return true;
    }
    /// <summary>
    /// Each known pair sums its matching stacks; stacks of 5 and 7 for one pair give 12. All
    /// observations share the last timestamp and completeness flag.
    /// </summary>
    internal Dictionary<string, CurrencyObservation> Snapshot() => known.ToDictionary(k => $"{k.Item1}:{k.Item2}", k => new CurrencyObservation(k.Item1, k.Item2, stacks.Values.Where(v => v.ItemId == k.Item1 && v.Container == k.Item2).Sum(v => v.Count), last, complete));
}

internal sealed class DbmDispatcher : IDisposable
{
    private readonly System.Threading.Timer timer;
    private readonly object gate = new();
    private readonly HashSet<string> seen = [];
    private string fight;
    private bool enabled;
    private long enabledAt;

    internal DbmDispatcher(Func<(string Fight, BossWarning[] Alerts)> read, Func<string> settings, Func<bool> blocked, Action<string> setFight, Func<string, string, int, bool> speak, bool start = true)
    {
        timer = new(_ =>
        {
            // Only these two exception types are swallowed, and that tick is skipped.
            lock (gate)
            {
                try
                {
                    var (current, alerts) = read();
                    Tick(current, alerts, settings(), blocked(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), speak, setFight);
                }
                catch (Exception ex) when (ex is JsonException or InvalidOperationException)
                {
                }
            }
        }, null, start ? 250 : Timeout.Infinite, 250);
    }

    internal void Tick(string current, BossWarning[] alerts, string json, bool blocked, long now, Func<string, string, int, bool> speak, Action<string> setFight = null)
    {
        using var document = JsonDocument.Parse(json ?? "{}");
        var root = document.RootElement;
        // Speech stays on when "enabled" or "speech" is missing; it turns off when either is
        // literally false, when blocked, or when the settings root is not an object.
        var speechOn = !blocked && root.ValueKind == JsonValueKind.Object && (!root.TryGetProperty("enabled", out var master) || master.ValueKind != JsonValueKind.False) && (!root.TryGetProperty("speech", out var active) || active.ValueKind != JsonValueKind.False);
        setFight?.Invoke(speechOn ? current : null);
        if (current != fight)
        {
            fight = current;
            seen.Clear();
        }
        if (!speechOn)
        {
            enabled = false;
            return;
        }
        // The first tick after speech turns on only records the time, so alerts raised before that
        // moment are never spoken.
        if (!enabled)
        {
            enabled = true;
            enabledAt = now;
            return;
        }
        var scope = root.TryGetProperty("scope", out var textScope) && textScope.ValueKind == JsonValueKind.String ? textScope.GetString() : "all";
        // A setting of 0.456 becomes 46; a missing or non-finite value gives 30.
        var volume = root.TryGetProperty("volume", out var number) && number.ValueKind == JsonValueKind.Number && number.TryGetDouble(out var level) && double.IsFinite(level) ? (int)Math.Round(Math.Clamp(level, 0, 1) * 100) : 30;
        foreach (var alert in alerts)
        {
            // Besides age and fight checks, "personal" scope drops cast, area and targeted alerts
            // that do not target you.
            if (alert.Fight != current || alert.At < enabledAt || alert.At > now || now - alert.At > 2500 || seen.Contains(alert.Id) || scope == "known" && !alert.Detailed || scope == "personal" && !alert.TargetsYou && alert.Kind is "cast" or "area" or "targeted")
            {
                continue;
            }

            var phrase = string.IsNullOrWhiteSpace(alert.Instruction) ? alert.Spell + (alert.TargetsYou ? " sur vous" : !string.IsNullOrEmpty(alert.TargetName) ? " sur " + alert.TargetName : "") : alert.Instruction;
            // An alert is marked seen only when speak succeeds, so a failed one is retried on
            // later ticks until it is 2500 ms old.
            if (speak(alert.Id, phrase, volume))
            {
                seen.Add(alert.Id);
            }
        }
    }

    public void Dispose()
    {
        timer.Dispose();
        // The empty lock waits for a callback already running to finish.
        lock (gate)
        {
        }
    }
}
internal sealed record DbmVoiceRequest(string Id, bool Test, int Volume = 30);
