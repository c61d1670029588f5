using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Seltatra.Tools;

/// <summary>
/// The local web server behind the tray icon: data folder, assets, the page and the JSON API.
/// </summary>
internal static partial class ToolsRuntime
{
    /// <param name="onTracking">Receives the capture service once the server listens; the stand-in
    /// host feeds a capture file through it.</param>
    internal static async Task<int> RunAsync(string[] args, CancellationToken token, Action onReady, Action<string> onError, Action<TrackingService>? onTracking = null)
    {
        // EntryPoint has already refused a bad port, so only its default is repeated here.
        var port = int.Parse(Option(args, "--port") ?? "1981");
        string data, root;
        PortablePreferences preferences;
        try
        {
            data = PortableData.Prepare(Option(args, "--data"), AppContext.BaseDirectory);
            root = AssetBundle.Prepare(data);
            preferences = new PortablePreferences(data);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // These messages are written for the user (a name clash in the migration, an
            // unreadable preferences file), so they are shown as they are.
            onError(ex.Message);
            return 1;
        }
        // Command-line arguments are not handed to the builder: its parser would read
        // --no-browser without a value as an error.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = root, WebRootPath = Path.Combine(root, "wwwroot") });
        builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        using var update = new SoftwareUpdate();
        using var bossClock = new BossReferenceClock();
        // Nothing is captured until the page starts a capture; the service is disposed after the
        // server, which is declared after it.
        using var tracking = new TrackingService(root, data, bossClock);
        await using var app = builder.Build();
        app.Use(async (context, next) =>
        {
            // Stores refuse input with French messages meant for the user, so they reach the page
            // as a 400 carrying that message.
            try { await next(context); }
            catch (Exception ex) when (ex is FormatException or InvalidDataException or InvalidOperationException or ArgumentException && !context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsJsonAsync(new { error = ex.Message });
            }
        });
        app.UseDefaultFiles();
        app.UseStaticFiles();
        app.MapGet("/api/version", () => Results.Ok(new { version = SoftwareUpdate.Version, releaseBuild = SoftwareUpdate.Build }));
        app.MapGet("/api/preferences", () => Results.Ok(preferences.Read()));
        app.MapPost("/api/preferences", (Dictionary<string, string> next) =>
        {
            preferences.Write(next);
            return Results.Ok(preferences.Read());
        });
        MapTracking(app, tracking, data);
        using var trackers = MapTrackers(app, tracking, preferences, bossClock);
        MapMarket(app, tracking, data);
        app.MapGet("/api/update", () => Results.Ok(update.Status));
        app.MapPost("/api/update/check", async () => Results.Ok(await update.Check()));
        app.MapPost("/api/update/download", () => Results.Ok(update.Download()));
        app.MapPost("/api/update/install", (HttpContext context) =>
        {
            var status = update.Install(args);
            // The installer waits for this process to exit, so the server stops once the answer
            // has reached the page.
            context.Response.OnCompleted(() => { app.Lifetime.StopApplication(); return Task.CompletedTask; });
            return Results.Ok(status);
        });
        MapWebServices(app, root, data);
        try { await app.StartAsync(CancellationToken.None); }
        catch (IOException)
        {
            // Kestrel reports a port already taken as an IOException.
            onError($"Le port {port} est déjà utilisé. Fermez l’autre programme ou choisissez un autre port avec --port.");
            return 1;
        }
        onReady();
        onTracking?.Invoke(tracking);
        using (token.Register(app.Lifetime.StopApplication)) await app.WaitForShutdownAsync(CancellationToken.None);
        return 0;
    }

    private static string? Option(string[] args, string name)
    {
        var index = Array.IndexOf(args, name);
        return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
    }
}
