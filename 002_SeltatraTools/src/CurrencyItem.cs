namespace Seltatra.Tools;

// Currency items taken from inventory and container updates, and their changes.
public readonly record struct CurrencyItem(long ItemKey, int ItemId, long Count, int Container);
/// <summary>
/// Reason bytes default to zero when a change does not supply one.
/// </summary>
public readonly record struct CurrencyItemChange(ItemChangeType Type, CurrencyItem Item,
    byte IncreaseReason = 0, byte DecreaseReason = 0, byte UpdateReason = 0);
