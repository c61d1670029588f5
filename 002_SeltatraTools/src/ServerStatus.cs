/*
 * Gathers the Steam player count, official announcements and a European status reading into one
 * immutable snapshot. ReadAsync lets one caller in at a time, then runs the three reads in
 * parallel. Each read throttles itself with its own next-allowed time, so calls inside that window
 * reuse the cached fields. A failed fetch keeps the previous values and sets a stale flag and a
 * French message. Notices merge two variants of one feed and fall back to Steam's announcement
 * feed when neither yields items.
 */
using System.Text.Json;

namespace Seltatra.Tools;

/// <summary>
/// Immutable result of one ReadAsync call: cached values plus stale flags and messages; Europe
/// stays null when the caller omits it.
/// </summary>
internal sealed record ServerSnapshot(
    SteamReading? Steam, bool SteamStale, string SteamError,
    NewsItem[] Announcements, bool NoticesStale, string? NoticesError,
    string NoticeSource, DateTimeOffset? NoticesAt, EuropeSnapshot? Europe = null);

internal sealed class ServerStatus(HttpClient client, string? directory = null) : IDisposable
{
    private HttpClient http = client;
    internal const string Feed = "https://api.steampowered.com/ISteamUserStats/GetNumberOfCurrentPlayers/v1/?appid=3393110";
    internal const string NewsFeed = "https://api.steampowered.com/ISteamNews/GetNewsForApp/v2/?appid=3393110&count=20&maxlength=0&feeds=steam_community_announcements";
    private readonly EuropeStatus europe = new(client, directory);
    private readonly SemaphoreSlim gate = new(1, 1);
    private DateTimeOffset nextSteam, nextNotices;
    private SteamReading? steam;
    private bool steamStale, noticesStale;
    private string? steamError, noticesError;
    private NewsItem[] announcements = [];
    private DateTimeOffset? noticesAt;
    private string noticeSource = "NCSOFT · Global FR";

    /// <summary>
    /// The Steam reading counts as stale after a failure or when it is over two minutes old. For
    /// example, a reading observed 150 seconds before now is flagged even though the last fetch
    /// succeeded.
    /// </summary>
    internal async Task<ServerSnapshot> ReadAsync(DateTimeOffset? time = null, bool force = false)
    {
        // The cached fields are written by ReadSteam and ReadNotices, so overlapping callers wait
        // here rather than interleaving updates.
        await gate.WaitAsync();
        try
        {
            var now = time ?? DateTimeOffset.UtcNow;
            var eu = europe.ReadAsync(now, force);
            await Task.WhenAll(ReadSteam(now), ReadNotices(now), eu);
            return new ServerSnapshot(steam,
                steamStale || steam is not null && now - steam.ObservedAt > TimeSpan.FromMinutes(2),
                steamError, announcements, noticesStale, noticesError, noticeSource, noticesAt, await eu);
        }
        finally { gate.Release(); }
    }

    private async Task ReadSteam(DateTimeOffset now)
    {
        // The next-allowed time moves forward before the fetch, so a failure also waits the full
        // 60 seconds before retrying.
        if (now < nextSteam) return; nextSteam = now.AddSeconds(60);
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            steam = ParseSteam(await HomeNews.ReadPublicAsync(http, Feed, timeout.Token), now);
            steamStale = false; steamError = null;
        }
        catch (Exception ex) when (FetchError(ex))
        {
            steamStale = true; steamError = "Le compteur Steam ne répond pas. Le dernier relevé reste affiché avec sa date.";
        }
    }

    private async Task ReadNotices(DateTimeOffset now)
    {
        if (now < nextNotices) return;
        nextNotices = now.AddMinutes(5);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        // Unpinned and pinned notices are fetched together under one shared 8-second token. A
        // failure in one becomes an empty, not-ok result rather than failing both.
        var results = await Task.WhenAll(new[] { false, true }.Select(async pinned =>
        {
            try { return (Ok: true, Items: OfficialNews.Parse(await HomeNews.ReadPublicAsync(http, OfficialNews.Feed("notice", pinned), timeout.Token), "notice", now)); }
            catch (Exception ex) when (FetchError(ex)) { return (Ok: false, Items: Array.Empty<NewsItem>()); }
        }));
        // Duplicates across the two lists are removed by URL, and only the newest 20 are kept.
        var merged = results.Where(r => r.Ok).SelectMany(r => r.Items).DistinctBy(n => n.Url)
            .OrderByDescending(n => n.PublishedAt).Take(20).ToArray();
        // The primary source is used only if at least one fetch succeeded and something survived
        // the merge. Otherwise control falls through to the Steam fallback.
        if (results.Any(r => r.Ok) && merged.Length > 0)
        {
            announcements = merged;
            noticesStale = results.Any(r => !r.Ok);
            noticesError = noticesStale ? "Une rubrique NCSoft n’a pas répondu." : null;
            noticeSource = "NCSOFT · Global FR";
            noticesAt = now;
            return;
        }
        try
        {
            using var fallback = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var items = ParseNews(await HomeNews.ReadPublicAsync(http, NewsFeed, fallback.Token), now);
            // An empty fallback is treated as a failure, so the catch below marks notices stale.
            if (items.Length == 0) throw new FormatException("Aucune annonce reçue.");
            announcements = items; noticesAt = now; noticeSource = "NCSOFT · annonces Steam";
            noticesStale = false; noticesError = "Flux NCSoft FR indisponible : annonces officielles Steam affichées.";
        }
        catch (Exception ex) when (FetchError(ex))
        {
            noticesStale = true;
            noticesError = "Les annonces officielles ne répondent pas. Les dernières publications reçues restent consultables.";
            // After a full failure, the retry comes after one minute instead of five.
            nextNotices = now.AddMinutes(1);
        }
    }

    /// <summary>
    /// Only these exception types are treated as fetch failures; any other exception propagates out
    /// of ReadAsync.
    /// </summary>
    private static bool FetchError(Exception ex) => ex is HttpRequestException or IOException
        or OperationCanceledException or JsonException or FormatException or InvalidOperationException or KeyNotFoundException;

    internal static SteamReading ParseSteam(ReadOnlyMemory<byte> bytes, DateTimeOffset now)
    {
        using var document = JsonDocument.Parse(bytes);
        var response = document.RootElement.GetProperty("response");
        // The result must equal 1 and the count must lie between 0 and 100,000,000 inclusive;
        // anything else raises FormatException, which FetchError accepts.
        if (response.GetProperty("result").GetInt32() != 1 || !response.GetProperty("player_count").TryGetInt32(out var count) || count is < 0 or > 100_000_000) throw new FormatException("Compteur Steam invalide.");
        return new(count, now);
    }

    internal static NewsItem[] ParseNews(ReadOnlyMemory<byte> bytes, DateTimeOffset now)
    {
        using var document = JsonDocument.Parse(bytes);
        var root = document.RootElement.GetProperty("appnews");
        if (root.GetProperty("appid").GetInt32() != 3393110) throw new FormatException("Jeu Steam incorrect.");
        var items = new List<NewsItem>();
        var news = root.GetProperty("newsitems");
        // At most the first 30 entries are examined, whatever the feed returns.
        foreach (var item in news.EnumerateArray().Take(30))
        {
            if (item.GetProperty("feedname").GetString() != "steam_community_announcements") continue;
            var title = item.GetProperty("title").GetString(); var url = item.GetProperty("url").GetString();
            // Entries are skipped unless the title is 1 to 500 characters and the URL is absolute
            // https on one of the two Steam hosts, with the default port and no user info.
            if (title is not { Length: > 0 and <= 500 } || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host is not ("store.steampowered.com" or "steamcommunity.com") || !uri.IsDefaultPort || uri.UserInfo.Length > 0) continue;
            var date = DateTimeOffset.FromUnixTimeSeconds(item.GetProperty("date").GetInt64());
            // Items dated after now are dropped.
            if (date <= now) items.Add(new(title, uri.AbsoluteUri, null, date));
        }
        return [.. items.OrderByDescending(i => i.PublishedAt)];
    }

    /// <summary>
    /// Disposes the HttpClient passed to the constructor, so the caller should not use it
    /// afterwards.
    /// </summary>
    public void Dispose() { http.Dispose(); gate.Dispose(); }
}

internal sealed record UpdateManifest(int SchemaVersion, string Version, int Build, string Platform, string File, string Url, long Size, string Sha256, string Channel = "beta");
