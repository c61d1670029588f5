using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Seltatra.Tests.Support;
using Seltatra.Tools;
using static Seltatra.Tests.App.RuntimeTests;
using Seltatra.Tests.Radar;
using static Seltatra.Tests.Radar.Bodies;
using static Seltatra.Tests.Tracking.TrackingServiceTests;

namespace Seltatra.Tests.App;

/// <summary>
/// The capture jobs through the runtime's JSON API, fed as the stand-in host's --replay feeds them:
/// a written capture handed to the running program's TrackingService.
/// </summary>
public sealed class TrackingRuntimeTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("runtime").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>Starts the runtime on <paramref name="data"/> and returns its capture service with it.</summary>
    internal static async Task<((Task<int> Run, CancellationTokenSource Stop, HttpClient Http) Runtime, TrackingService Service)> Open(string data)
    {
        // Continuations run asynchronously so the awaiting test does not resume inline on the
        // runtime's thread that hands over the service. TrySetResult tolerates being called more
        // than once.
        var service = new TaskCompletionSource<TrackingService>(TaskCreationOptions.RunContinuationsAsynchronously);
        var runtime = await Start(s => service.TrySetResult(s), "--data", data);
        return (runtime, await service.Task);
    }

    async Task<(Task<int> Run, CancellationTokenSource Stop, HttpClient Http)> Replay(CaptureBuilder? capture = null)
    {
        // Every replay opens the same data directory, so state saved by one run is what the next
        // run starts from.
        var (runtime, service) = await Open(Path.Combine(dir, "data"));
        // Without a capture the runtime starts with no traffic fed to it.
        if (capture != null) Feed(service, capture.Write(Path.Combine(dir, "capture.pcapng")));
        return runtime;
    }

    internal static async Task Stop((Task<int> Run, CancellationTokenSource Stop, HttpClient Http) runtime)
    {
        // Cancelling is the normal shutdown path, so the run must end with exit code 0.
        runtime.Stop.Cancel();
        Assert.Equal(0, await runtime.Run);
    }

    static async Task<JsonElement> State(HttpClient http) => (await http.GetFromJsonAsync<JsonElement>("api/capture")).GetProperty("state");

    [Fact]
    public async Task Capture_state_polls_by_revision_and_keeps_the_faction_to_Elyos()
    {
        var runtime = await Replay();
        var http = runtime.Http;
        var first = await http.GetFromJsonAsync<JsonElement>("api/capture");
        // Asking with the current revision returns 204 No Content while nothing has changed.
        Assert.Equal(HttpStatusCode.NoContent, (await http.GetAsync($"api/capture?since={first.GetProperty("revision").GetInt64()}")).StatusCode);
        // These machines have no capture driver, as TrackingService reports off Windows.
        var started = await (await http.PostAsJsonAsync("api/capture/start", new { device = "lo" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("npcap_missing", started.GetProperty("capture").GetProperty("status").GetString());
        // A request for the other faction is refused with this exact message.
        Assert.Equal("Seltatra Tools est réservé aux Élyséens.", await Error(await http.PostAsJsonAsync("api/capture/faction", new { faction = "Asmodian" })));
        var north = await (await http.PostAsJsonAsync("api/capture/north", new { north = "+x" })).Content.ReadFromJsonAsync<JsonElement>();
        // After the refused request the faction is still Elyos, and the north setting is applied.
        Assert.Equal(("Elyos", "+x"), (north.GetProperty("faction").GetString(), north.GetProperty("north").GetString()));
        await Stop(runtime);
    }

    [Fact]
    public async Task Radar_shows_players_and_the_shipped_cube_and_exports_its_history()
    {
        var runtime = await Replay(new CaptureBuilder().Syn().Frames(
            Identity(42, "Moi", 1001),
            F(8502, Zone(7, 100000, 100000, 500)),
            F(17718, Bodies.Identity(201, "Ennemi", 2, 3)),
            F(6711, Move(201, 100000, 90000, 600)),
            F(16694, Spawn(300, 9001, 100100, 100000))));
        var snapshot = (await State(runtime.Http)).GetProperty("snapshot");
        Assert.Equal("Ennemi", Assert.Single(snapshot.GetProperty("players").EnumerateArray()).GetProperty("name").GetString());
        Assert.Single(snapshot.GetProperty("cubes").EnumerateArray());
        var csv = await runtime.Http.GetAsync("api/radar/export?format=csv");
        Assert.Equal("radar.csv", csv.Content.Headers.ContentDisposition?.FileName);
        Assert.StartsWith("zone,x,y,z,sightings", await csv.Content.ReadAsStringAsync());
        await Stop(runtime);
    }

    [Fact]
    public async Task Activities_checklist_routines_and_removal_act_and_survive_a_restart()
    {
        var runtime = await Replay(new CaptureBuilder().Syn().Frames(F(2913, [1, 12, 1, 0, 0, 0, 3, 5]), Identity(42, "Lumen", 1001)));
        var http = runtime.Http;
        // The character key is the server number and the name from the identity frame, joined by a
        // colon.
        const string Key = "1001:Lumen";
        Assert.Equal(Key, (await http.GetFromJsonAsync<JsonElement>("api/activities/screen")).GetProperty("owner").GetString());
        var quota = new { remaining = 2, maximum = 4, seenMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), source = "screen" };
        (await http.PostAsJsonAsync("api/activities/screen?character=1001:Autre", new { characterCraft = quota with { remaining = 0 } })).EnsureSuccessStatusCode();
        (await http.PostAsJsonAsync($"api/activities/screen?character={Key}", new { characterCraft = quota })).EnsureSuccessStatusCode();
        // Only the identified character is listed. The screen quota posted for 1001:Autre adds no
        // character.
        var character = Assert.Single((await http.GetFromJsonAsync<JsonElement>("api/activities")).GetProperty("characters").EnumerateArray());
        Assert.Equal(2, character.GetProperty("characterOdCraft").GetProperty("remaining").GetInt32());
        Assert.Equal(3, character.GetProperty("counters")[0].GetProperty("value").GetInt32());
        Assert.Contains("protocolCensus", await http.GetStringAsync("api/activities/diagnostic"));
        (await http.PostAsJsonAsync("api/checklist", new { action = "add", title = "Tâche", group = "daily", character = Key })).EnsureSuccessStatusCode();
        (await http.PostAsJsonAsync("api/routines", new { character = Key, id = "od-character", count = 3 })).EnsureSuccessStatusCode();
        // The posted quota's maximum is 4, so a count of 5 is rejected.
        Assert.Equal("Saisissez une valeur entre 0 et 4.", await Error(await http.PostAsJsonAsync("api/routines", new { character = Key, id = "od-character", count = 5 })));
        await Stop(runtime);

        // After a restart the checklist entry and the routine count are read back from the data
        // directory.
        runtime = await Replay();
        http = runtime.Http;
        Assert.Single((await http.GetFromJsonAsync<JsonElement>($"api/checklist?character={Key}")).EnumerateArray());
        Assert.Equal(3, (await http.GetFromJsonAsync<JsonElement>("api/routines")).GetProperty("values").GetProperty("character:" + Key).GetProperty("od-character").GetProperty("count").GetInt32());
        (await http.PostAsJsonAsync("api/characters/remove", new { key = Key })).EnsureSuccessStatusCode();
        // Once removed, the key is unknown, so a second removal fails.
        Assert.Equal("Personnage inconnu.", await Error(await http.PostAsJsonAsync("api/characters/remove", new { key = Key })));
        await Stop(runtime);

        // A third run shows that the removal itself was persisted.
        runtime = await Replay();
        http = runtime.Http;
        Assert.Empty((await http.GetFromJsonAsync<JsonElement>("api/activities")).GetProperty("characters").EnumerateArray());
        Assert.Empty((await http.GetFromJsonAsync<JsonElement>($"api/checklist?character={Key}")).EnumerateArray());
        Assert.False((await http.GetFromJsonAsync<JsonElement>("api/routines")).GetProperty("values").TryGetProperty("character:" + Key, out _));
        await Stop(runtime);
    }

    [Fact]
    public async Task An_identity_of_the_other_faction_blocks_the_trackers()
    {
        var runtime = await Replay(new CaptureBuilder().Syn().Frames(
            F(13110, Bodies.Identity(42, "Autre", 2, 45)),
            F(2913, [1, 12, 1, 0, 0, 0, 3, 5])));
        // An identity of the other faction sets factionBlocked. The activity frame that follows it
        // creates no character.
        Assert.True((await State(runtime.Http)).GetProperty("factionBlocked").GetBoolean());
        Assert.Empty((await runtime.Http.GetFromJsonAsync<JsonElement>("api/activities")).GetProperty("characters").EnumerateArray());
        await Stop(runtime);
    }
}
