/*
 * Immutable records that carry a character import request and the arcana, skills and stats read
 * back for that character.
 */
namespace Seltatra.Tools;

internal sealed record ImportedArcanaLine(string Skill, int Level);

internal sealed record ImportedArcana(string Slot, string Id, int Enchant, ImportedArcanaLine[] Lines, bool EffectsKnown);

internal sealed record CharacterImportRequest(string Name, int ServerId);
internal sealed record ImportedSkill(string Id, int Level, int? Daeva = null, int? Equipment = null);
internal sealed record ImportedStat(string Key, string Name, string Value);
