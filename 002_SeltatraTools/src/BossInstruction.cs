namespace Seltatra.Tools;

/// <summary>One premium timer action, ordered by what the player must do next.</summary>
internal sealed record BossInstruction(string Text, string Kind, string Shape = "reference", bool Detailed = false);
