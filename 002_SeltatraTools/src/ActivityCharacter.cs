/*
 * Holds the per-character state that the tools track. ActivityDefinition gives one activity's
 * limits and refill settings. ActivityObservation pairs a ticket value with a millisecond
 * timestamp. ActivityCharacter gathers keyed collections of counters, supplies, quests, season
 * missions, command shops and currencies, along with profile fields and optional screen captures.
 */
namespace Seltatra.Tools;

public sealed record ActivityDefinition(
    int Id, string Title, int Maximum, int PremiumMaximum, bool PerServer, bool IsTime, string Group,
    int DailyRefill = 0, int WeeklyRefill = 0, string Mode = "remaining");

public sealed record ActivityObservation(TicketValue Value, long SeenMs);

public sealed class ActivityCharacter
{
    public int ServerId { get; set; }
    public string Key { get; set; } = "";
    public string? Account { get; set; }
    public string Name { get; set; } = "";
    public int CharacterId { get; set; }
    public long CreatedMs { get; set; }
    public bool Archived { get; set; }
    /// <summary>
    /// Every collection starts empty rather than null, so callers can look up or add entries
    /// without a null check first.
    /// </summary>
    public Dictionary<int, ActivityObservation> Counters { get; set; } = [];
    public Dictionary<int, SupplyGroup> Supplies { get; set; } = [];
    public Dictionary<int, QuestObservation> Quests { get; set; } = [];
    public Dictionary<int, SeasonCounter> SeasonMissions { get; set; } = [];
    public Dictionary<int, CommandShop> CommandShops { get; set; } = [];
    public Dictionary<string, CurrencyObservation> Currencies { get; set; } = [];
    public int Level { get; set; }
    public int ClassCode { get; set; }
    public int Faction { get; set; }
    public int ItemLevel { get; set; }
    public string? Legion { get; set; }
    public long LastOnlineMs { get; set; }
    public long ListedMs { get; set; }
    public long SeasonListMs { get; set; }
    public ScreenQuota? ServerOdCraft { get; set; }
    public ScreenQuota? CharacterOdCraft { get; set; }
    public ScreenTimes? AbyssScreen { get; set; }
    public int? JournalActive { get; set; }
    public long JournalSeenMs { get; set; }
}
