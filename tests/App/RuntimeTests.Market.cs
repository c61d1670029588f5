using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Seltatra.Tools;

namespace Seltatra.Tests.App;

// The market and stream relay jobs: the catalogue ships with the program; the relay is mapped as the
// runtime maps it, on an in-process site that answers by path.
public sealed partial class RuntimeTests
{
    [Fact]
    public async Task Market_CatalogueShowsItsRecipes_ServerOutsideTheRangeRefused()
    {
        // Each runtime test gets its own empty data folder, so nothing is read from an earlier
        // run.
        var (run, stop, http) = await Start("--data", Directory.CreateTempSubdirectory().FullName);
        var catalog = await http.GetFromJsonAsync<JsonElement>("api/market/catalog");
        Assert.True(catalog.GetProperty("available").GetBoolean(), catalog.ToString());
        // Two recipes are in the shipped catalogue the runtime reads.
        Assert.Equal(2, catalog.GetProperty("data").GetProperty("recipes").GetArrayLength());
        // GetFromJsonAsync throws on an error status, so this refusal comes back as a success
        // status with an error field.
        var refused = await http.GetFromJsonAsync<JsonElement>("api/market?server=1400&board=world");
        Assert.Equal("Choisissez un serveur élyséen Europe.", refused.GetProperty("error").GetString());
        stop.Cancel();
        await run;
    }

    [Fact]
    public async Task StreamRelay_RewritesPlaylistsToLocalAddresses_PassesSegments_RefusesAdvertisement()
    {
        var site = new Site();
        site["/gql"] = """{"data":{"streamPlaybackAccessToken":{"value":"jeton","signature":"signe"}}}""";
        site["/api/channel/hls/chaine.m3u8"] = "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=800000\nvariant.m3u8";
        site["/api/channel/hls/pub.m3u8"] = "#EXTM3U\n#EXT-X-DATERANGE:ID=\"stitched-ad-1\"\n#EXTINF:2.0,\nseg.ts";
        site["/api/channel/hls/variant.m3u8"] = "#EXTM3U\n#EXTINF:2.0,live\nseg.ts";
        // Segments answer with raw bytes and a video type, unlike the playlists, which are plain
        // text.
        site.Paths["/api/channel/hls/seg.ts"] = _ => new(HttpStatusCode.OK) { Content = new ByteArrayContent([1, 2, 3]) { Headers = { ContentType = new("video/mp2t") } } };
        int port = FreePort();
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));
        await using var app = builder.Build();
        // The relay gets the site's client, so every outside request is answered in process.
        using var relay = new TwitchRelay(site.Client());
        relay.Map(app);
        await app.StartAsync();
        using var http = new HttpClient { BaseAddress = new($"http://127.0.0.1:{port}/") };

        async Task<string> Open(string channel) =>
            (await (await http.PostAsJsonAsync("api/twitch/sessions", new { channel })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("url").GetString()!;
        string master = await http.GetStringAsync(await Open("chaine"));
        // Single requires the master to hold exactly one rewritten local line, the variant.
        string variant = master.Split('\n').Single(l => l.StartsWith("/api/twitch/sessions/"));
        string segment = (await http.GetStringAsync(variant)).Split('\n').Single(l => l.StartsWith("/api/twitch/sessions/"));
        Assert.Equal([1, 2, 3], await http.GetByteArrayAsync(segment));
        // The "pub" playlist carries an ad date range, so opening it answers 409 instead of the
        // playlist.
        Assert.Equal(HttpStatusCode.Conflict, (await http.GetAsync(await Open("pub"))).StatusCode);
        await app.StopAsync();
    }
}
