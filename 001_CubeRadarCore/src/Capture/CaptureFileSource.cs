using SharpPcap;
using SharpPcap.LibPcap;

namespace CubeRadar.Core.Capture;

/// <summary>
/// Read a .pcapng or .pcap file and hand back its packets. Any .pcapng this tool
/// writes is ready-made test input.
/// </summary>
public static class CaptureFileSource
{
    public static long ReadAll(string path, Action<RawCapture> onPacket, CancellationToken ct = default)
    {
        long n = 0;
        using var dev = new CaptureFileReaderDevice(path);
        dev.Open();
        // Reading stops on cancellation or on the first status other than PacketRead. The return
        // value counts packets delivered.
        while (!ct.IsCancellationRequested && dev.GetNextPacket(out var packet) == GetPacketStatus.PacketRead)
        {
            n++;
            onPacket(packet.GetPacket());
        }
        return n;
    }
}
