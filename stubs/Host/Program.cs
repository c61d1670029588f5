// Stands in for the Windows tray shell (EntryPoint in Program.cs and TrayApplication in
// Program.3.cs), which cannot run on these machines: the same first line for --apply-update, the
// same port rule, then ToolsRuntime.RunAsync with its token cancelled on Ctrl+C and its onReady
// and onError printed instead of shown in the tray. Nothing more.
using Seltatra.Tools;

if (args.Length == 2 && args[0] == "--apply-update")
    return UpdateInstaller.Apply(args[1]);
var raw = Array.IndexOf(args, "--port");
var text = raw < 0 || raw + 1 >= args.Length ? 1981.ToString() : args[raw + 1];
if (!int.TryParse(text, out var port) || port is < 1024 or > 65535 or 5313)
{
    Console.Error.WriteLine("Le port demandé est invalide.");
    return 2;
}
using var stopping = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopping.Cancel(); };
try
{
    return await ToolsRuntime.RunAsync(args, stopping.Token,
        () => Console.WriteLine($"Seltatra Tools — tracking intégré : http://127.0.0.1:{port}/?requested={SoftwareUpdate.Version}&requestedBuild={SoftwareUpdate.Build}"),
        message => Console.Error.WriteLine(message));
}
catch (Exception ex)
{
    Console.Error.WriteLine("Erreur Seltatra Tools : " + ex.Message);
    return 1;
}
