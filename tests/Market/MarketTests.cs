using System.Net;
using System.Text;
using System.Text.Json;
using Seltatra.Tools;

namespace Seltatra.Tests.Market;

public sealed class MarketTests
{
    sealed class Answer(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
    {
        public List<string> Seen { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        { Seen.Add(request.RequestUri!.ToString()); return Task.FromResult(reply(request)); }
    }

    static HttpResponseMessage Json(string body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    // MarketData.Validate reads serverId through CharacterImport, which takes no value of the wrong kind.
    [Theory]
    [InlineData("1301", 1301L)]
    [InlineData("\"1301\"", null)]
    [InlineData("1301.5", null)]
    [InlineData("null", null)]
    public void ServerIdIsReadStrictly(string serverId, long? expected)
    {
        using JsonDocument board = JsonDocument.Parse($"{{\"serverId\":{serverId}}}");
        Assert.Equal(expected, CharacterImport.Number(board.RootElement, "serverId"));
    }

    [Theory]
    [InlineData("{\"items\":[{\"id\":8,\"title\":\"Épinglé\",\"publishedAt\":\"2026-12-01T10:00:00Z\"}]}", false)]
    [InlineData("[]", true)]
    public async Task NoticesMergeBothFeeds(string pinnedBody, bool stale)
    {
        string unpinned = "{\"items\":[{\"id\":7,\"title\":\" Maintenance \",\"publishedAt\":\"2026-12-02T10:00:00Z\"},"
            + "{\"id\":8,\"title\":\"Épinglé\",\"publishedAt\":\"2026-12-01T10:00:00Z\"},"
            + "{\"id\":9,\"title\":\"Futur\",\"publishedAt\":\"2026-12-31T10:00:00Z\"},"
            + "{\"id\":\"10\",\"title\":\"Id texte\",\"publishedAt\":\"2026-12-01T10:00:00Z\"},"
            + "{\"id\":11,\"title\":\" \",\"publishedAt\":\"2026-12-01T10:00:00Z\"}]}";
        Answer answer = new(request => request.RequestUri!.ToString() == OfficialNews.Feed("notice", false) ? Json(unpinned)
            : request.RequestUri.ToString() == OfficialNews.Feed("notice", true) ? Json(pinnedBody) : Json("", HttpStatusCode.NotFound));
        using ServerStatus status = new(new HttpClient(answer));
        ServerSnapshot snapshot = await status.ReadAsync(DateTimeOffset.Parse("2026-12-10T00:00:00Z"));
        Assert.Equal(["Maintenance", "Épinglé"], snapshot.Announcements.Select(n => n.Title));
        Assert.Equal(stale, snapshot.NoticesStale);
    }

    [Fact]
    public async Task WorldBoardIsCachedAndKeptWhenRefreshFails()
    {
        string roster = "{\"result\":{\"data\":{\"json\":[{\"serverId\":1301,\"region\":\"eu\",\"race\":1,\"world\":false},"
            + "{\"serverId\":9001,\"region\":\"eu\",\"race\":1,\"world\":true},{\"serverId\":9002,\"region\":\"na\",\"race\":1,\"world\":true}]}}}";
        string listings = "{\"result\":{\"data\":[{\"itemId\":5,\"serverId\":9001,\"minPrice\":12.5,\"listings\":3,\"updatedAt\":\""
            + DateTimeOffset.UtcNow.AddMinutes(-10).ToString("O") + "\"}]}}";
        bool down = false;
        Answer answer = new(request => down ? Json("", HttpStatusCode.InternalServerError)
            : request.RequestUri!.AbsolutePath.EndsWith("market.servers") ? Json(roster) : Json(listings));
        using MarketData market = new(new HttpClient(answer));

        MarketResponse first = await market.Quotes(1301, market: "world");
        Assert.True(first.Available && !first.Stale, first.Error);
        Assert.Equal(9001, first.Data!.Value.GetProperty("worldMarketId").GetInt32());
        Assert.Equal("12.5", first.Data.Value.GetProperty("records")[0].GetProperty("price").GetString());
        Assert.Contains("9001", Uri.UnescapeDataString(answer.Seen[^1]));

        Assert.Same(first, await market.Quotes(1301, market: "world"));
        Assert.Equal(2, answer.Seen.Count);

        down = true;
        MarketResponse kept = await market.Quotes(1301, true, "world");
        Assert.True(kept.Available && kept.Stale);
        Assert.Contains("HTTP 500", kept.Error);
        Assert.Equal(first.Data.Value.GetRawText(), kept.Data!.Value.GetRawText());
    }

    [Fact]
    public async Task CharacterImportKeepsTheLastGoodImportAndTellsItsFaction()
    {
        const string Character = "{\"name\":\"Lumen\",\"serverId\":1301,\"serverName\":\"Serveur 1\",\"classId\":\"9\",\"level\":45,\"combatPower\":1200,"
            + "\"skills\":[],\"cards\":[],\"stats\":[],\"cardsComplete\":true,\"faction\":\"Asmodian\"}";
        bool down = false;
        Answer answer = new(request => down ? Json("", HttpStatusCode.BadGateway)
            : request.RequestUri!.AbsolutePath.EndsWith("/1301/lumen", StringComparison.OrdinalIgnoreCase) ? Json(Character) : Json("", HttpStatusCode.NotFound));
        using CharacterImport import = new(new HttpClient(answer));

        Assert.Equal("Choisissez un serveur élyséen Europe.", (await import.Read(new("Lumen", 1400))).Error);
        CharacterImportResult first = await import.Read(new("lumen", 1301));
        Assert.True(first.Available && !first.Stale, first.Error);
        Assert.Equal((45, true), (first.Character!.Level, CharacterImport.Blocks(first.Character)));
        Assert.False(CharacterImport.Blocks(first.Character with { Faction = "Elyos" }));
        Assert.Null(CharacterImport.Blocks(first.Character with { Faction = "Unknown" }));
        // The capture poll answers only when the revision moves, so each change of the block moves it.
        string dir = Directory.CreateTempSubdirectory().FullName;
        using (TrackingService tracking = new(AssetBundle.Prepare(dir), Path.Combine(dir, "data")))
        {
            long before = tracking.Revision;
            tracking.SetImportedFactionBlocked(CharacterImport.Blocks(first.Character)!.Value);
            Assert.True(tracking.FactionBlocked && tracking.Revision > before);
            before = tracking.Revision;
            tracking.SetImportedFactionBlocked(CharacterImport.Blocks(first.Character with { Faction = "Elyos" })!.Value);
            Assert.True(!tracking.FactionBlocked && tracking.Revision > before);
        }
        Assert.Equal("Personnage introuvable sur ce serveur.", (await import.Read(new("Autre", 1301))).Error);

        down = true;
        CharacterImportResult kept = await import.Read(new("Lumen", 1301));
        Assert.True(kept.Available && kept.Stale);
        Assert.Equal(first.Character, kept.Character);
    }

    [Fact]
    public async Task ServerBoardShowsPricesAndKeepsTheLastBoardWhenRefreshFails()
    {
        string items = "{\"total\":1,\"items\":[{\"item_key\":101,\"price\":250,\"listings\":4,\"captured_at\":\""
            + DateTimeOffset.UtcNow.AddMinutes(-5).ToString("O") + "\"}]}";
        bool down = false;
        Answer answer = new(request => down ? Json("", HttpStatusCode.InternalServerError)
            : request.RequestUri!.AbsolutePath == "/api/servers" ? Json("{\"servers\":[{\"region\":\"EU\",\"faction\":\"Elyos\",\"game_server_key\":1301,\"server_id\":7}]}")
            : Json(items));
        using MarketData market = new(new HttpClient(answer));

        MarketResponse first = await market.Quotes(1301);
        Assert.True(first.Available && !first.Stale, first.Error);
        JsonElement quote = first.Data!.Value.GetProperty("quotes")[0];
        Assert.Equal((101, "250"), (quote.GetProperty("itemId").GetInt32(), quote.GetProperty("price").GetString()));
        Assert.Contains("server=7", answer.Seen[^1]);

        down = true;
        MarketResponse kept = await market.Quotes(1301, true);
        Assert.True(kept.Available && kept.Stale);
        Assert.Equal(first.Data.Value.GetRawText(), kept.Data!.Value.GetRawText());
    }

    [Fact]
    public async Task AtlasMapIsSavedAndReadBackStaleWithoutTheSite()
    {
        string data = Directory.CreateTempSubdirectory("atlas").FullName;
        string nodes = "/nodes/World_L_A." + new string('a', 32) + ".raw";
        Answer answer = new(request => request.RequestUri!.AbsolutePath.EndsWith("/version.json")
            ? Json("{\"more\":{\"nodes\":{\"World_L_A\":\"" + nodes + "\"}}}")
            : request.RequestUri.AbsolutePath.EndsWith(nodes) ? new(HttpStatusCode.OK) { Content = new ByteArrayContent([216, 51, 7]) } : Json("", HttpStatusCode.NotFound));
        using (ResourceAtlas atlas = new(data, new HttpClient(answer)))
        {
            AtlasResponse read = await atlas.Read("verteron");
            Assert.True(read.Available && !read.Stale, read.Error);
            Assert.Equal(Convert.ToBase64String(new byte[] { 216, 51, 7 }), read.Bytes);
            await Assert.ThrowsAsync<FormatException>(() => atlas.Read("ailleurs"));
        }
        using ResourceAtlas offline = new(data, new HttpClient(new Answer(_ => Json("", HttpStatusCode.BadGateway))));
        AtlasResponse kept = await offline.Read("verteron", true);
        Assert.True(kept.Available && kept.Stale);
        Assert.Equal("Catalogue conservé hors connexion.", kept.Error);
        Directory.Delete(data, true);
    }

    [Fact]
    public async Task BossFeedReadingsReachTheFieldBossesWithAClockSetFromItsDate()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string feedBody = "{\"format\":1,\"server\":1301,\"updated\":" + now + ",\"bosses\":{\"101001\":{\"confirmed\":true,\"state\":\"up\",\"reportedAt\":" + (now - 60) + "}}}";
        Answer answer = new(request =>
        {
            HttpResponseMessage response = request.RequestUri!.AbsolutePath.EndsWith("/1301.json") ? Json(feedBody) : Json("", HttpStatusCode.NotFound);
            response.Headers.Date = DateTimeOffset.UtcNow;
            return response;
        });
        string dir = Directory.CreateTempSubdirectory("bosses").FullName;
        using BossReferenceClock clock = new(new HttpClient(answer));
        using BossCommunityFeed feed = new(clock, () => 1301, new HttpClient(answer), start: false);
        FieldBossStore bosses = new(AssetBundle.Prepare(dir), Path.Combine(dir, "data"), clock);

        await feed.RefreshAsync(1301);
        JsonElement snapshot = JsonSerializer.SerializeToElement(bosses.Snapshot(1301, clock.UtcNowMs, clock.Synchronized, feed.Snapshot(1301)), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        Assert.True(snapshot.GetProperty("clockSynchronized").GetBoolean());
        Assert.True(snapshot.GetProperty("community").GetProperty("active").GetBoolean());
        JsonElement reading = Assert.Single(snapshot.GetProperty("readings").EnumerateArray());
        Assert.Equal((1010, 1, true), (reading.GetProperty("map").GetInt32(), reading.GetProperty("slot").GetInt32(), reading.GetProperty("alive").GetBoolean()));
        Assert.Null(feed.Snapshot(1302));
        Directory.Delete(dir, true);
    }
}
