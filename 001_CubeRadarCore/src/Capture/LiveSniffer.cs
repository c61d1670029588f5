using System.Net;
using SharpPcap;
using SharpPcap.LibPcap;

namespace CubeRadar.Core.Capture;

/// <summary>
/// One capture engine for the whole app. It opens exactly one Npcap adapter and watches the AION 2
/// process: while the game is running it (re)opens the adapter that carries its connection to the
/// game server and filters on that destination, so the decoders only ever see the server's bytes.
/// Packets are delivered synchronously from the capture driver's thread, so observers must not block.
/// </summary>
public sealed class LiveSniffer : IDisposable
{
    /// <summary>
    /// 16 MiB (16 × 1024 × 1024 = 16,777,216 bytes) of driver-side buffer holds packets while
    /// observers run on the capture thread. Packets that overflow it show up as drops in Health.
    /// </summary>
    private const int KernelBufferBytes = 16 * 1024 * 1024;
    private readonly LiveSnifferOptions _options;
    /// <summary>
    /// Guards _device and _filter, which the monitor task, Stop and Health all touch.
    /// </summary>
    private readonly object _gate = new();
    // The filter is a union of every address the game has talked to, and never shrinks.
    private readonly SortedSet<string> _extraHosts = new(StringComparer.Ordinal);
    private CancellationTokenSource? _cts;
    private Task? _monitor;
    private LibPcapLiveDevice? _device;
    private string? _filter;

    public LiveSniffer(LiveSnifferOptions options) => _options = options;

    /// <summary>Every packet the bound adapter captures. Runs on the capture thread.</summary>
    public event Action<RawCapture, LibPcapLiveDevice>? PacketArrived;

    /// <summary>Human-readable state, for example "capturing on Ethernet" or "AION 2 is not running".</summary>
    public event Action<string>? StatusChanged;

    public string Status { get; private set; } = "stopped";

    /// <summary>The adapter currently bound to the game, as the user recognizes it.</summary>
    public string? DeviceDescription { get; private set; }

    public string? Filter => _filter;

    /// <summary>
    /// Whether Npcap is installed. Probing SharpPcap itself would throw a native-library exception, so
    /// this checks the DLL files the installer leaves behind, in Npcap's own folder and in the system directory.
    /// </summary>
    public static bool IsNpcapInstalled() =>
        File.Exists(Path.Combine(Environment.SystemDirectory, "Npcap", "wpcap.dll")) ||
        File.Exists(Path.Combine(Environment.SystemDirectory, "wpcap.dll"));

    public static IReadOnlyList<(string Name, string Description)> ListDevices() =>
        CaptureDeviceList.Instance.OfType<LibPcapLiveDevice>().Select(d => (d.Name, Describe(d))).ToList();

    /// <summary>Kernel-side capture counters for the bound device, or null while idle/unavailable.</summary>
    public CaptureHealth? Health()
    {
        // The lock keeps the device from being closed while its counters are read.
        lock (_gate)
        {
            if (_device is null) return null;
            try
            {
                var s = _device.Statistics;
                // Driver drops and interface drops are counted together as one figure.
                return new CaptureHealth(s.ReceivedPackets, s.DroppedPackets + s.InterfaceDroppedPackets);
            }
            catch (PcapException) { return null; }
        }
    }

    public void Start()
    {
        // A second Start is ignored while a monitor exists; Stop clears it, so Start can run
        // again.
        if (_monitor is not null) return;
        _cts = new CancellationTokenSource();
        SetStatus("starting");
        _monitor = Task.Run(() => MonitorLoop(_cts.Token));
    }

    public void Stop()
    {
        _cts?.Cancel();
        // Cancelling ends the 2-second delay at once, so the wait normally lasts at most one
        // Refresh pass; it gives up after 3 seconds.
        try { _monitor?.Wait(3000); }
        catch (AggregateException) { }
        _monitor = null;
        CloseDevice();
        SetStatus("stopped");
    }

    public void Dispose()
    {
        Stop();
        _cts?.Dispose();
    }

    private async Task MonitorLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { Refresh(); }
            catch (Exception e) when (e is DllNotFoundException or TypeInitializationException)
            {
                SetStatus("Npcap is not installed (npcap.com)");
            }
            catch (PcapException e)
            {
                SetStatus("capture error: " + e.Message);
                // The device is dropped so the next pass opens it fresh.
                CloseDevice();
            }
            try { await Task.Delay(2000, ct).ConfigureAwait(false); }
            catch (TaskCanceledException) { break; }
        }
    }

    private void Refresh()
    {
        var devices = CaptureDeviceList.Instance.OfType<LibPcapLiveDevice>().ToList();
        var pids = GameProcessLocator.FindGameProcessIds();
        var connections = pids.Length == 0 ? new List<GameConnection>() : GameProcessLocator.FindConnections(pids);

        foreach (var c in connections.Where(c => c.RemotePort != StreamTracker.GamePort))
            _extraHosts.Add($"(host {c.RemoteIp} and port {c.RemotePort})");
        string filter = _extraHosts.Count == 0
            ? "tcp port 13328"
            : $"tcp and (port 13328 or {string.Join(" or ", _extraHosts)})";

        // A named adapter skips the process and connection checks and captures whether or not the
        // game runs.
        var forced = _options.DeviceName;
        if (!string.IsNullOrEmpty(forced))
        {
            var dev = devices.FirstOrDefault(d => d.Name == forced);
            if (dev is null) { SetStatus("adapter not found: " + forced); return; }
            EnsureDevice(dev, filter);
            SetStatus("capturing on " + Describe(dev));
            return;
        }

        // When the game or its connection goes away, an open adapter stays open rather than being
        // closed.
        if (pids.Length == 0) { SetStatus(_device is null ? "AION 2 is not running" : "AION 2 not running · still capturing on " + DeviceDescription); return; }
        if (connections.Count == 0) { SetStatus(_device is null ? "waiting for the game to connect" : "no game connection · still capturing on " + DeviceDescription); return; }

        // Connections on the game port are tried first; loopback connections map to the loopback
        // adapter, all others to the adapter that owns the local address.
        LibPcapLiveDevice? target = null;
        // Ordering by a bool descending puts game-port connections first.
        foreach (var c in connections.OrderByDescending(c => c.RemotePort == StreamTracker.GamePort))
        {
            target = IPAddress.IsLoopback(c.RemoteIp) || IPAddress.IsLoopback(c.LocalIp)
                ? devices.FirstOrDefault(IsLoopback)
                : devices.FirstOrDefault(d => d.Addresses.Any(a => c.LocalIp.Equals(a.Addr?.ipAddress)));
            if (target is not null) break;
        }
        // Any adapter already open is left as it was.
        if (target is null) { SetStatus("no Npcap adapter carries the game connection (VPN? use --device)"); return; }
        EnsureDevice(target, filter);
        SetStatus("capturing on " + Describe(target));
    }

    // Opens the adapter if none is open (replacing one bound to a different adapter); an open
    // adapter only gets its filter re-applied when the filter actually changed.
    private void EnsureDevice(LibPcapLiveDevice device, string filter)
    {
        lock (_gate)
        {
            // Only one adapter is ever open: moving to another closes the old one first.
            if (_device is not null && _device.Name != device.Name) CloseDeviceLocked();
            if (_device is null)
            {
                // The handler is attached before capture starts and detached in CloseDeviceLocked,
                // so a reopened device never gets it twice. The device is kept from here on, so a
                // failed open or filter is closed by the pass's CloseDevice.
                device.OnPacketArrival += OnPacketArrival;
                _device = device;
                device.Open(new DeviceConfiguration
                {
                    Mode = DeviceModes.None,
                    ReadTimeout = 100,
                    BufferSize = KernelBufferBytes
                });
                // The filter is set before StartCapture, so the first delivered packet already
                // matches it.
                device.Filter = filter;
                _filter = filter;
                DeviceDescription = Describe(device);
                device.StartCapture();
            }
            else if (_filter != filter)
            {
                _device.Filter = filter;
                _filter = filter;
            }
        }
    }

    private void CloseDevice()
    {
        lock (_gate) CloseDeviceLocked();
    }

    private void CloseDeviceLocked()
    {
        if (_device is null) return;
        // StopCapture can fail on a device whose capture already ended. The error is ignored so
        // that Close still runs.
        try { _device.StopCapture(); }
        catch (PcapException) { }
        _device.OnPacketArrival -= OnPacketArrival;
        _device.Close();
        _device = null;
        // Clearing the filter makes the next open apply it again.
        _filter = null;
    }

    private void OnPacketArrival(object sender, PacketCapture e)
    {
        // A throwing observer must not end the driver's capture thread, so everything except
        // OutOfMemoryException is swallowed.
        try { PacketArrived?.Invoke(e.GetPacket(), (LibPcapLiveDevice)sender); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { /* keep the driver thread alive */ }
    }

    private void SetStatus(string message)
    {
        // Only real changes are raised, so the 2-second poll does not repeat the same status.
        if (message == Status) return;
        Status = message;
        StatusChanged?.Invoke(message);
    }

    public static bool IsLoopback(LibPcapLiveDevice d) =>
        d.Name.Contains("Loopback", StringComparison.OrdinalIgnoreCase) ||
        (d.Description?.Contains("loopback", StringComparison.OrdinalIgnoreCase) ?? false);

    public static string Describe(LibPcapLiveDevice d) =>
        IsLoopback(d) ? "Loopback" : (string.IsNullOrWhiteSpace(d.Description) ? d.Name : d.Description!);
}
