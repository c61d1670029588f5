using System.Globalization;
using System.Text.Json;

namespace Seltatra.Tools;

/// <summary>
/// Reads the official French board. Each kind of post, and its pinned posts, is a separate listing
/// of the same public board API.
/// </summary>
internal static class OfficialNews
{
    const string Site = "https://notices.example";

    internal static string Feed(string kind, bool pinned) =>
        $"{Site}/api/board/{Uri.EscapeDataString(kind)}?lang=fr&pinned={(pinned ? "true" : "false")}&size=20";

    internal static NewsItem[] Parse(ReadOnlyMemory<byte> json, string kind, DateTimeOffset now)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        // A reply without its list is refused, so the caller counts this feed as failed rather than
        // empty.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("items", out JsonElement list)
            || list.ValueKind != JsonValueKind.Array) throw new FormatException("Flux d’annonces officiel non reconnu.");
        List<NewsItem> items = new();
        foreach (JsonElement post in list.EnumerateArray().Take(30))
        {
            if (post.ValueKind != JsonValueKind.Object) continue;
            string? title = CharacterImport.Text(post, "title")?.Trim();
            // The link is rebuilt from the numeric id, so a post can never point off the board.
            // Posts dated after now are dropped, as the fallback feed does.
            if (title is not { Length: > 0 and <= 500 }
                || CharacterImport.Number(post, "id") is not { } number || number <= 0
                || !DateTimeOffset.TryParse(CharacterImport.Text(post, "publishedAt"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out DateTimeOffset published) || published > now) continue;
            items.Add(new(title, $"{Site}/fr/board/{Uri.EscapeDataString(kind)}/{number}", null, published));
        }
        return [.. items.OrderByDescending(i => i.PublishedAt)];
    }
}
