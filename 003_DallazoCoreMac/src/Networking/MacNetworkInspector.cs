using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Mac.Interop;
using Dallazo.Core.Models;
using Dallazo.Core.Networking;

namespace Dallazo.Core.Mac.Networking;

/// <summary>
/// Lists the sockets of a session's processes: each pid's socket descriptors
/// (<see cref="LibProc.ListFds"/>) read with <c>proc_pidfdinfo(PROC_PIDFDSOCKETINFO)</c>.
/// The service name comes from <c>/etc/services</c> (the local port for listeners, the remote
/// port otherwise).
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacNetworkInspector : INetworkInspector
{
    // struct socket_fdinfo = proc_fileinfo (24 bytes) + socket_info. Offsets below are from the
    // start of the buffer (sys/proc_info.h).
    // sizeof(struct socket_fdinfo) is 792; the call accepts a larger buffer.
    private const int SocketFdInfoSize = 1024;
    private const int SoiFamily = 24 + 160;
    private const int SoiKind = 24 + 232;
    private const int SoiProto = 24 + 240;
    // in_sockinfo, at the start of soi_proto (and of tcp_sockinfo).
    private const int InsiFport = SoiProto + 0;
    private const int InsiLport = SoiProto + 4;
    private const int InsiVflag = SoiProto + 24;
    private const int InsiFaddr = SoiProto + 32;
    private const int InsiLaddr = SoiProto + 48;
    // tcp_sockinfo.tcpsi_state, after the 80-byte in_sockinfo.
    private const int TcpsiState = SoiProto + 80;

    private const int SOCKINFO_IN = 1;
    private const int SOCKINFO_TCP = 2;
    private const int AF_INET = 2;
    private const int AF_INET6 = 30;
    private const byte INI_IPV4 = 0x1;

    private readonly Lazy<Dictionary<(int Port, NetworkProtocol Protocol), string>> _services = new(ServicesFile.Read);

    public IReadOnlyList<NetworkConnectionSnapshot> Snapshot(IReadOnlySet<int> pids)
    {
        ArgumentNullException.ThrowIfNull(pids);
        var result = new List<NetworkConnectionSnapshot>();
        IntPtr buf = Marshal.AllocHGlobal(SocketFdInfoSize);
        try
        {
            foreach (var pid in pids)
            {
                string? name = null;
                foreach (var (fd, type) in LibProc.ListFds(pid))
                {
                    if (type != LibProc.PROX_FDTYPE_SOCKET) continue;
                    if (LibProc.proc_pidfdinfo(pid, fd, LibProc.PROC_PIDFDSOCKETINFO, buf, SocketFdInfoSize) < TcpsiState + 4) continue;
                    var kind = Marshal.ReadInt32(buf, SoiKind);
                    var family = Marshal.ReadInt32(buf, SoiFamily);
                    // Only internet sockets: unix-domain and kernel-control sockets are skipped.
                    if (kind is not (SOCKINFO_IN or SOCKINFO_TCP) || family is not (AF_INET or AF_INET6)) continue;

                    name ??= LibProc.TryGetNameAndThreads(pid).Name ?? pid.ToString(CultureInfo.InvariantCulture);
                    var protocol = kind == SOCKINFO_TCP ? NetworkProtocol.Tcp : NetworkProtocol.Udp;
                    var v4 = (Marshal.ReadByte(buf, InsiVflag) & INI_IPV4) != 0;
                    var localPort = ReadPort(buf, InsiLport);
                    var remotePort = ReadPort(buf, InsiFport);
                    var state = protocol == NetworkProtocol.Tcp
                        ? MapTcpState(Marshal.ReadInt32(buf, TcpsiState))
                        : TcpConnectionState.Unknown;
                    var servicePort = state == TcpConnectionState.Listen || remotePort == 0 ? localPort : remotePort;
                    result.Add(new NetworkConnectionSnapshot(
                        pid,
                        name,
                        protocol,
                        ReadAddress(buf, InsiLaddr, v4),
                        localPort,
                        ReadAddress(buf, InsiFaddr, v4),
                        remotePort,
                        state,
                        _services.Value.GetValueOrDefault((servicePort, protocol), string.Empty)));
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
        return result;
    }

    /// <summary>The port sits in the low 16 bits of the int, in network byte order.</summary>
    private static int ReadPort(IntPtr buf, int offset)
        => BinaryPrimitives.ReverseEndianness((ushort)Marshal.ReadInt32(buf, offset));

    /// <summary>in4in6_addr keeps an IPv4 address in its last 4 bytes; IPv6 uses all 16.</summary>
    private static string ReadAddress(IntPtr buf, int offset, bool v4)
    {
        var bytes = new byte[v4 ? 4 : 16];
        Marshal.Copy(buf + offset + (v4 ? 12 : 0), bytes, 0, bytes.Length);
        var ip = new IPAddress(bytes);
        return (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();
    }

    /// <summary>TSI_S_* values of tcp_sockinfo.tcpsi_state.</summary>
    private static TcpConnectionState MapTcpState(int state) => state switch
    {
        0 => TcpConnectionState.Closed,
        1 => TcpConnectionState.Listen,
        2 => TcpConnectionState.SynSent,
        3 => TcpConnectionState.SynReceived,
        4 => TcpConnectionState.Established,
        5 => TcpConnectionState.CloseWait,
        6 => TcpConnectionState.FinWait1,
        7 => TcpConnectionState.Closing,
        8 => TcpConnectionState.LastAck,
        9 => TcpConnectionState.FinWait2,
        10 => TcpConnectionState.TimeWait,
        _ => TcpConnectionState.Unknown,
    };
}
