/*
 * Keeps one cached news article for a home feed and refreshes it from a remote JSON list on a time
 * schedule. ReadAsync lets one caller in at a time through a one-slot semaphore, returns the cache
 * while the next attempt is not yet due, and otherwise downloads through ReadPublicAsync and
 * validates through Parse. The article, the stale flag and the next-attempt time are the shared
 * state it updates. A failed refresh leaves the previous article in place, so a snapshot can be
 * both available and stale. Dispose also disposes the HttpClient given to the constructor, so that
 * client is unusable afterward.
 */
using System.Globalization;
using System.Text.Json;

namespace Seltatra.Tools;

internal sealed record NewsItem(
    string Title,
    string Url,
    string? Image,
    DateTimeOffset? PublishedAt);

/// <summary>
/// Available only says whether any article has ever been kept. Stale is true when the latest
/// attempt failed, even if Article still holds an older value.
/// </summary>
internal sealed record NewsSnapshot(
    bool Available,
    bool Stale,
    NewsItem? Article);

// Fetches the latest published article for the home feed. Failures
// keep the last known article and mark it as stale.
internal sealed class HomeNews : IDisposable
{
    internal const string Feed =
        "https://newsfeed.example/api/news?status=published&limit=1";
    private HttpClient client;
    private readonly SemaphoreSlim gate = new(1, 1);
    private NewsItem? article;
    /// <summary>
    /// Starts at the default value, which is earlier than any real time, so the first ReadAsync
    /// always fetches.
    /// </summary>
    private DateTimeOffset nextAttempt;
    private bool stale;

    public HomeNews(HttpClient client) =>
        this.client = client;

    internal async Task<NewsSnapshot> ReadAsync(
        DateTimeOffset? time = null,
        bool force = false)
    {
        await gate.WaitAsync();
        try
        {
            DateTimeOffset now = time ?? DateTimeOffset.UtcNow;
            // force skips the schedule but still waits on the gate, so concurrent forced calls
            // fetch one after another.
            if (!force && now < nextAttempt)
                return new NewsSnapshot(article != null, stale, article);
            // A failure is retried after one minute; a successful
            // response is kept for ten minutes.
            nextAttempt = now.AddMinutes(1);
            try
            {
                // The same token is passed into ReadPublicAsync, so eight seconds bound both the
                // headers and the body read.
                using var timeout = new CancellationTokenSource(
                    TimeSpan.FromSeconds(8));
                ReadOnlyMemory<byte> json = await ReadPublicAsync(
                    client, Feed, timeout.Token);
                // The throw runs before the assignment, so a rejected payload keeps the old
                // article and takes the same stale path as a network error.
                article = Parse(json) ??
                    throw new FormatException("Actualité indisponible.");
                stale = false;
                nextAttempt = now.AddMinutes(10);
            }
            catch (Exception ex) when (
                ex is HttpRequestException or IOException or
                OperationCanceledException or JsonException or
                FormatException)
            {
                // Exception types not listed here reach the caller after the gate is released,
                // with nextAttempt already one minute ahead.
                stale = true;
            }
            return new NewsSnapshot(article != null, stale, article);
        }
        finally
        {
            gate.Release();
        }
    }

    // The body is limited to one megabyte; a larger response is
    // rejected.
    internal static async Task<ReadOnlyMemory<byte>> ReadPublicAsync(
        HttpClient client,
        string url,
        CancellationToken token)
    {
        using HttpResponseMessage response = await client.GetAsync(
            url, HttpCompletionOption.ResponseHeadersRead, token);
        // A non-success status throws HttpRequestException, which ReadAsync treats as a stale
        // failure.
        response.EnsureSuccessStatusCode();
        using Stream body = await response.Content.ReadAsStreamAsync(token);
        // The buffer is one byte larger than the limit, so only an oversized body can fill it. A
        // body of exactly 1,048,576 bytes ends with size 1,048,576 and is accepted.
        byte[] bytes = new byte[1_048_577];
        int size = 0;
        while (size < bytes.Length)
        {
            int read = await body.ReadAsync(
                bytes.AsMemory(size), token);
            if (read == 0) break;
            size += read;
        }
        if (size == bytes.Length)
            throw new FormatException("Flux d’actualité trop volumineux.");
        return bytes.AsMemory(0, size);
    }

    // Accepts only the expected published-article shape. Relative image
    // targets are anchored to the official site; nonstandard schemes,
    // hosts, credentials or ports are discarded rather than rendered.
    internal static NewsItem? Parse(ReadOnlyMemory<byte> json)
    {
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Array ||
            document.RootElement.GetArrayLength() == 0)
            return null;
        JsonElement item = document.RootElement[0];
        if (item.ValueKind != JsonValueKind.Object)
            return null;
        // A missing key or a non-string value such as a number or null counts as absent.
        static string? Text(string key, ref JsonElement item) =>
            item.TryGetProperty(key, out JsonElement value) &&
                value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        string? title = Text("title", ref item)?.Trim();
        string? slug = Text("slug", ref item);
        // Only the title is trimmed; spaces around the slug stay and get escaped into the link.
        if (string.IsNullOrWhiteSpace(title) || title.Length > 240 ||
            string.IsNullOrWhiteSpace(slug) || slug.Length > 300 ||
            Text("status", ref item) != "published") return null;

        // On any rejection the image stays null; the article itself is still returned.
        string? image = null;
        if (Uri.TryCreate(new Uri("https://newsfeed.example/"),
                Text("cover_image", ref item), out Uri? imageUri) &&
            imageUri.Scheme == Uri.UriSchemeHttps &&
            imageUri.Host == "newsfeed.example" && imageUri.IsDefaultPort &&
            string.IsNullOrEmpty(imageUri.UserInfo))
            image = imageUri.AbsoluteUri;
        // A missing or unparseable date leaves PublishedAt null without rejecting the article.
        DateTimeOffset? published =
            DateTimeOffset.TryParse(Text("published_at", ref item),
                CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTimeOffset parsed)
                ? parsed : null;
        // Escaping the slug keeps characters such as & or # from changing the link's query string.
        return new NewsItem(title,
            "https://newsfeed.example/actualite.html?slug=" +
            Uri.EscapeDataString(slug), image, published);
    }

    public void Dispose()
    {
        gate.Dispose();
        client.Dispose();
    }
}
