using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Dallazo.Core.Windows.Interop;

/// <summary>
/// The IP helper's owner tables: every TCP and UDP endpoint of the machine with its owning pid.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class IpHlpApi
{
    private const string Lib = "iphlpapi.dll";

    public const int AF_INET = 2;
    public const int AF_INET6 = 23;
    public const int ERROR_INSUFFICIENT_BUFFER = 122;
    public const int TCP_TABLE_OWNER_PID_ALL = 5;
    public const int UDP_TABLE_OWNER_PID = 1;

    /// <summary>Fills <paramref name="table"/> with a MIB_TCPTABLE_OWNER_PID or MIB_TCP6TABLE_OWNER_PID.</summary>
    [DllImport(Lib)]
    public static extern int GetExtendedTcpTable(byte[] table, ref int size, bool order, int family, int tableClass, int reserved);

    /// <summary>Fills <paramref name="table"/> with a MIB_UDPTABLE_OWNER_PID or MIB_UDP6TABLE_OWNER_PID.</summary>
    [DllImport(Lib)]
    public static extern int GetExtendedUdpTable(byte[] table, ref int size, bool order, int family, int tableClass, int reserved);
}
