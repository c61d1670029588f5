/*
 * Declares the connection tuple and the option that forces a capture adapter by name.
 */
using System.Net;

namespace CubeRadar.Core.Capture;

public readonly record struct GameConnection(IPAddress LocalIp, ushort LocalPort, IPAddress RemoteIp, ushort RemotePort);

public sealed class LiveSnifferOptions
{
    public string? DeviceName { get; set; }
}
