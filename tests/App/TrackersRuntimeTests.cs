using System.Net.Http.Json;
using System.Text.Json;
using Seltatra.Tests.Support;
using Seltatra.Tools;
using static Seltatra.Tests.App.TrackingRuntimeTests;
using static Seltatra.Tests.Combat.CombatBodies;
using static Seltatra.Tests.Tracking.TrackingServiceTests;

namespace Seltatra.Tests.App;

/// <summary>
/// Combat meter, boss alerts and voice, farm, pets, stock, arcana, pantheon and field bosses through
/// the runtime's JSON API, fed a written capture as the stand-in host's --replay feeds it.
/// </summary>
public sealed class TrackersRuntimeTests : IDisposable
{
    // The template of "Boss 1" in the shipped combat-places.json.
    const int BossTemplate = 2300709;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test has its own folder, removed in
    /// Dispose.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("trackers").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    Task<((Task<int> Run, CancellationTokenSource Stop, HttpClient Http) Runtime, TrackingService Service)> Open() =>
        TrackingRuntimeTests.Open(Path.Combine(dir, "data"));

    void Feed(TrackingService service, params byte[][] frames) =>
        Tracking.TrackingServiceTests.Feed(service, new CaptureBuilder().Syn().Frames(frames).Write(Path.Combine(dir, Path.GetRandomFileName())));

    static async Task<JsonElement> Post(HttpClient http, string url, object? body = null)
    {
        var response = await http.PostAsJsonAsync(url, body);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task Combat_meter_shows_a_group_fight_with_a_summon_acts_on_it_and_keeps_it_across_a_restart()
    {
        var (runtime, service) = await Open();
        var http = runtime.Http;
        // Own blow 1000, plus 300 from the summon that Mate spawned, for a total of 1300.
        Feed(service, Identity((byte)Own, "Moi", 1001), F(662, [0, 0, .. Row("Moi", 1), .. Row("Ami", 2, 2)]), F(1165, Seen(Mate, "Ami")), F(16694, Spawn(500, Mate)),
            F(1080, Direct(Own, Monster, 11000001, 1000)), F(1080, Direct(500, Monster, 16000001, 300)));
        var live = await http.GetFromJsonAsync<JsonElement>("api/combat");
        Assert.Equal(("fighting", "group"), (live.GetProperty("state").GetString(), live.GetProperty("group").GetString()));
        // The summon's blow is its owner's.
        var mate = PlayerIn(live.GetProperty("fight"), Mate);
        Assert.Equal(300, mate.GetProperty("damage").GetInt64());
        var id = live.GetProperty("fight").GetProperty("id").GetString();
        // Finishing leaves the meter waiting for the next fight. Pause and resume move between
        // paused and waiting.
        Assert.Equal("waiting", (await Post(http, "api/combat/action", new { action = "finish" })).GetProperty("state").GetString());
        Assert.Equal("paused", (await Post(http, "api/combat/action", new { action = "pause" })).GetProperty("state").GetString());
        Assert.Equal("waiting", (await Post(http, "api/combat/action", new { action = "resume" })).GetProperty("state").GetString());
        // The runtime is stopped before reopening, so the fight must be read back from the data
        // folder.
        await Stop(runtime);

        (runtime, _) = await Open();
        http = runtime.Http;
        Assert.Equal(id, (await http.GetFromJsonAsync<JsonElement>("api/combat")).GetProperty("recent")[0].GetProperty("id").GetString());
        // 1000 + 300 = 1300, and the replay holds the two damage events.
        Assert.Equal(1300, (await http.GetFromJsonAsync<JsonElement>($"api/combat?fight={id}")).GetProperty("fight").GetProperty("totalDamage").GetInt64());
        Assert.Equal(2, (await http.GetFromJsonAsync<JsonElement>($"api/combat/replay?id={id}")).GetProperty("events").GetArrayLength());
        Assert.Equal(0, (await Post(http, "api/combat/action", new { action = "clear-history" })).GetProperty("totalFights").GetInt32());
        await Stop(runtime);
    }

    [Fact]
    public async Task Boss_cast_warns_and_is_spoken_unless_the_alerts_are_off_and_the_voice_test_speaks()
    {
        var sounds = Path.Combine(dir, "sounds");
        // The variable is process-wide. Spoken warnings are counted as the .wav files written to
        // this folder.
        Environment.SetEnvironmentVariable("SELTATRA_SOUND_DIR", sounds);
        int Spoken() => Directory.Exists(sounds) ? Directory.GetFiles(sounds, "*.wav").Length : 0;
        // Polls for up to 100 × 50 ms = 5 s.
        async Task Until(int count) { for (var i = 0; i < 100 && Spoken() < count; i++) await Task.Delay(50); }
        byte[][] fight = [Identity((byte)Own, "Moi", 1001), F(16694, Spawn(Monster, 0, BossTemplate)), F(568, Cast(Monster, Own, 1801000))];
        // Feed runs up to half a second ahead of the capture's pace, so the warning is read once
        // the wall clock has caught up with its frame.
        async Task Raise(TrackingService service) { Feed(service, fight); await Task.Delay(500); }

        var (runtime, service) = await Open();
        var http = runtime.Http;
        // With the alerts off, the warning is still listed but is not spoken.
        await Post(http, "api/preferences", new Dictionary<string, string> { [ToolsRuntime.AlertSettingsKey] = """{"enabled": false}""" });
        await Raise(service);
        var warning = Assert.Single((await http.GetFromJsonAsync<JsonElement>("api/alerts")).GetProperty("warnings").EnumerateArray());
        Assert.Equal(("Boss 1", "Capacité dirigée sur vous"), (warning.GetProperty("boss").GetString(), warning.GetProperty("instruction").GetString()));
        var voice = await http.GetFromJsonAsync<JsonElement>("api/voice");
        // A voice test is queued only when a voice is available.
        Assert.Equal(voice.GetProperty("available").GetBoolean(), (await Post(http, "api/voice", new { id = "", test = true })).GetProperty("queued").GetBoolean());
        if (!voice.GetProperty("available").GetBoolean())
        {
            // Without espeak-ng the stand-in has no French voice, as Windows without one.
            Assert.Equal("Aucune voix française Windows installée.", voice.GetProperty("error").GetString());
            await Stop(runtime);
            return;
        }
        await Until(1);
        // The warning would have been spoken within its 2.5 s; the dispatcher ticks every 250 ms.
        await Task.Delay((int)Math.Max(0, warning.GetProperty("at").GetInt64() + 2500 - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        // Still one file, the voice test, so the warning raised with the alerts off was never
        // spoken.
        Assert.Equal(1, Spoken());
        await Stop(runtime);

        (runtime, service) = await Open();
        http = runtime.Http;
        await Post(http, "api/preferences", new Dictionary<string, string> { [ToolsRuntime.AlertSettingsKey] = """{"enabled": true, "volume": 0.5}""" });
        // The dispatcher only speaks warnings raised after it saw the alerts on.
        await Task.Delay(300);
        await Raise(service);
        // The sound folder is kept across the restart, so two files means the voice test plus this
        // warning.
        await Until(2);
        Assert.Equal(2, Spoken());
        warning = Assert.Single((await http.GetFromJsonAsync<JsonElement>("api/alerts")).GetProperty("warnings").EnumerateArray());
        // Speaking an existing warning by its id answers with that warning's instruction.
        Assert.Equal("Capacité dirigée sur vous", (await Post(http, "api/voice", new { id = warning.GetProperty("id").GetString() })).GetProperty("text").GetString());
        await Stop(runtime);
    }

    [Fact]
    public async Task Farm_session_counts_a_drop_once_started_and_pauses()
    {
        var (runtime, service) = await Open();
        var http = runtime.Http;
        // The session is started before the feed, since a drop counts only once the session has
        // started.
        Assert.True((await Post(http, "api/farm?action=start")).GetProperty("current").GetProperty("running").GetBoolean());
        Feed(service, [Identity(42, "Alice"), .. FarmFrames()]);
        var current = (await http.GetFromJsonAsync<JsonElement>("api/farm")).GetProperty("current");
        Assert.Equal(152000001, Assert.Single(current.GetProperty("items").EnumerateArray()).GetProperty("itemId").GetInt32());
        Assert.False((await Post(http, "api/farm?action=pause")).GetProperty("current").GetProperty("running").GetBoolean());
        await Stop(runtime);
    }

    [Fact]
    public async Task Pets_stock_arcana_pantheon_and_field_bosses_show_what_the_capture_held()
    {
        var (runtime, service) = await Open();
        var http = runtime.Http;
        Feed(service, [PetList(), .. PantheonFrames(), Stock(), ArcanaCard(), Identity(42, "Alice"), BossStatus()]);
        Assert.Equal(5001, (await http.GetFromJsonAsync<JsonElement>("api/pets")).GetProperty("collection").GetProperty("pets")[0].GetProperty("id").GetInt32());
        Assert.Equal(14, (await http.GetFromJsonAsync<JsonElement>("api/inventory")).GetProperty("stock").GetProperty("152000001").GetInt64());
        Assert.Equal("10312345", (await http.GetFromJsonAsync<JsonElement>("api/arcana")).GetProperty("cards")[0].GetProperty("id").GetString());
        Assert.Equal(2, (await http.GetFromJsonAsync<JsonElement>("api/pantheon")).GetProperty("setup").GetProperty("owned").GetArrayLength());
        // Without a server named, the bosses are those of the character's server.
        Assert.Equal(1010, Assert.Single((await http.GetFromJsonAsync<JsonElement>("api/bosses")).GetProperty("readings").EnumerateArray()).GetProperty("map").GetInt32());
        Assert.Contains("\"Parsed\":true", await http.GetStringAsync("api/diagnostics/bosses"));
        // A removed character's pets and pantheon are no longer shown.
        await Post(http, "api/characters/remove", new { key = "1301:Alice" });
        Assert.Empty((await http.GetFromJsonAsync<JsonElement>("api/pets")).GetProperty("collection").GetProperty("pets").EnumerateArray());
        Assert.False((await http.GetFromJsonAsync<JsonElement>("api/pantheon?character=1301:Alice")).GetProperty("found").GetBoolean());
        await Stop(runtime);
    }
}
