using System.Text.Json;

namespace Seltatra.Tools;

/// <summary>
/// Strict readers for imported JSON: a value of the wrong kind reads as absent rather than being
/// converted, so "1301" is not a server id and 1301 is not a name.
/// </summary>
internal static class CharacterImport
{
    internal static string? Text(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out JsonElement property)
        && property.ValueKind == JsonValueKind.String ? property.GetString() : null;

    /// <summary>
    /// Only whole numbers within long are read; 1.5 or 1e30 read as absent.
    /// </summary>
    internal static long? Number(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out JsonElement property)
        && property.ValueKind == JsonValueKind.Number && property.TryGetInt64(out long number) ? number : null;
}
