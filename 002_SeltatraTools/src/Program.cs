/*
 * Starts the tray application that serves a local web page on a chosen port, or runs the update
 * installer when called with --apply-update and one argument. First it installs a handler that
 * appends unhandled exceptions to an error log, checks the port and takes a per-port named mutex.
 * If another instance already holds the mutex, it queries that instance's /api/version and opens
 * the browser on it only when version and build match. The exit code is 2 for a bad port, 3 for a
 * mismatched instance, 0 after handing off, or the tray's or installer's own code.
 */
using System.Text.Json;

namespace Seltatra.Tools;

internal static class EntryPoint
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--apply-update")
            return UpdateInstaller.Apply(args[1]);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            try
            {
                Directory.CreateDirectory(PortableData.DefaultDirectory(AppContext.BaseDirectory));
                File.AppendAllText(Path.Combine(PortableData.DefaultDirectory(AppContext.BaseDirectory), "seltatra-error.log"), $"{DateTimeOffset.Now:O} Unhandled: {e.ExceptionObject}{Environment.NewLine}");
            }
            catch { }
        };
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var portIndex = Array.IndexOf(args, "--port");
        // The port is the value after --port, and 1981 is used when the flag is absent or is the
        // last argument. Values below 1024, above 65535 or equal to 5313 are refused.
        var text = portIndex < 0 || portIndex + 1 >= args.Length ? 1981.ToString() : args[portIndex + 1];
        if (!int.TryParse(text, out var port) || port is < 1024 or > 65535 or 5313)
        {
            MessageBox.Show("Le port demandé est invalide.", "Seltatra Tools");
            return 2;
        }
        // The Local\ prefix scopes the mutex to the current session, so one instance runs per port
        // and session.
        using var mutex = new Mutex(true, $@"Local\SeltatraTools.Web.{port}", out var owner);
        if (!owner)
        {
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
                var remote = client.GetStringAsync($"http://127.0.0.1:{port}/api/version").GetAwaiter().GetResult();
                using var document = JsonDocument.Parse(remote);
                // A mismatch, a missing property or an unreachable server all land in the catch
                // below.
                if (document.RootElement.GetProperty("version").GetString() != SoftwareUpdate.Version ||
                    document.RootElement.GetProperty("releaseBuild").GetInt32() != SoftwareUpdate.Build)
                    throw new InvalidOperationException();
            }
            catch
            {
                MessageBox.Show("Une ancienne instance de Seltatra Tools est encore ouverte. Quittez-la depuis son icône près de l’horloge Windows, puis relancez ce nouvel exécutable.", "Mise à jour Seltatra Tools");
                return 3;
            }
            if (!args.Contains("--no-browser"))
                TrayApplication.OpenBrowser($"http://127.0.0.1:{port}/?requested={SoftwareUpdate.Version}&requestedBuild={SoftwareUpdate.Build}");
            return 0;
        }
        try
        {
            using var tray = new TrayApplication(args, $"http://127.0.0.1:{port}/?requested={SoftwareUpdate.Version}&requestedBuild={SoftwareUpdate.Build}");
            Application.Run(tray);
            return tray.ExitCode;
        }
        finally
        {
            // Released only after the message loop ends, so a second launch keeps finding the
            // first instance until it exits.
            mutex.ReleaseMutex();
        }
    }
}
