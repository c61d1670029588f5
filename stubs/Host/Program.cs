// Stands in for the Windows tray shell (EntryPoint in Program.cs and TrayApplication in
// TrayApplication.cs), which cannot run on these machines: the same first line for --apply-update, the
// same port rule, then ToolsRuntime.RunAsync with its token cancelled on Ctrl+C and its onReady
// and onError printed instead of shown in the tray. It also stands in for the capture driver,
// which these machines lack: with --replay FILE it hands the file's packets to the running
// program's TrackingService.AcceptPacket, at the pace of their timestamps and stamped with the
// present time, as a live driver would.
using System.Diagnostics;
using CubeRadar.Core.Capture;
using SharpPcap;
using Seltatra.Tools;

if (args.Length == 2 && args[0] == "--apply-update")
    return UpdateInstaller.Apply(args[1]);
var portIndex = Array.IndexOf(args, "--port");
var text = portIndex < 0 || portIndex + 1 >= args.Length ? 1981.ToString() : args[portIndex + 1];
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
        message => Console.Error.WriteLine(message),
        tracking =>
        {
            var replay = Array.IndexOf(args, "--replay");
            if (replay >= 0 && replay + 1 < args.Length) _ = Task.Run(() => Replay(args[replay + 1], tracking, stopping.Token));
        });
}
catch (Exception ex)
{
    Console.Error.WriteLine("Erreur Seltatra Tools : " + ex.Message);
    return 1;
}

static void Replay(string file, TrackingService tracking, CancellationToken token)
{
    try
    {
        var clock = Stopwatch.StartNew();
        long first = -1;
        var count = CaptureFileSource.ReadAll(file, packet =>
        {
            long ms = (long)packet.Timeval.Seconds * 1000 + (long)packet.Timeval.MicroSeconds / 1000;
            if (first < 0) first = ms;
            if (ms - first - clock.ElapsedMilliseconds is > 0 and var wait) token.WaitHandle.WaitOne((int)Math.Min(wait, int.MaxValue));
            if (token.IsCancellationRequested) return;
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            tracking.AcceptPacket(new RawCapture(packet.LinkLayerType, new PosixTimeval((ulong)(now / 1000), (ulong)(now % 1000 * 1000)), packet.Data), "replay", file);
        }, token);
        Console.WriteLine($"Relecture terminée : {count} paquets de {file}.");
    }
    catch (Exception ex) when (ex is PcapException or IOException)
    {
        Console.Error.WriteLine("Relecture impossible : " + ex.Message);
    }
}
