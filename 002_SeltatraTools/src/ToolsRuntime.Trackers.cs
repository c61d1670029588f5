using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Seltatra.Tools;

internal static partial class ToolsRuntime
{
    /// <summary>The preference holding the boss alert settings as the JSON that DbmDispatcher.Tick reads.</summary>
    internal const string AlertSettingsKey = "seltatra-tools-dbm";

    /// <summary>
    /// Disposes its parts in order: the dispatcher before the voice it speaks through, and the
    /// boss feed's timer with them, even when the server never started.
    /// </summary>
    private sealed class Parts(params IDisposable[] parts) : IDisposable
    {
        public void Dispose() { foreach (var part in parts) part.Dispose(); }
    }

    /// <summary>
    /// Combat meter, boss alerts and their voice, farm, pets, inventory stock, arcana, pantheon and
    /// field bosses; the returned parts (alerts, voice, boss feed) are disposed when the server stops.
    /// </summary>
    private static IDisposable MapTrackers(WebApplication app, TrackingService tracking, PortablePreferences preferences, BossReferenceClock bossClock)
    {
        var combat = tracking.Combat;
        var activities = tracking.Activities;
        var voice = new DbmVoice();
        // Missing settings read as "{}", which Tick takes as alerts on.
        var dispatcher = new DbmDispatcher(() => combat.LiveVoiceWarnings()!, () => preferences.Read().GetValueOrDefault(AlertSettingsKey, "{}"),
            () => tracking.FactionBlocked, voice.SetFight, voice.Enqueue);
        // Stores key characters as ActivityStore does; a removed one is no longer shown, and
        // linked characters share the scope ServerFor gives them.
        string? ScopeFor(string key) => activities.Contains(key) ? activities.ServerFor(key) : null;

        app.MapGet("/api/combat", (string? fight, long? time, int? page) => Results.Ok(combat.Snapshot(fight, time, page ?? 0)));
        app.MapGet("/api/combat/replay", (string id) => Results.Ok(combat.Replay(id)));
        app.MapPost("/api/combat/action", (CombatAction action) => Results.Ok(combat.Apply(action.Action)));
        app.MapGet("/api/alerts", () => Results.Ok(combat.BossAlerts()));
        app.MapGet("/api/voice", () => Results.Ok(voice.Status()));
        app.MapPost("/api/voice", (DbmVoiceRequest request) =>
        {
            // A test phrase gets an id of its own, since the voice speaks an id once per fight.
            var text = request.Test ? "Test de la voix des alertes." : combat.VoiceWarning(request.Id) ?? throw new FormatException("Alerte introuvable ou trop ancienne.");
            var queued = voice.Enqueue(request.Test ? "test:" + Guid.NewGuid().ToString("N") : request.Id, text, request.Volume);
            return Results.Ok(new { queued, text, status = voice.Status() });
        });
        app.MapGet("/api/farm", () => Results.Ok(tracking.Farm.Snapshot()));
        app.MapPost("/api/farm", (string action) => { tracking.Farm.Control(action); return Results.Ok(tracking.Farm.Snapshot()); });
        // The revision is read before the collection, as for the capture state.
        app.MapGet("/api/pets", (string? character) =>
        {
            long revision = tracking.Pets.Revision;
            return Results.Ok(new { revision, collection = tracking.Pets.Snapshot(character, activities.Contains, ScopeFor) });
        });
        app.MapGet("/api/pets/catalog", () => Results.Ok(tracking.Pets.Catalog));
        app.MapGet("/api/inventory", () => Results.Ok(tracking.Inventory.Snapshot()));
        app.MapGet("/api/arcana", () => Results.Ok(tracking.Arcanas.Snapshot()));
        app.MapGet("/api/pantheon", (string? character) => Results.Ok(tracking.Pantheon.Snapshot(character, activities.Contains)));
        // Without a server named, the connected character's one is shown; the community feed follows
        // the server last shown, and each reading asks the reference clock for a new sample.
        int shown = 0;
        var feed = new BossCommunityFeed(bossClock, () => shown);
        app.MapGet("/api/bosses", (int? server) =>
        {
            shown = server ?? activities.CurrentServer;
            feed.Refresh();
            bossClock.Refresh();
            return Results.Ok(tracking.Bosses.Snapshot(shown, bossClock.UtcNowMs, bossClock.Synchronized, feed.Snapshot(shown)));
        });
        app.MapGet("/api/diagnostics/{part}", (string part) => part switch
        {
            "pets" => tracking.Pets.Diagnostics(),
            "inventory" => tracking.Inventory.Diagnostics(),
            "farm" => tracking.Farm.Diagnostics(),
            "bosses" => tracking.Bosses.Diagnostic(),
            _ => null
        } is { } diagnostic ? Results.File(JsonSerializer.SerializeToUtf8Bytes(diagnostic), "application/json", part + "-diagnostic.json") : Results.NotFound());
        return new Parts(dispatcher, voice, feed);
    }
}
