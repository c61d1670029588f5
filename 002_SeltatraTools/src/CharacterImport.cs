using System.Text.Json;

namespace Seltatra.Tools;

/// <summary>
/// Imports a character from the character service. Its strict readers serve every imported JSON:
/// a value of the wrong kind reads as absent rather than being converted, so "1301" is not a server
/// id and 1301 is not a name.
/// </summary>
internal sealed class CharacterImport(HttpClient? http = null) : IDisposable
{
    const string Service = "https://characters.example/api/characters/";
    readonly HttpClient client = http ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };
    readonly SemaphoreSlim gate = new(1, 1);
    readonly Dictionary<(int, string), CharacterImportResult> last = new();

    /// <summary>
    /// A failed import returns the last good one for the same character marked stale; only a
    /// character never imported gets a plain failure.
    /// </summary>
    internal async Task<CharacterImportResult> Read(CharacterImportRequest request)
    {
        string name = request.Name?.Trim() ?? "";
        if (name.Length == 0) return new(false, false, null, "Saisissez le nom du personnage.");
        if (!MarketData.ValidServer(request.ServerId)) return new(false, false, null, "Choisissez un serveur élyséen Europe.");
        var key = (request.ServerId, name.ToLowerInvariant());
        await gate.WaitAsync();
        try
        {
            using var response = await client.GetAsync(Service + request.ServerId + "/" + Uri.EscapeDataString(name));
            response.EnsureSuccessStatusCode();
            using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync());
            JsonElement root = document.RootElement;
            // The answer must be the character asked for, read with the strict readers.
            if (!string.Equals(Text(root, "name"), name, StringComparison.OrdinalIgnoreCase) || Number(root, "serverId") != request.ServerId)
                throw new FormatException("Le personnage reçu ne correspond pas à la demande.");
            ImportedCharacter character = root.Deserialize<ImportedCharacter>(new JsonSerializerOptions(JsonSerializerDefaults.Web))
                ?? throw new FormatException("Personnage illisible.");
            CharacterImportResult fresh = new(true, false, character with { ObservedAt = DateTimeOffset.UtcNow }, null);
            last[key] = fresh;
            return fresh;
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or JsonException or FormatException or NotSupportedException)
        {
            string error = exception is HttpRequestException { StatusCode: System.Net.HttpStatusCode.NotFound }
                ? "Personnage introuvable sur ce serveur."
                : "Import du personnage indisponible. Réessayez dans quelques instants.";
            return last.TryGetValue(key, out var kept) ? kept with { Stale = true, Error = error } : new(false, false, null, error);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// The imported faction's effect on the trackers: another faction than Elyos blocks them, Elyos
    /// lifts the block and Unknown changes nothing, as for a captured identity.
    /// </summary>
    internal static bool? Blocks(ImportedCharacter character) => character.Faction switch { "Elyos" => false, "Unknown" => null, _ => true };

    public void Dispose() { client.Dispose(); gate.Dispose(); }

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
