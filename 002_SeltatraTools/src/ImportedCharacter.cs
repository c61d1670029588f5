/*
 * Positional records hold an imported character, whose arrays of skills, cards and stats sit
 * beside optional gear and wing records.
 */
namespace Seltatra.Tools;

/// <summary>
/// A nullable ItemLevel keeps an absent value apart from zero.
/// </summary>
internal sealed record ImportedGear(
    int Slot,
    string SlotName,
    string Id,
    string Name,
    string Icon,
    string Grade,
    int? ItemLevel,
    int Enchant,
    int Exceed,
    bool Known,
    ImportedArcanaLine[] Skills);

internal sealed record ImportedWing(
    string Id,
    string Name,
    string Icon,
    string Grade,
    int Enchant);

/// <summary>
/// Callers may omit trailing parameters: the completeness flags then read false, gear, wing, image
/// and item level null, and faction "Unknown".
/// </summary>
internal sealed record ImportedCharacter(
    string Name,
    int ServerId,
    string ServerName,
    string ClassId,
    int Level,
    int CombatPower,
    DateTimeOffset ObservedAt,
    ImportedSkill[] Skills,
    ImportedArcana[] Cards,
    ImportedStat[] Stats,
    bool CardsComplete,
    bool DaevaComplete = false,
    bool EquipmentComplete = false,
    ImportedGear[]? Gear = null,
    ImportedWing? Wing = null,
    string? Image = null,
    int? ItemLevel = null,
    string Faction = "Unknown"
);
