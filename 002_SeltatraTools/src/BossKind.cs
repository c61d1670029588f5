namespace Seltatra.Tools;

/// <summary>
/// Map ids of the boss groups readings come from. The shared feed keys its bosses as map × 100 +
/// slot, the same encoding as the status frame, and accepts only keys of map 1010; its readings use
/// this id so they meet the local ones of the same map under one (Map, Slot) in FieldBossStore.
/// </summary>
internal static class BossKind
{
    internal const int Field = 1010;
}
