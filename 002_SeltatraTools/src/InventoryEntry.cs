/*
 * Value-type record holding one slot's item, quantity and kind.
 */
namespace Seltatra.Tools;

internal readonly record struct InventoryEntry(
    int Container,
    int Slot,
    int Item,
    long Quantity,
    int Kind);
