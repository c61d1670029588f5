// Stands in for the live-stream service, from streams.json: the access-token query (POST /gql), the
// signed master playlist under /api/channel/hls/, each variant's live playlist and its segments (the
// data folder's files, in turn). A channel marked "advertisement" gets its segments inside a
// stitched-ad date range, which the relay refuses.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Seltatra.Tools.WebServices;

internal static class Streams
{
    /// <summary>Signs the access tokens of this run; a master playlist is served only for a token signed here.</summary>
    static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);

    internal static void Map(WebApplication app, Data data)
    {
        app.MapPost("/gql", async (HttpRequest request) =>
        {
            string login = ((string?)(await JsonNode.ParseAsync(request.Body))?["variables"]?["login"] ?? "").ToLowerInvariant();
            string token = JsonSerializer.Serialize(new { channel = login, expires = Data.Now + 3600 });
            return data.Use("streams.json", streams => new { data = new { streamPlaybackAccessToken = streams[login] is null ? null : new { value = token, signature = Sign(token) } } });
        });
        // Addresses in the playlists are relative, so they stay on the host the master was asked from.
        app.MapGet("/api/channel/hls/{channel}.m3u8", (string channel, string sig, string token) => data.Use("streams.json", streams =>
            streams[channel] is not JsonObject stream ? null
            : sig != Sign(token) || JsonNode.Parse(token) is not { } grant || (string?)grant["channel"] != channel || (long)grant["expires"]! < Data.Now ? Results.StatusCode(403)
            : Playlist("#EXTM3U\n" + string.Concat(stream["variants"]!.AsObject().Select(v =>
                $"#EXT-X-STREAM-INF:BANDWIDTH={v.Value},CODECS=\"avc1.4d401f,mp4a.40.2\"\n{channel}/{v.Key}.m3u8\n")))));
        // A live window of the three newest segments; numbers follow the clock, so each refresh moves on.
        app.MapGet("/api/channel/hls/{channel}/{variant}.m3u8", (string channel, string variant) => data.Use("streams.json", streams =>
        {
            if (streams[channel] is not JsonObject stream || stream["variants"]?[variant] is null) return null;
            int seconds = (int?)stream["seconds"] ?? 2;
            long first = Data.Now / seconds - 3;
            var text = new StringBuilder($"#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:{seconds}\n#EXT-X-MEDIA-SEQUENCE:{first}\n");
            if ((bool?)stream["advertisement"] == true)
                text.Append($"#EXT-X-DATERANGE:ID=\"stitched-ad-{first}\",START-DATE=\"{At(first, seconds):O}\",DURATION={3 * seconds}.000\n");
            for (long n = first; n < first + 3; n++)
                text.Append($"#EXT-X-PROGRAM-DATE-TIME:{At(n, seconds):O}\n#EXTINF:{seconds}.000,live\n{variant}/{n}.ts\n");
            return Playlist(text.ToString());
        }));
        app.MapGet("/api/channel/hls/{channel}/{variant}/{number}.ts", (string channel, string variant, long number) => data.Use("streams.json", streams =>
            streams[channel] is JsonObject stream && stream["variants"]?[variant] is not null && stream["segments"] is JsonArray { Count: > 0 } files
                && data.Path((string)files[(int)(number % files.Count)]!) is var path && File.Exists(path)
                ? Results.File(path, "video/mp2t", enableRangeProcessing: true) : null));
    }

    static string Sign(string token) => Convert.ToHexStringLower(HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(token)));
    static DateTimeOffset At(long number, int seconds) => DateTimeOffset.FromUnixTimeSeconds(number * seconds);
    static IResult Playlist(string text) => Results.Text(text, "application/vnd.apple.mpegurl");
}
