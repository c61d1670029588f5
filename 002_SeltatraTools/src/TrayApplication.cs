/*
 * Shows a Windows Forms tray icon while ToolsRuntime.RunAsync runs on a thread-pool task, with a
 * menu to open the given URL or quit. The runtime's status and error callbacks, and its
 * completion, are sent back to the UI thread through BeginInvoke on a hidden control. Quitting
 * only cancels the shared token. The message loop ends when the run returns or throws, at which
 * point Finish hides the icon and exits the thread. ExitCode holds the run's result, or 1 if it
 * threw.
 */
using System.Diagnostics;

namespace Seltatra.Tools;

internal sealed class TrayApplication : ApplicationContext
{
    private readonly NotifyIcon tray;
    private readonly Icon icon;
    private readonly Control dispatcher = new();
    private readonly CancellationTokenSource stopping = new();
    private bool exiting;
    private bool disposed;
    internal int ExitCode { get; private set; }

    internal TrayApplication(string[] args, string url)
    {
        // Reading Handle creates the hidden control's window on the constructing thread, so
        // BeginInvoke from the worker has a target; OnUi drops actions while no handle exists.
        _ = dispatcher.Handle;
        using var iconResource = typeof(TrayApplication).Assembly.GetManifestResourceStream("Seltatra.Tools.Icon");
        icon = new Icon(iconResource!, new Size(32, 32));
        var menu = new ContextMenuStrip();
        menu.Items.Add("Ouvrir Seltatra Tools", null, (_, _) => OpenBrowser(url));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quitter", null, (_, _) => Stop());
        tray = new NotifyIcon { Icon = icon, Text = "Seltatra Tools — démarrage…", ContextMenuStrip = menu, Visible = true };
        tray.DoubleClick += (_, _) => OpenBrowser(url);
        _ = Task.Run(async () =>
        {
            try
            {
                ExitCode = await ToolsRuntime.RunAsync(
                    args,
                    stopping.Token,
                    () => OnUi(() => tray.Text = "Seltatra Tools — tracking intégré"),
                    message =>
                    {
                        LogError(message);
                        // Errors are always logged, but message boxes are suppressed when
                        // "--no-browser" is passed.
                        if (!args.Contains("--no-browser")) OnUi(() => ShowError(message));
                    });
                OnUi(Finish);
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
                OnUi(() =>
                {
                    ExitCode = 1;
                    if (!args.Contains("--no-browser")) ShowError("Erreur Seltatra Tools : " + ex.Message);
                    Finish();
                });
            }
        });
    }

    private void OnUi(Action action)
    {
        // Actions arriving after disposal are dropped; an InvalidOperationException that races
        // with disposal is swallowed, while others still propagate.
        if (disposed || dispatcher.IsDisposed || !dispatcher.IsHandleCreated) return;
        try { dispatcher.BeginInvoke(action); }
        catch (InvalidOperationException) when (disposed || dispatcher.IsDisposed) { }
    }

    private static void LogError(string message)
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "seltatra-error.log");
            // The log is deleted once it exceeds 64,000 bytes and then starts fresh; I/O and
            // permission failures are ignored, so logging never throws those.
            if (File.Exists(path) && new FileInfo(path).Length > 64_000) File.Delete(path);
            File.AppendAllText(path, $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void ShowError(string message)
        => MessageBox.Show(message, "Seltatra Tools", MessageBoxButtons.OK, MessageBoxIcon.Error);

    internal static void OpenBrowser(string url)
    {
        // UseShellExecute hands the URL to the shell's default handler; if that fails, the address
        // is shown so it can be opened by hand.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            ShowError("Ouvrez cette adresse dans votre navigateur : " + url);
        }
    }

    private void Stop()
    {
        // Ignores repeated Quit clicks; it only requests cancellation, and shutdown completes
        // later through Finish.
        if (exiting) return;
        exiting = true;
        tray.Text = "Seltatra Tools — fermeture…";
        tray.ContextMenuStrip!.Enabled = false;
        stopping.Cancel();
    }

    private void Finish()
    {
        tray.Visible = false;
        ExitThread();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposed)
        {
            // Cancels here too, so disposing without Quit still signals the background run.
            disposed = true;
            stopping.Cancel();
            tray.Visible = false;
            var menu = tray.ContextMenuStrip;
            tray.Dispose();
            menu?.Dispose();
            icon.Dispose();
            dispatcher.Dispose();
            stopping.Dispose();
        }
        base.Dispose(disposing);
    }
}
