/*
 * Value-equal record holding an Npc number, X and Y coordinates, and a Name.
 */
namespace Seltatra.Tools;

internal sealed record FieldBoss(int Npc, double X, double Y, string Name);
