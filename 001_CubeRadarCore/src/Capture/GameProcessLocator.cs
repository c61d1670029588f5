using System.Net;
using System.Runtime.InteropServices;

namespace CubeRadar.Core.Capture;

/// <summary>
/// Finds the game by what it does rather than by its name: the game is whichever process holds a TCP
/// connection to the game port. Reads Windows' IPv4 TCP table with each connection's owning process;
/// elsewhere there is no such table and nothing is found.
/// </summary>
public static class GameProcessLocator
{
    const int AfInet = 2, TcpTableOwnerPidAll = 5, StateEstablished = 5;

    /// <summary>The processes with an established connection to port 13328.</summary>
    public static int[] FindGameProcessIds() =>
        ReadTable().Where(r => r.Connection.RemotePort == StreamTracker.GamePort).Select(r => r.Pid).Distinct().ToArray();

    /// <summary>Every established connection of these processes, the game port's and the others.</summary>
    public static List<GameConnection> FindConnections(int[] pids) =>
        ReadTable().Where(r => pids.Contains(r.Pid)).Select(r => r.Connection).ToList();

    static List<(int Pid, GameConnection Connection)> ReadTable()
    {
        var rows = new List<(int, GameConnection)>();
        if (!OperatingSystem.IsWindows()) return rows;
        int size = 0;
        // The first call only reports the size the table needs.
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, AfInet, TcpTableOwnerPidAll, 0);
        var table = Marshal.AllocHGlobal(size);
        try
        {
            if (GetExtendedTcpTable(table, ref size, false, AfInet, TcpTableOwnerPidAll, 0) != 0) return rows;
            int count = Marshal.ReadInt32(table);
            // Each MIB_TCPROW_OWNER_PID is six u32: state, local address, local port, remote
            // address, remote port, owning pid. Addresses and ports are in network byte order.
            for (int i = 0; i < count; i++)
            {
                var row = table + 4 + i * 24;
                if (Marshal.ReadInt32(row) != StateEstablished) continue;
                var connection = new GameConnection(
                    new IPAddress((uint)Marshal.ReadInt32(row, 4)), Port(Marshal.ReadInt32(row, 8)),
                    new IPAddress((uint)Marshal.ReadInt32(row, 12)), Port(Marshal.ReadInt32(row, 16)));
                rows.Add((Marshal.ReadInt32(row, 20), connection));
            }
        }
        finally { Marshal.FreeHGlobal(table); }
        return rows;
    }

    static ushort Port(int networkOrder) => (ushort)((networkOrder & 0xFF) << 8 | (networkOrder >> 8) & 0xFF);

    [DllImport("iphlpapi.dll")]
    static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, uint reserved);
}
