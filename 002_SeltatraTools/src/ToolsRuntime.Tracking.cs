using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Seltatra.Tools;

internal static partial class ToolsRuntime
{
    internal sealed record CaptureRequest(string? Device = null, string? Faction = null, string? North = null);

    /// <summary>Capture, radar, activities, checklist, routines and character removal.</summary>
    private static void MapTracking(WebApplication app, TrackingService tracking, string data)
    {
        var checklist = new ChecklistStore(data);
        var routines = new RoutineStore(data);
        // The revision is read before the state, so a change between the two reads is shown at the
        // next poll rather than lost.
        app.MapGet("/api/capture", (long? since) =>
        {
            long revision = tracking.Revision;
            // A null since never equals the revision, so a first poll always gets the full state.
            // 204 comes back only when the client already holds the current revision.
            return since == revision ? Results.NoContent() : Results.Ok(new { revision, state = tracking.State() });
        });
        app.MapGet("/api/capture/devices", () => Results.Ok(tracking.Devices()));
        app.MapPost("/api/capture/start", (CaptureRequest request) => { tracking.Start(request.Device); return Results.Ok(tracking.State()); });
        app.MapPost("/api/capture/stop", () => { tracking.Stop(); return Results.Ok(tracking.State()); });
        // A missing faction is passed on as an empty string rather than null, and the answer is
        // the settings rather than the capture state.
        app.MapPost("/api/capture/faction", (CaptureRequest request) => { tracking.SetFaction(request.Faction ?? ""); return Results.Ok(tracking.Settings); });
        app.MapPost("/api/capture/north", (CaptureRequest request) => { tracking.SetNorth(request.North ?? ""); return Results.Ok(tracking.Settings); });
        app.MapGet("/api/radar/history", () => Results.Ok(tracking.History()));
        // Any format other than exactly "csv", including none, gets the JSON export.
        app.MapGet("/api/radar/export", (string? format) => format == "csv"
            ? Results.File(Encoding.UTF8.GetBytes(tracking.Export(false)), "text/csv", "radar.csv")
            : Results.File(Encoding.UTF8.GetBytes(tracking.Export(true)), "application/json", "radar.json"));
        app.MapGet("/api/activities", () => Results.Ok(tracking.Activities.Snapshot()));
        app.MapGet("/api/activities/screen", () => Results.Ok(new { owner = tracking.Activities.ScreenOwner() }));
        app.MapPost("/api/activities/screen", (string character, ScreenReading reading) =>
        {
            // The reading is stamped here, in Unix milliseconds, with the server's clock rather
            // than a time sent by the client.
            tracking.Activities.ObserveScreen(character, reading, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            return Results.Ok(tracking.Activities.Snapshot());
        });
        app.MapGet("/api/activities/diagnostic", () => Results.File(JsonSerializer.SerializeToUtf8Bytes(tracking.ChecklistDiagnostic()), "application/json", "diagnostic.json"));
        app.MapGet("/api/checklist", (string? character) => Results.Ok(checklist.Read(character)));
        app.MapPost("/api/checklist", (ChecklistAction action) => Results.Ok(checklist.Apply(action)));
        app.MapGet("/api/routines", () => Results.Ok(routines.Snapshot()));
        app.MapPost("/api/routines", (RoutineAction action) =>
        {
            // The routine's server comes from the activity store's record of the character, not
            // from the request.
            routines.Set(action.Character, tracking.Activities.ServerFor(action.Character), action.Id, action.Count);
            return Results.Ok(routines.Snapshot());
        });
        // ActivityStore refuses an unknown character first, so the other stores are only emptied
        // for one it knew.
        app.MapPost("/api/characters/remove", (CharacterRemoval removal) =>
        {
            tracking.Activities.Remove(removal.Key);
            checklist.RemoveCharacter(removal.Key);
            routines.RemoveCharacter(removal.Key);
            return Results.Ok(tracking.Activities.Snapshot());
        });
    }
}
