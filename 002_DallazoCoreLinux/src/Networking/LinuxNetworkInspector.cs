/*
 * Lists the given processes' sockets in one pass. Snapshot first maps every socket inode the pids
 * hold to its owner. It then reads each /proc/net table and keeps only the rows whose inode is in
 * that map. For each kept row it decodes both endpoints with TryParseEndpoint and, for TCP, the
 * state with MapTcpState. Service names are loaded from ServicesFile on first use and reused
 * across calls.
 */
using System.Globalization;
using System.Net;
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Linux.Interop;
using Dallazo.Core.Models;
using Dallazo.Core.Networking;

namespace Dallazo.Core.Linux.Networking;

/// <summary>
/// Lists the sockets of a session's processes: each pid's socket inodes
/// (<see cref="ProcFs.EnumerateSocketInodes"/>) joined with the socket tables in
/// <c>/proc/net/tcp</c>, <c>tcp6</c>, <c>udp</c> and <c>udp6</c>. The service name comes from
/// <c>/etc/services</c> (the local port for listeners, the remote port otherwise).
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxNetworkInspector : INetworkInspector
{
    private static readonly (string File, NetworkProtocol Protocol, bool V6)[] Tables =
    [
        ("/proc/net/tcp", NetworkProtocol.Tcp, false),
        ("/proc/net/tcp6", NetworkProtocol.Tcp, true),
        ("/proc/net/udp", NetworkProtocol.Udp, false),
        ("/proc/net/udp6", NetworkProtocol.Udp, true),
    ];

    /// <summary>
    /// Keyed by port and protocol, so TCP and UDP entries for the same port number stay separate.
    /// </summary>
    private readonly Lazy<Dictionary<(int Port, NetworkProtocol Protocol), string>> _services = new(ServicesFile.Read);

    public IReadOnlyList<NetworkConnectionSnapshot> Snapshot(IReadOnlySet<int> pids)
    {
        ArgumentNullException.ThrowIfNull(pids);
        // A socket inode held by several pids, as after a fork, is credited to the pid enumerated
        // first, because TryAdd ignores later ones. The process name is read only for pids that
        // hold a socket. When comm can't be read, the pid as text is used instead.
        var owners = new Dictionary<long, (int Pid, string Name)>();
        foreach (var pid in pids)
        {
            string? name = null;
            foreach (var inode in ProcFs.EnumerateSocketInodes(pid))
            {
                name ??= ProcFs.TryReadComm(pid) ?? pid.ToString(CultureInfo.InvariantCulture);
                owners.TryAdd(inode, (pid, name));
            }
        }
        // With no inodes, no table is read.
        if (owners.Count == 0) return [];

        var result = new List<NetworkConnectionSnapshot>();
        foreach (var (file, protocol, v6) in Tables)
        {
            IEnumerable<string> lines;
            // Skip(1) drops the header row. ToList reads the whole file inside the try, so a
            // missing or unreadable table is skipped rather than failing partway through.
            try { lines = File.ReadLines(file).Skip(1).ToList(); }
            catch { continue; }

            foreach (var line in lines)
            {
                // sl local_address rem_address st tx_queue:rx_queue tr:tm->when retrnsmt uid timeout inode
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // The inode is the tenth field. Short rows and rows with a non-numeric inode are
                // ignored.
                if (parts.Length < 10) continue;
                if (!long.TryParse(parts[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out var inode)
                    || !owners.TryGetValue(inode, out var owner)) continue;
                if (!TryParseEndpoint(parts[1], v6, out var localAddress, out var localPort)
                    || !TryParseEndpoint(parts[2], v6, out var remoteAddress, out var remotePort)) continue;

                var state = protocol == NetworkProtocol.Tcp
                    ? MapTcpState(parts[3])
                    : TcpConnectionState.Unknown;
                // Example: a TCP listener on 8080 looks up port 8080, and a connection to remote
                // port 443 looks up 443. UDP rows always get state Unknown, so an unconnected UDP
                // socket (remote port 0) falls back to its local port.
                var servicePort = state == TcpConnectionState.Listen || remotePort == 0 ? localPort : remotePort;
                result.Add(new NetworkConnectionSnapshot(
                    owner.Pid,
                    owner.Name,
                    protocol,
                    localAddress,
                    localPort,
                    remoteAddress,
                    remotePort,
                    state,
                    _services.Value.GetValueOrDefault((servicePort, protocol), string.Empty)));
            }
        }
        return result;
    }

    /// <summary>
    /// "0100007F:1F90" is 127.0.0.1:8080: the address is the kernel's in-memory words printed
    /// in hex (each 32-bit word in host byte order), the port is plain hex.
    /// </summary>
    private static bool TryParseEndpoint(string text, bool v6, out string address, out int port)
    {
        address = string.Empty;
        port = 0;
        var colon = text.IndexOf(':');
        if (colon < 0) return false;
        var hex = text.AsSpan(0, colon);
        // The port is parsed before the address length is checked. If either step fails, the
        // method returns false and address stays empty.
        if (!int.TryParse(text.AsSpan(colon + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out port)) return false;
        if (hex.Length != (v6 ? 32 : 8)) return false;

        var bytes = new byte[hex.Length / 2];
        // Each 8-digit hex word is parsed as a number and written back in this machine's byte
        // order with BitConverter. On a little-endian machine, "0100007F" becomes 0x0100007F and
        // is written as 7F 00 00 01, which IPAddress reads as 127.0.0.1. An IPv6 address is four
        // such words.
        for (var word = 0; word < bytes.Length / 4; word++)
        {
            if (!uint.TryParse(hex.Slice(word * 8, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)) return false;
            BitConverter.TryWriteBytes(bytes.AsSpan(word * 4, 4), value);
        }
        var ip = new IPAddress(bytes);
        // IPv4 clients of a dual-stack socket show up in tcp6 as ::ffff:a.b.c.d.
        address = (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();
        return true;
    }

    /// <summary>
    /// Matches two-digit uppercase hex codes exactly. Any other string, lowercase included, maps to
    /// Unknown.
    /// </summary>
    private static TcpConnectionState MapTcpState(string hex) => hex switch
    {
        "01" => TcpConnectionState.Established,
        "02" => TcpConnectionState.SynSent,
        "03" => TcpConnectionState.SynReceived,
        "04" => TcpConnectionState.FinWait1,
        "05" => TcpConnectionState.FinWait2,
        "06" => TcpConnectionState.TimeWait,
        "07" => TcpConnectionState.Closed,
        "08" => TcpConnectionState.CloseWait,
        "09" => TcpConnectionState.LastAck,
        "0A" => TcpConnectionState.Listen,
        "0B" => TcpConnectionState.Closing,
        _ => TcpConnectionState.Unknown,
    };
}
