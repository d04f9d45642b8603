using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Networking;
using static Dallazo.Core.Windows.Interop.IpHlpApi;

namespace Dallazo.Core.Windows.Networking;

/// <summary>
/// Lists the sockets of a session's processes from the IP helper's owner tables (TCP and UDP, IPv4
/// and IPv6), which give each endpoint's owning pid. The service name comes from the services file
/// under <c>drivers\etc</c> (the local port for listeners, the remote port otherwise).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsNetworkInspector : INetworkInspector
{
    /// <summary>
    /// Each table's row layout: its size and the byte offsets of its fields (-1 where UDP rows have
    /// none). Addresses are in network order, ports in network order in a DWORD's first two bytes.
    /// </summary>
    private static readonly (NetworkProtocol Protocol, int Family, int RowSize, int LocalAddress, int LocalPort,
        int RemoteAddress, int RemotePort, int State, int Pid)[] Tables =
    [
        (NetworkProtocol.Tcp, AF_INET, 24, 4, 8, 12, 16, 0, 20),
        (NetworkProtocol.Tcp, AF_INET6, 56, 0, 20, 24, 44, 48, 52),
        (NetworkProtocol.Udp, AF_INET, 12, 0, 4, -1, -1, -1, 8),
        (NetworkProtocol.Udp, AF_INET6, 28, 0, 20, -1, -1, -1, 24),
    ];

    private readonly Lazy<Dictionary<(int Port, NetworkProtocol Protocol), string>> _services = new(() =>
        ServicesFile.Read(Path.Combine(Environment.SystemDirectory, "drivers", "etc", "services")));

    public IReadOnlyList<NetworkConnectionSnapshot> Snapshot(IReadOnlySet<int> pids)
    {
        ArgumentNullException.ThrowIfNull(pids);
        var names = new Dictionary<int, string>();
        var result = new List<NetworkConnectionSnapshot>();
        foreach (var t in Tables)
        {
            var table = ReadTable(t.Protocol, t.Family);
            if (table is null) continue;
            var rows = BinaryPrimitives.ReadInt32LittleEndian(table);
            for (var i = 0; i < rows; i++)
            {
                // The rows follow the DWORD entry count.
                var row = table.AsSpan(4 + i * t.RowSize, t.RowSize);
                var pid = BinaryPrimitives.ReadInt32LittleEndian(row[t.Pid..]);
                if (!pids.Contains(pid)) continue;

                var localPort = Port(row, t.LocalPort);
                var remotePort = t.RemotePort < 0 ? 0 : Port(row, t.RemotePort);
                // MIB_TCP_STATE numbers Closed (1) to DeleteTcb (12) in TcpConnectionState's order.
                var state = t.State < 0 ? TcpConnectionState.Unknown : (TcpConnectionState)BinaryPrimitives.ReadInt32LittleEndian(row[t.State..]);
                var servicePort = state == TcpConnectionState.Listen || remotePort == 0 ? localPort : remotePort;
                if (!names.TryGetValue(pid, out var name))
                {
                    names[pid] = name = ProcessName(pid);
                }
                result.Add(new NetworkConnectionSnapshot(
                    pid,
                    name,
                    t.Protocol,
                    Address(row, t.LocalAddress, t.Family),
                    localPort,
                    t.RemoteAddress < 0 ? string.Empty : Address(row, t.RemoteAddress, t.Family),
                    remotePort,
                    state,
                    _services.Value.GetValueOrDefault((servicePort, t.Protocol), string.Empty)));
            }
        }
        return result;
    }

    /// <summary>The table, asked for again while it grows between the size query and the read; null on failure.</summary>
    private static byte[]? ReadTable(NetworkProtocol protocol, int family)
    {
        var size = 0;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var table = new byte[size];
            var rc = protocol == NetworkProtocol.Tcp
                ? GetExtendedTcpTable(table, ref size, false, family, TCP_TABLE_OWNER_PID_ALL, 0)
                : GetExtendedUdpTable(table, ref size, false, family, UDP_TABLE_OWNER_PID, 0);
            if (rc == 0) return table;
            if (rc != ERROR_INSUFFICIENT_BUFFER) return null;
        }
        return null;
    }

    private static int Port(ReadOnlySpan<byte> row, int offset) => row[offset] << 8 | row[offset + 1];

    private static string Address(ReadOnlySpan<byte> row, int offset, int family)
    {
        var ip = new IPAddress(row.Slice(offset, family == AF_INET ? 4 : 16));
        // IPv4 clients of a dual-stack socket show up in the IPv6 table as ::ffff:a.b.c.d.
        return (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();
    }

    private static string ProcessName(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.ProcessName;
        }
        catch
        {
            return pid.ToString(CultureInfo.InvariantCulture);
        }
    }
}
