/*
 * Runs a self-update cycle: it fetches and checks a remote JSON manifest, downloads the advertised
 * executable in the background, verifies it and hands the staged file to the installer. Status
 * moves through the phases idle, checking, then available or current (or error), then downloading,
 * then ready or download-error, then installing. Each status is an immutable record replaced under
 * one lock, so readers always get a consistent snapshot. Check fills the manifest, Download starts
 * Receive on the thread pool, Receive stages the file, and Install accepts only the ready phase.
 * Dispose cancels the shared token, which stops late failures from overwriting the status.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Seltatra.Tools;

/// <summary>
/// Version and Build describe the release offered by the manifest once one is known. Only Set
/// computes CanInstall, which is true only in the ready phase on Windows.
/// </summary>
internal sealed record UpdateStatus(string Phase, string Message, string CurrentVersion, int CurrentBuild, string? Version = null, int? Build = null, int Progress = 0, bool CanInstall = false);

internal sealed class SoftwareUpdate : IDisposable
{
    internal static readonly Uri Feed = new("https://updates.example/seltatra/latest.json");
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient client;
    private readonly object gate = new();
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// With a count of one, only one Check runs at a time, and an overlapping call returns the
    /// current status at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim checking = new(1, 1);
    private readonly string currentVersion;
    private readonly int currentBuild;
    private UpdateManifest? manifest;
    private string? staged;
    private Task? download;
    private UpdateStatus status;
    internal static string Version { get => typeof(SoftwareUpdate).Assembly.GetName().Version is { } value ? $"{value.Major}.{value.Minor}.{value.Build}" : throw new InvalidOperationException("Version du logiciel introuvable."); }
    /// <summary>
    /// A missing or non-numeric metadata value yields build 0.
    /// </summary>
    internal static int Build { get => int.TryParse(typeof(SoftwareUpdate).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "SeltatraBuild")?.Value, out var build) ? build : 0; }

    internal SoftwareUpdate(HttpClient? client = null, string? currentVersion = null, int? currentBuild = null)
    {
        this.currentVersion = currentVersion ?? Version;
        this.currentBuild = currentBuild ?? Build;
        status = new("idle", "Vérifier les mises à jour", this.currentVersion, this.currentBuild);
        // With redirects off, a 3xx answer from the feed counts as a failure at
        // EnsureSuccessStatusCode in Check.
        this.client = client ?? new(new HttpClientHandler { AllowAutoRedirect = false });
        // Each call sets its own deadline through a linked token (20 seconds for the check, 15
        // minutes for the download), so the client-wide timeout is disabled.
        this.client.Timeout = Timeout.InfiniteTimeSpan;
        this.client.DefaultRequestHeaders.UserAgent.ParseAdd("SeltatraTools/" + Version);
    }

    /// <summary>
    /// Maps download failures to user messages. InvalidDataException already carries display text,
    /// and a status-coded HTTP error shows its numeric code.
    /// </summary>
    internal static string FailureMessage(Exception ex) => ex switch {
        InvalidDataException => ex.Message,
        UnauthorizedAccessException => "Écriture du fichier de mise à jour refusée. Vos sauvegardes sont conservées.",
        HttpRequestException { StatusCode: { } code } => $"Le serveur de téléchargement répond HTTP {(int)code}. Réessayez ou utilisez le téléchargement manuel.",
        OperationCanceledException => "Le téléchargement a dépassé le délai prévu malgré les nouvelles tentatives. Réessayez.",
        _ => "Téléchargement impossible : " + ex.GetBaseException().Message
    };

    /// <summary>
    /// Best effort: it overwrites a single log file with a timestamp and the exception, and
    /// swallows any error so logging never replaces the original failure.
    /// </summary>
    private static void LogFailure(Exception ex)
    {
        try
        {
            Directory.CreateDirectory(UpdateInstaller.StageRoot);
            File.WriteAllText(Path.Combine(UpdateInstaller.StageRoot, "update-error.log"), DateTimeOffset.UtcNow.ToString("O") + " " + ex);
        }
        catch { }
    }

    internal UpdateStatus Status { get { lock (gate) return status; } }
    /// <summary>
    /// Rebuilds the whole record from the stored manifest, so version, build and CanInstall always
    /// agree with the phase.
    /// </summary>
    private void Set(string phase, string message, int progress = 0) { lock (gate) status = new(phase, message, currentVersion, currentBuild, manifest?.Version, manifest?.Build, progress, phase == "ready" && OperatingSystem.IsWindows()); }

    /// <summary>
    /// The version is compared first and the build only breaks ties. For example, 1.2.0 build 5
    /// against current 1.2.0 build 3 is newer, while 1.1.9 build 99 against 1.2.0 is not. A
    /// malformed version string throws.
    /// </summary>
    internal static bool IsNewer(string version, int build, string? current = null, int currentBuild = 0)
    {
        var a = System.Version.Parse(current ?? Version); var b = System.Version.Parse(version);
        return b > a || (b == a && build > currentBuild);
    }

    internal async Task<UpdateStatus> Check()
    {
        if (!await checking.WaitAsync(0)) return Status;
        try
        {
            // The manifest must not change while a download uses it or a staged file waits for
            // install. The phase is tested and set under one lock, so a Download cannot start between.
            lock (gate)
            {
                if (status.Phase is "downloading" or "ready" or "installing") return status;
                Set("checking", "Recherche d’une nouvelle version…");
            }
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            // The no-cache header asks intermediate caches to return a fresh manifest.
            using var request = new HttpRequestMessage(HttpMethod.Get, Feed) { Headers = { CacheControl = new() { NoCache = true } } };
            // Reading only the headers first lets the body be streamed and capped below instead of
            // buffered whole.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            const int Limit = 64 * 1024;
            // A declared Content-Length is rejected early, but the loop below still counts the
            // actual bytes, because the header may be absent or wrong.
            if (response.Content.Headers.ContentLength > Limit) throw new InvalidDataException("Informations de mise à jour trop volumineuses.");
            await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var data = new MemoryStream();
            var chunk = new byte[8192];
            for (int n; (n = await input.ReadAsync(chunk, timeout.Token)) > 0;)
            {
                if (data.Length + n > Limit) throw new InvalidDataException("Informations de mise à jour trop volumineuses.");
                data.Write(chunk, 0, n);
            }
            // A JSON body of null deserializes to null and is reported as no update available.
            var received = JsonSerializer.Deserialize<UpdateManifest>(data.ToArray(), Json) ?? throw new InvalidDataException("Mise à jour indisponible.");
            Validate(received);
            // The manifest is stored before Set, so the new status includes its version and build
            // even when the phase becomes current.
            lock (gate) manifest = received;
            Set(IsNewer(received.Version, received.Build, currentVersion, currentBuild) ? "available" : "current", IsNewer(received.Version, received.Build, currentVersion, currentBuild) ? $"Version {received.Version} · build {received.Build} disponible" : "Votre logiciel est à jour.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or JsonException or OperationCanceledException)
        {
            // Once Dispose has cancelled, failures leave the status untouched. A 20-second timeout
            // is not a dispose, so it still shows the generic message.
            if (!stop.IsCancellationRequested) Set("error", ex is InvalidDataException ? ex.Message : "Recherche impossible. Vérifiez la connexion puis réessayez.");
        }
        finally { checking.Release(); }
        return Status;
    }

    /// <summary>
    /// Accepts only schema 1 on windows-x64, a version of three numeric parts of up to three digits
    /// each, a positive build, a size from 1024 bytes to 600 million, and a 64-character
    /// hexadecimal SHA-256.
    /// </summary>
    internal static void Validate(UpdateManifest m)
    {
        if (string.IsNullOrEmpty(m.Version) || string.IsNullOrEmpty(m.Sha256) || m.SchemaVersion != 1 || m.Platform != "windows-x64" || !Regex.IsMatch(m.Version, @"^\d{1,3}\.\d{1,3}\.\d{1,3}$") || !System.Version.TryParse(m.Version, out _) || m.Build <= 0 || m.Size is < 1024 or > 600_000_000 || !Regex.IsMatch(m.Sha256, @"\A[a-fA-F0-9]{64}\z")) throw new InvalidDataException("Informations de mise à jour invalides.");
        // The file name is derived from the version and the build, and both File and the URL path
        // must match it exactly.
        var expected = $"Seltatra-Tools-{m.Version}-{m.Build}.exe";
        // The URL must use https on the feed's host and default port, with no user info, query or
        // fragment.
        if (m.File != expected || !Uri.TryCreate(m.Url, UriKind.Absolute, out var url) || url.Scheme != "https" || url.Host != "updates.example" || !url.IsDefaultPort || url.UserInfo.Length > 0 || url.Query.Length > 0 || url.Fragment.Length > 0 || url.AbsolutePath != "/seltatra/" + expected) throw new InvalidDataException("Adresse de téléchargement non reconnue.");
    }

    internal UpdateStatus Download()
    {
        lock (gate)
        {
            // Repeated calls while downloading or ready return the status unchanged, so a second
            // transfer never starts. A failed download can be retried.
            if (status.Phase is not ("available" or "download-error") || manifest is null) return status;
            status = new("downloading", "Téléchargement de la mise à jour…", currentVersion, currentBuild, manifest.Version, manifest.Build);
            // The task starts inside the lock, so the manifest it captures is the one whose phase
            // was just set.
            download = Task.Run(() => Receive(manifest));
            return status;
        }
    }

    private async Task Receive(UpdateManifest m)
    {
        string? folder = null;
        try
        {
            // The manifest is checked again here, on the copy captured at start, before anything
            // is written.
            Validate(m);
            if (!IsNewer(m.Version, m.Build, currentVersion, currentBuild)) throw new InvalidDataException("Cette version ne remplace pas une version plus récente.");
            // A fresh random folder per attempt keeps retries from colliding with files left by
            // earlier tries.
            folder = Path.Combine(UpdateInstaller.StageRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "Seltatra Tools.exe.download");
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
            {
                timeout.CancelAfter(TimeSpan.FromMinutes(15));
                await UpdateTransfer.Fetch(client, new(m.Url), path, m.Size, p => Set("downloading", "Téléchargement de la mise à jour…", p), timeout.Token);
            }
            // Size and hash are verified before staged is set. A mismatch throws, and the catch
            // deletes the folder.
            UpdateInstaller.VerifyPayload(path, m.Size, m.Sha256);
            lock (gate) staged = path;
            Set("ready", "Mise à jour prête. Redémarrer Seltatra Tools pour l’installer.", 100);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or OperationCanceledException or UnauthorizedAccessException)
        {
            // Cleanup is best effort, and its own failure is ignored so the original error is
            // still reported.
            if (folder != null) { try { Directory.Delete(folder, true); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { } }
            if (!stop.IsCancellationRequested) { LogFailure(ex); Set("download-error", FailureMessage(ex)); }
        }
    }

    internal UpdateStatus Install(string[] arguments)
    {
        lock (gate)
        {
            // Install requires a completed, verified download. Launch runs before the phase
            // changes, so if Launch throws, the phase stays ready.
            if (status.Phase != "ready" || staged is null || manifest is null) throw new InvalidOperationException("Téléchargez d’abord la mise à jour.");
            if (!OperatingSystem.IsWindows()) throw new InvalidOperationException("L’installation est disponible sur Windows.");
            UpdateInstaller.Launch(staged, manifest, arguments);
            Set("installing", "Installation et redémarrage en cours…", 100);
            return status;
        }
    }

    /// <summary>
    /// Dispose cancels first, then waits up to 1.5 seconds so Receive can delete its partial folder
    /// before the client is disposed.
    /// </summary>
    public void Dispose() { stop.Cancel(); try { download?.Wait(1500); } catch (AggregateException) { } client.Dispose(); stop.Dispose(); }
}
