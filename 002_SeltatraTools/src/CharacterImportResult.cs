/*
 * Bundles two flags with an optional character and optional error text.
 */
namespace Seltatra.Tools;

/// <summary>
/// Compared by value, as records are.
/// </summary>
internal sealed record CharacterImportResult(
    bool Available,
    bool Stale,
    ImportedCharacter? Character,
    string? Error);
