using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Seltatra.Tools;

namespace Seltatra.Tests.App;

// The web service jobs. The runtime's own clients would reach outside hosts, so each class gets an
// in-process site that answers by path, as the web stand-in does.
public sealed partial class RuntimeTests
{
    sealed class Site : HttpMessageHandler
    {
        /// <summary>
        /// Answers are keyed by absolute path alone. The host is ignored, so two sources that share
        /// a path get the same page.
        /// </summary>
        public readonly Dictionary<string, Func<HttpRequestMessage, HttpResponseMessage>> Paths = [];
        public bool Down;
        /// <summary>
        /// Set-only: every later request to the path gets 200 with this same text.
        /// </summary>
        public string this[string path] { set => Paths[path] = _ => new(HttpStatusCode.OK) { Content = new StringContent(value) }; }
        /// <summary>
        /// The handler is not disposed with the client, so one site can serve several clients in
        /// turn, such as an instance and its restart.
        /// </summary>
        public HttpClient Client() => new(this, false);
        /// <summary>
        /// When Down, every request fails as an unreachable host does. Paths with no answer get
        /// 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Down ? throw new HttpRequestException("Hors ligne.")
            : Task.FromResult(Paths.TryGetValue(request.RequestUri!.AbsolutePath, out var answer) ? answer(request) : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    // A body that breaks once its bytes are sent, as a dropped connection does.
    sealed class Cut(byte[] bytes) : MemoryStream(bytes)
    {
        /// <summary>
        /// Reads succeed until the end of the bytes, and then each further read throws instead of
        /// reporting the end of the stream.
        /// </summary>
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default) =>
            Position < Length ? base.ReadAsync(buffer, token) : throw new IOException("Connexion coupée.");
    }

    // A body of unknown length, as a chunked answer has.
    sealed class Unsized(byte[] bytes) : MemoryStream(bytes) { public override bool CanSeek => false; }

    static readonly string[] Classes = ["Gladiator", "Templar", "Assassin", "Ranger", "Sorcerer", "Spiritmaster", "Chanter", "Cleric"];
    /// <summary>
    /// A fixed clock, so the readings' times do not depend on when the test runs.
    /// </summary>
    static readonly DateTimeOffset T0 = DateTimeOffset.Parse("2026-12-10T10:00:00Z");

    [Fact]
    public async Task Update_FindsNewerVersion_DownloadResumesAfterCut_VerifiedButInstallWindowsOnly()
    {
        // The payload is random, so a matching SHA-256 shows that the joined file holds exactly
        // these bytes.
        byte[] payload = RandomNumberGenerator.GetBytes(5000);
        string file = "Seltatra-Tools-0.40.69-2.exe";
        var site = new Site();
        site[SoftwareUpdate.Feed.AbsolutePath] = JsonSerializer.Serialize(new { schemaVersion = 1, version = "0.40.69", build = 2, platform = "windows-x64", file,
            url = new Uri(SoftwareUpdate.Feed, file).AbsoluteUri, size = payload.Length, sha256 = Convert.ToHexString(SHA256.HashData(payload)) });
        List<long> ranges = [];
        site.Paths["/seltatra/" + file] = request =>
        {
            // Every request here must carry a single Range, since the download resumes from what
            // is already on disk.
            int from = (int)request.Headers.Range!.Ranges.Single().From!.Value;
            ranges.Add(from);
            // The first answer breaks after 2000 of the 5000 bytes. Later answers send the rest
            // from the requested offset.
            Stream body = ranges.Count == 1 ? new Cut(payload[..2000]) : new MemoryStream(payload[from..]);
            return new(HttpStatusCode.PartialContent) { Content = new StreamContent(body) };
        };
        try
        {
            using var update = new SoftwareUpdate(site.Client(), "0.40.68", 1);
            Assert.Equal("available", (await update.Check()).Phase);
            update.Download();
            // Polls for up to 100 × 100 ms = 10 s while the download is running.
            for (int i = 0; i < 100 && update.Status.Phase == "downloading"; i++) await Task.Delay(100);
            Assert.Equal("ready", update.Status.Phase);
            // Two requests: one from 0, and one resuming at 2000, the bytes kept from the cut
            // answer.
            Assert.Equal([0L, 2000L], ranges);
            Assert.False(update.Status.CanInstall);
            Assert.Equal("L’installation est disponible sur Windows.", Assert.Throws<InvalidOperationException>(() => update.Install([])).Message);
        }
        finally { if (Directory.Exists(UpdateInstaller.StageRoot)) Directory.Delete(UpdateInstaller.StageRoot, true); }
    }

    [Fact]
    public async Task UpdateTransfer_OfUnknownSize_ReadsTheWholeBodyOverAnInterruptedFile()
    {
        byte[] payload = RandomNumberGenerator.GetBytes(3000);
        var site = new Site();
        site.Paths["/seltatra/f"] = _ => new(HttpStatusCode.OK) { Content = new StreamContent(new Unsized(payload)) };
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "f");
        // The file already holds 1000 bytes. With no size known, the whole body is written over
        // it, so the file ends at 3000 bytes, not 4000.
        File.WriteAllBytes(path, payload[..1000]);
        // Bounds the transfer at 10 s, so a transfer that does not end fails the test instead of
        // hanging.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await UpdateTransfer.Fetch(site.Client(), new(SoftwareUpdate.Feed, "f"), path, 0, _ => { }, stop.Token);
        Assert.Equal(payload, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task Status_PlayersAndEuropeLoads_KeptStaleWithMessagesWhenSourcesFail()
    {
        var site = new Site();
        site[new Uri(ServerStatus.Feed).AbsolutePath] = "{\"response\":{\"result\":1,\"player_count\":1234}}";
        byte[] reading = JsonSerializer.SerializeToUtf8Bytes(new { regions = new[] { new { code = "EU", servers = new[] { new { serverId = 1301, name = "Serveur 1", faction = "Elyos", load = 0.42 } } } } });
        // The feed's own format: the reading in Base64, reversed, at the index that payload names.
        string payload = new(Convert.ToBase64String(reading).Reverse().ToArray());
        site[new Uri(EuropeStatus.Feed).AbsolutePath] = JsonSerializer.Serialize(new { nodes = new[] { new { data = new object[] { new { payload = 1 }, payload } } } });
        using var status = new ServerStatus(site.Client(), Directory.CreateTempSubdirectory().FullName);
        ServerSnapshot first = await status.ReadAsync(T0);
        Assert.Equal(1234, first.Steam!.Players);
        Assert.Equal(0.42, first.Europe!.Region!.Value.GetProperty("servers")[0].GetProperty("load").GetDouble());

        site.Down = true;
        // Ninety seconds later, with both sources failing, the last readings come back unchanged,
        // marked stale and with a message each.
        ServerSnapshot later = await status.ReadAsync(T0.AddSeconds(90));
        Assert.True(later.SteamStale);
        Assert.Equal(first.Steam, later.Steam);
        Assert.Equal("Le compteur Steam ne répond pas. Le dernier relevé reste affiché avec sa date.", later.SteamError);
        Assert.True(later.Europe!.Stale);
        Assert.StartsWith("Relevé Europe indisponible : connexion HTTPS impossible", later.Europe.Error);
        Assert.Equal(first.Europe.Region.Value.GetRawText(), later.Europe.Region!.Value.GetRawText());
    }

    [Fact]
    public async Task News_FirstFailureUnavailable_ThenArticle_KeptStaleWhenRefreshFails()
    {
        var site = new Site { Down = true };
        site[new Uri(HomeNews.Feed).AbsolutePath] = "[{\"title\":\"Nouvelle 1\",\"slug\":\"nouvelle-1\",\"status\":\"published\",\"published_at\":\"2026-12-01T10:00:00Z\"}]";
        using var news = new HomeNews(site.Client());
        // With nothing read yet, the first failure has no article to keep.
        Assert.Equal(new NewsSnapshot(false, true, null), await news.ReadAsync(T0));
        site.Down = false;
        NewsSnapshot read = await news.ReadAsync(T0.AddMinutes(2));
        Assert.Equal("Nouvelle 1", read.Article!.Title);
        Assert.False(read.Stale);
        site.Down = true;
        // The forced read goes to the site while it is down, so the last article comes back marked
        // stale.
        Assert.Equal(read with { Stale = true }, await news.ReadAsync(T0.AddMinutes(3), force: true));
    }

    [Fact]
    public async Task Legion_ReadsMembers_CacheShownStaleWhenSiteFails_NothingWithoutIt()
    {
        string data = Directory.CreateTempSubdirectory().FullName;
        var site = new Site();
        // The page writes the power as "12 345" and the gain with a Unicode minus. They must read
        // as 12345 and -7.
        site[new Uri(RipLegion.Feed).AbsolutePath] = "<h1>RIP</h1><p class=\"guild-facts\"><span>1 membres vus</span></p><ul><li class=\"rk\">"
            + "<a href=\"/fr/eu/nezekan/Membre\">Membre</a><span class=\"sub\">Clerc</span><span class=\"v lv\">45</span>"
            + "<span class=\"v cp\">12 345</span><span class=\"v il\">500</span><span class=\"v gain down\">−7</span></li></ul>";
        // The first instance is disposed before the restart, so the kept list has to come from the
        // data folder and not from memory.
        using (var legion = new RipLegion(site.Client(), data))
            Assert.Equal([new LegionMember("Membre", "Clerc", 45, 12345, 500, -7)], (await legion.ReadAsync()).Members);

        site.Down = true;
        using var restarted = new RipLegion(site.Client(), data);
        LegionSnapshot kept = await restarted.ReadAsync();
        Assert.True(kept.Available && kept.Stale);
        Assert.EndsWith("La dernière liste reçue est conservée.", kept.Error);
        Assert.Equal("Membre", kept.Members.Single().Name);
        // A different, empty folder has no kept list, so a failure leaves nothing available.
        using var empty = new RipLegion(site.Client(), Directory.CreateTempSubdirectory().FullName);
        Assert.False((await empty.ReadAsync()).Available);
    }

    [Fact]
    public async Task Population_ShippedCatalogServer_ReadsAveragesAndHistory_FirstFailureGivesError()
    {
        string data = Directory.CreateTempSubdirectory().FullName;
        var site = new Site();
        // Both sources share this path (only their hosts differ), so one page holds both readings.
        site["/servers/eu/serveur-1"] = "<p>Characters with 50,000 combat power or more</p><a href=\"/rank?region=eu&amp;server=serveur-1&amp;class=cleric\">Classes</a>"
            + "<table><tr><th>Class</th><th>Characters</th><th>Avg. CP</th><th>Avg. Item Lv</th><th>Strongest character</th></tr>"
            + string.Concat(Classes.Select((c, i) => $"<tr><td>{c}</td><td>{10 + i}</td><td>{60000 + i}</td><td>1500</td><td>Personnage</td></tr>")) + "</table>"
            + "<section class=\"sv-hist\"><i title=\"Dec 1, 2026: 1,200\"></i><i title=\"Dec 2, 2026: 1,250\"></i></section>";
        // The catalogue is the shipped one, copied into the data folder, and it gives server 1301
        // its Elyos faction.
        using var population = new PopulationMetrics(data, Path.Combine(AssetBundle.Prepare(data), "config", "server-catalog.json"), site.Client());
        JsonObject server = await population.ReadAsync("1301");
        Assert.False(server["stale"]!.GetValue<bool>());
        Assert.Equal("Elyos", server["faction"]!.GetValue<string>());
        Assert.Equal(60000, server["data"]!["rows"]![0]!["cp"]!.GetValue<double>());
        Assert.Equal(1250, server["history"]![1]!["count"]!.GetValue<long>());

        // No page on the site matches the Europe scope, so its first read has no data to keep.
        JsonObject europe = await population.ReadAsync("eu");
        Assert.Equal("Une partie des statistiques est indisponible ; derniers relevés conservés.", europe["error"]!.GetValue<string>());
        Assert.Null(europe["data"]);
    }

    [Fact]
    public async Task Population_UnknownScopeRefusedByTheRoute()
    {
        var (run, stop, http) = await Start("--data", Directory.CreateTempSubdirectory().FullName);
        Assert.Equal("Périmètre invalide.", await Error(await http.GetAsync("api/population/9999")));
        stop.Cancel();
        await run;
    }

    [Fact]
    public async Task Analytics_FirstFailureGivesError_ThenCensusRead()
    {
        string data = Directory.CreateTempSubdirectory().FullName;
        // Every class counts 100, keyed by its lower-case name.
        string counts = "{" + string.Join(",", Classes.Select(c => $"\"{c.ToLowerInvariant()}\":100")) + "}";
        var site = new Site { Down = true };
        // Doubled braces are literal braces in the interpolated string.
        site["/population"] = $"<p>2026-12-01</p><script id=\"pop-cls-data\">{{\"servers\":[{{\"r\":\"eu\",\"name\":\"Serveur 1\",\"n\":{counts},\"n45\":{counts}}}]}}</script>";
        // The failing instance and the later one share a data folder, but the failure leaves
        // nothing there for the second to show.
        using (var down = new ServerAnalytics(data, site.Client()))
        {
            JsonObject failed = await down.ReadAsync("population");
            Assert.Equal("Source temporairement indisponible. Les dernières données valides sont conservées.", failed["error"]!.GetValue<string>());
            Assert.Null(failed["data"]);
        }
        site.Down = false;
        using var analytics = new ServerAnalytics(data, site.Client());
        JsonObject read = await analytics.ReadAsync("population");
        Assert.Equal("Serveur 1", read["data"]!["servers"]![0]!["name"]!.GetValue<string>());
        Assert.Equal("2026-12-01", read["data"]!["sourceDate"]!.GetValue<string>());
    }
}
