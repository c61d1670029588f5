using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace Seltatra.Tools;

/// <summary>
/// Stages downloads, checks them, and swaps the running executable for the new one from a
/// separate process started in <c>--apply-update</c> mode.
/// </summary>
internal static class UpdateInstaller
{
    /// <summary>
    /// Downloads live in the default data folder beside the executable, like the crash log in
    /// EntryPoint, because this path must be known before any --data argument is read.
    /// </summary>
    internal static string StageRoot => Path.Combine(PortableData.DefaultDirectory(AppContext.BaseDirectory), "updates");

    internal static void VerifyPayload(string path, long size, string sha256)
    {
        var file = new FileInfo(path);
        if (!file.Exists || file.Length != size) throw new InvalidDataException("Fichier de mise à jour incomplet. Téléchargez-le à nouveau.");
        using var stream = file.OpenRead();
        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Fichier de mise à jour corrompu. Téléchargez-le à nouveau.");
    }

    /// <summary>
    /// The staged executable itself applies the update: the running original cannot overwrite
    /// its own file, and the new code is the one that knows how it wants to be installed.
    /// </summary>
    internal static void Launch(string staged, UpdateManifest manifest, string[] arguments)
    {
        var original = Environment.ProcessPath ?? throw new InvalidOperationException("Emplacement de Seltatra Tools introuvable.");
        using var self = Process.GetCurrentProcess();
        var request = new UpdateInstallRequest(original, staged, manifest.Sha256, manifest.Size, self.Id, self.StartTime.Ticks, arguments, manifest.Version, manifest.Build);
        var path = Path.Combine(Path.GetDirectoryName(staged)!, "install.json");
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(request));
        File.Move(path + ".tmp", path, true);
        using var installer = Process.Start(new ProcessStartInfo(staged) { ArgumentList = { "--apply-update", path }, UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(staged)! })
            ?? throw new InvalidOperationException("Impossible de lancer l’installation.");
    }

    /// <summary>
    /// Runs without any UI, so a failure is only written to seltatra-update-error.log in the
    /// default data folder of the original; the original stays untouched unless the staged file
    /// passed its check.
    /// </summary>
    internal static int Apply(string requestPath)
    {
        UpdateInstallRequest? request = null;
        try
        {
            request = JsonSerializer.Deserialize<UpdateInstallRequest>(File.ReadAllText(requestPath)) ?? throw new InvalidDataException("Demande d’installation vide.");
            WaitForParent(request.ParentId, request.ParentStartedTicks);
            VerifyPayload(request.Staged, request.Size, request.Sha256);
            var directory = Path.GetDirectoryName(Path.GetFullPath(request.Original))!;
            var save = PortableData.DefaultDirectory(directory);
            Directory.CreateDirectory(save);
            // The copy goes beside the original first, so the final move is a same-folder replace
            // that either happens whole or not at all.
            var temporary = request.Original + ".tmp";
            File.Copy(request.Staged, temporary, true);
            // The previous executable is kept in the data folder, where MigrateLegacy already puts
            // the old *.exe.previous copies.
            File.Copy(request.Original, Path.Combine(save, Path.GetFileName(request.Original) + ".previous"), true);
            File.Move(temporary, request.Original, true);
            var restart = new ProcessStartInfo(request.Original) { UseShellExecute = false, WorkingDirectory = directory };
            foreach (var argument in request.Arguments) restart.ArgumentList.Add(argument);
            using var process = Process.Start(restart) ?? throw new InvalidOperationException("Redémarrage de Seltatra Tools impossible.");
            return 0;
        }
        catch (Exception ex)
        {
            try
            {
                var save = PortableData.DefaultDirectory(request is null ? AppContext.BaseDirectory : Path.GetDirectoryName(Path.GetFullPath(request.Original))!);
                Directory.CreateDirectory(save);
                File.AppendAllText(Path.Combine(save, "seltatra-update-error.log"), $"{DateTimeOffset.Now:O} Mise à jour {request?.TargetVersion} build {request?.TargetBuild} : {ex}{Environment.NewLine}");
            }
            catch { }
            return 1;
        }
    }

    /// <summary>
    /// The start time guards against a reused process id: another process with the same id is not
    /// the parent, and the parent is then already gone.
    /// </summary>
    private static void WaitForParent(int id, long startedTicks)
    {
        Process parent;
        try { parent = Process.GetProcessById(id); }
        catch (ArgumentException) { return; }
        using (parent)
        {
            try { if (parent.StartTime.Ticks != startedTicks) return; }
            catch (InvalidOperationException) { return; }
            if (!parent.WaitForExit(TimeSpan.FromSeconds(60))) throw new TimeoutException("Seltatra Tools ne s’est pas fermé ; la mise à jour est annulée.");
        }
    }
}
