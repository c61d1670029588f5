// Stands in for the update feed: a manifest computed from the payload file that update.json names
// (its version and build as given, its size and SHA-256 as measured), and that payload served with
// Range support so a download can resume.
using System.Security.Cryptography;

namespace Seltatra.Tools.WebServices;

internal static class Update
{
    internal static void Map(WebApplication app, Data data)
    {
        // The download sits beside the manifest, on the host the manifest was asked from.
        app.MapGet("/{folder}/latest.json", (string folder, HttpContext context) => data.Use("update.json", update =>
        {
            string version = (string)update["version"]!, path = data.Path((string)update["payload"]!), file = Name(version, (int)update["build"]!);
            if (!File.Exists(path)) return Results.StatusCode(503);
            using var payload = File.OpenRead(path);
            return new { schemaVersion = 1, version, build = (int)update["build"]!, platform = "windows-x64", file,
                url = $"https://{context.Request.Host}/{folder}/{file}", size = payload.Length,
                sha256 = Convert.ToHexStringLower(SHA256.HashData(payload)), channel = (string?)update["channel"] ?? "beta" };
        }));
        app.MapGet("/{folder}/{file}.exe", (string file) => data.Use("update.json", update =>
            file + ".exe" == Name((string)update["version"]!, (int)update["build"]!) && data.Path((string)update["payload"]!) is var path && File.Exists(path)
                ? Results.File(path, "application/octet-stream", enableRangeProcessing: true) : null));
    }

    /// <summary>The file name the program expects for a version and build.</summary>
    static string Name(string version, int build) => $"Seltatra-Tools-{version}-{build}.exe";
}
