using System.Text.Json;

namespace Seltatra.Tools;

internal sealed record PetProgress(int Id, int Level, int Progress);
internal sealed record PetReading(string Kind, PetProgress[] Values);

/// <summary>
/// Pets are keyed by id; Key and Name start empty rather than null.
/// </summary>
internal sealed class PetCharacter
{
    public Dictionary<int, PetProgress> Pets { get; set; } = [];
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public int Server { get; set; }
    public string? Scope { get; set; }
    public long SeenMs { get; set; }
    public bool Complete { get; set; }
}
