using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Seltatra.Tools;

namespace Seltatra.Tests.App;

// One class (with RuntimeTests.Web.cs), so the tests that start the runtime or stage an update never
// share the default data folder at once.
public sealed partial class RuntimeTests
{
    /// <summary>
    /// The port is released before the runtime binds it, so another process could take it in
    /// between.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    internal static Task<(Task<int> Run, CancellationTokenSource Stop, HttpClient Http)> Start(params string[] extra) => Start(null, extra);

    /// <summary>Starts the runtime on a free port; <paramref name="onTracking"/> gets its capture service.</summary>
    internal static async Task<(Task<int> Run, CancellationTokenSource Stop, HttpClient Http)> Start(Action<TrackingService>? onTracking, params string[] extra)
    {
        var port = FreePort();
        // Continuations run asynchronously, so setting the result from the runtime's callback
        // never runs the test's code on the runtime's thread.
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var stop = new CancellationTokenSource();
        var run = ToolsRuntime.RunAsync(["--port", port.ToString(), .. extra], stop.Token, () => ready.TrySetResult(), m => ready.TrySetException(new Exception(m)), onTracking);
        // Whichever ends first: listening, or the runtime returning early with an exit code.
        await Task.WhenAny(ready.Task, run);
        if (!ready.Task.IsCompleted) throw new Exception("Arrêt avant l’écoute : " + await run);
        // Rethrows the error the runtime reported through its error callback.
        await ready.Task;
        return (run, stop, new HttpClient { BaseAddress = new($"http://127.0.0.1:{port}/") });
    }

    internal static async Task<string?> Error(HttpResponseMessage response)
    {
        // An error answer must be a 400 before its error field is read.
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString();
    }

    [Fact]
    public async Task Start_MovesLegacyFileIntoDefaultFolder_AnswersVersionAndServesPage()
    {
        var exe = AppContext.BaseDirectory;
        var save = PortableData.DefaultDirectory(exe);
        var legacy = Path.Combine(exe, "preferences.json");
        // Removing the default folder first makes the runtime move the legacy file into a new
        // folder.
        if (Directory.Exists(save)) Directory.Delete(save, true);
        File.WriteAllText(legacy, "{\"k\":\"legacy\"}");
        try
        {
            var (run, stop, http) = await Start();
            var version = await http.GetFromJsonAsync<JsonElement>("api/version");
            Assert.Equal(SoftwareUpdate.Version, version.GetProperty("version").GetString());
            Assert.Equal(SoftwareUpdate.Build, version.GetProperty("releaseBuild").GetInt32());
            Assert.Contains("id=\"preferences\"", await http.GetStringAsync("/"));
            Assert.Equal("legacy", (await http.GetFromJsonAsync<Dictionary<string, string>>("api/preferences"))!["k"]);
            // The legacy file is moved, not copied.
            Assert.False(File.Exists(legacy));
            stop.Cancel();
            // Cancelling the token ends the runtime with exit code 0.
            Assert.Equal(0, await run);
        }
        finally
        {
            File.Delete(legacy);
            if (Directory.Exists(save)) Directory.Delete(save, true);
        }
    }

    [Fact]
    public async Task Preferences_KeptAcrossRestart_OversizedRefusedWithMessage()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        var (run, stop, http) = await Start("--data", data);
        (await http.PostAsJsonAsync("api/preferences", new Dictionary<string, string> { ["seltatra-tools-theme"] = "sombre" })).EnsureSuccessStatusCode();
        // The documented example: 150,000 characters of timers is over that key's cap.
        var refused = await http.PostAsJsonAsync("api/preferences", new Dictionary<string, string> { ["seltatra-tools-timers"] = new string('x', 150_000) });
        Assert.Equal("Préférences trop volumineuses.", await Error(refused));
        stop.Cancel();
        await run;
        (run, stop, http) = await Start("--data", data);
        Assert.Equal(new Dictionary<string, string> { ["seltatra-tools-theme"] = "sombre" }, await http.GetFromJsonAsync<Dictionary<string, string>>("api/preferences"));
        stop.Cancel();
        await run;
    }

    [Fact]
    public async Task Update_StatusIdle_InstallBeforeDownloadRefusedWithMessage()
    {
        var (run, stop, http) = await Start("--data", Directory.CreateTempSubdirectory().FullName);
        Assert.Equal("idle", (await http.GetFromJsonAsync<JsonElement>("api/update")).GetProperty("phase").GetString());
        Assert.Equal("Téléchargez d’abord la mise à jour.", await Error(await http.PostAsync("api/update/install", null)));
        stop.Cancel();
        await run;
    }

    [Fact]
    public async Task PortTaken_ReportedThroughOnError_ExitCodeOne()
    {
        var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        try
        {
            string? error = null;
            // A taken port is reported through the error callback and exit code 1, not as an
            // exception.
            var code = await ToolsRuntime.RunAsync(["--port", ((IPEndPoint)taken.LocalEndpoint).Port.ToString(), "--data", Directory.CreateTempSubdirectory().FullName],
                CancellationToken.None, () => { }, m => error = m);
            Assert.Equal(1, code);
            Assert.Contains("déjà utilisé", error);
        }
        finally { taken.Stop(); }
    }
}
