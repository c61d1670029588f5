using CubeRadar.Core.Capture;
using CubeRadar.Core.Dump;
using CubeRadar.Core.Protocol;

namespace CubeRadar.Core.Examples;

/// <summary>
/// The library's example: records the game's traffic through one <see cref="DumpSession"/>, either by
/// replaying a .pcap/.pcapng file or by capturing live on a named adapter. Writes, side by side in the
/// output folder, a pcapng copy, the JSONL events and census.json, then prints the census report. Live,
/// each line typed on standard input is a marker, kept in the marker sidecar log too, and Ctrl+C ends
/// the capture; a replay takes the markers of such a log with --markers.
/// </summary>
public static class CaptureDump
{
    /// <summary>Counters go into the JSONL every ten seconds of capture time.</summary>
    const long StatsEveryMs = 10_000;

    const string Usage = """
        usage : CaptureDump <capture.pcapng|capture.pcap> [--markers FICHIER] [--out DOSSIER] [--opcodes FICHIER]
                CaptureDump --device NOM [--out DOSSIER] [--opcodes FICHIER]
        """;

    public static int Main(string[] args)
    {
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        return Run(args, Console.In, Console.Out, stop.Token);
    }

    /// <summary>Runs one recording; returns the process exit code.</summary>
    public static int Run(string[] args, TextReader input, TextWriter output, CancellationToken ct = default)
    {
        string? file = null, device = null, markers = null, opcodes = null, outDir = "dumps";
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                string Value() => ++i < args.Length ? args[i] : throw new FormatException($"valeur manquante après {args[i - 1]}");
                switch (args[i])
                {
                    case "--device": device = Value(); break;
                    case "--out": outDir = Value(); break;
                    case "--opcodes": opcodes = Value(); break;
                    case "--markers": markers = Value(); break;
                    default:
                        if (file is not null || args[i].StartsWith("--", StringComparison.Ordinal))
                            throw new FormatException($"argument inattendu : {args[i]}");
                        file = args[i];
                        break;
                }
            }
            if ((file is null) == (device is null)) throw new FormatException("donnez un fichier de capture ou --device NOM, pas les deux");
        }
        catch (FormatException e)
        {
            output.WriteLine(e.Message);
            output.WriteLine(Usage);
            return 2;
        }

        Directory.CreateDirectory(outDir);
        var stem = Path.Combine(outDir, "capture-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        var book = OpcodeBook.Load(opcodes ?? DefaultOpcodes());
        // Only a live capture takes new markers; a replay's are already in the file given with --markers.
        using var session = new DumpSession(book, new DumpOptions(), stem + ".jsonl", stem + ".pcapng", device is null ? null : stem + ".markers.log");
        CaptureHealth? health = null;

        if (file is not null)
        {
            session.Jsonl!.Session("replay", Path.GetFullPath(file), DumpSession.Version);
            if (markers is not null) session.QueueReplayMarkers(DumpSession.ReadMarkerLog(markers));
            long lastStats = 0;
            CaptureFileSource.ReadAll(file, raw =>
            {
                session.OnPacket(raw, Path.GetFileName(file));
                if (lastStats == 0) lastStats = session.LastPacketMs;
                else if (session.LastPacketMs - lastStats >= StatsEveryMs) { session.WriteStats(); lastStats = session.LastPacketMs; }
            }, ct);
        }
        else
        {
            using var sniffer = new LiveSniffer(new LiveSnifferOptions { DeviceName = device });
            sniffer.StatusChanged += status => output.WriteLine("capture : " + status);
            sniffer.PacketArrived += (raw, adapter) => session.OnPacket(raw, adapter.Name, LiveSniffer.Describe(adapter));
            session.Jsonl!.Session("live", device!, DumpSession.Version);
            output.WriteLine("Tapez une ligne puis Entrée pour poser un repère ; Ctrl+C termine la capture.");
            sniffer.Start();
            // Markers are read on their own thread: the end of the input ends the markers, not the capture.
            _ = Task.Run(() =>
            {
                for (string? line; (line = input.ReadLine()) is not null;)
                    if (line.Trim().Length > 0)
                        session.AddMarker(new Marker(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), line.Trim(), null, "stdin"));
            });
            while (!ct.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(StatsEveryMs))) session.WriteStats(sniffer.Health());
            // The counters are read before Stop closes the adapter.
            health = sniffer.Health();
            sniffer.Stop();
        }

        output.Write(session.Finish(stem + ".census.json", health));
        output.WriteLine($"Fichiers écrits : {stem}.pcapng, .jsonl{(device is null ? "" : ", .markers.log")}, .census.json");
        return 0;
    }

    /// <summary>The program's opcode names, found by walking up from the example's build folder to the repo.</summary>
    static string DefaultOpcodes()
    {
        const string relative = "002_SeltatraTools/assets/config/opcodes.json";
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, relative))) return Path.Combine(dir.FullName, relative);
        return relative;
    }
}
