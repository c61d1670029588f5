using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Seltatra.Tools;

internal static partial class ToolsRuntime
{
    /// <summary>
    /// The jobs that read public web services. Each service is created once, so its throttle and
    /// its last reading are shared by every request, and is disposed with its client once the
    /// server has stopped. <c>?refresh=true</c> asks for the forced read that each class allows.
    /// </summary>
    private static void MapWebServices(WebApplication app, string root, string data)
    {
        // Redirects are off, as in the classes that build their own client, so an answer cannot
        // send a read to another host.
        static HttpClient Client() => new(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.All });
        var status = new ServerStatus(Client(), data);
        var news = new HomeNews(Client());
        var legion = new RipLegion(Client(), data);
        var population = new PopulationMetrics(data, Path.Combine(root, "config", "server-catalog.json"));
        var analytics = new ServerAnalytics(data);
        app.Lifetime.ApplicationStopped.Register(() => { status.Dispose(); news.Dispose(); legion.Dispose(); population.Dispose(); analytics.Dispose(); });
        app.MapGet("/api/status", async (bool refresh = false) => Results.Ok(await status.ReadAsync(force: refresh)));
        app.MapGet("/api/news", async (bool refresh = false) => Results.Ok(await news.ReadAsync(force: refresh)));
        app.MapGet("/api/legion", async (bool refresh = false) => Results.Ok(await legion.ReadAsync(refresh)));
        app.MapGet("/api/population/{scope}", async (string scope, bool refresh = false) => Results.Ok(await population.ReadAsync(scope, refresh)));
        app.MapGet("/api/analytics/{kind}", async (string kind, bool refresh = false) => Results.Ok(await analytics.ReadAsync(kind, refresh)));
    }
}
