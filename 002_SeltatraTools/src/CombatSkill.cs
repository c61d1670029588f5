/*
 * Immutable record holding a skill's Name and En strings, compared by value.
 */
namespace Seltatra.Tools;
internal sealed record CombatSkill(string Name,string En);
