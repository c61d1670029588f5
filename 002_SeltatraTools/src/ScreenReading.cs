namespace Seltatra.Tools;

/// <summary>
/// What one reading of the game's screen gave; a part left null was not on the screen read, and
/// keeps the character's earlier value.
/// </summary>
public sealed record ScreenReading(ScreenQuota? ServerCraft, ScreenQuota? CharacterCraft, ScreenTimes? Abyss, int? JournalActive);

/// <summary>
/// A weekly quota: what is left of its maximum, when it was seen and where from ("network" when a
/// captured frame gave it).
/// </summary>
public sealed record ScreenQuota(int Remaining, int Maximum, long SeenMs, string Source);

/// <summary>
/// The abyss times read from the screen. Nothing reads their fields yet, so the record only keeps
/// the place the saved characters and the snapshot give it.
/// </summary>
public sealed record ScreenTimes;
