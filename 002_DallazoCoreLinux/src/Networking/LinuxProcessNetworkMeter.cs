using System.Globalization;
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;

namespace Dallazo.Core.Linux.Networking;

/// <summary>
/// Linux keeps byte counters per network namespace, not per process. A session whose processes
/// all live in namespaces of their own (a container, <c>unshare -n</c>) is metered from those
/// namespaces' <c>/proc/&lt;pid&gt;/net/dev</c>; a session sharing the host's namespace reports
/// <see cref="ProcessNetworkTotals.Unsupported"/>, and the sampler falls back to the NIC totals.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxProcessNetworkMeter : IProcessNetworkMeter
{
    public ProcessNetworkTotals Sample(Guid sessionId, IReadOnlySet<int> pids)
    {
        ArgumentNullException.ThrowIfNull(pids);
        var own = ReadNamespace("self");
        if (own is null) return ProcessNetworkTotals.Unsupported;

        // One pid per namespace: all pids in a namespace read the same counters.
        var byNamespace = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var pid in pids)
        {
            var ns = ReadNamespace(pid.ToString(CultureInfo.InvariantCulture));
            if (ns is null) continue;
            if (ns == own) return ProcessNetworkTotals.Unsupported;
            byNamespace.TryAdd(ns, pid);
        }
        if (byNamespace.Count == 0) return ProcessNetworkTotals.Unsupported;

        ulong sent = 0, received = 0;
        foreach (var pid in byNamespace.Values)
        {
            var (tx, rx) = ReadNetDev(pid);
            sent += tx;
            received += rx;
        }
        return new ProcessNetworkTotals(sent, received, true);
    }

    /// <summary>The namespace link, e.g. "net:[4026531840]"; null for a gone or unreadable pid.</summary>
    private static string? ReadNamespace(string pid)
    {
        try { return new FileInfo($"/proc/{pid}/ns/net").LinkTarget; }
        catch { return null; }
    }

    /// <summary>
    /// Sums every interface but loopback in /proc/&lt;pid&gt;/net/dev:
    /// "  eth0: rxbytes rxpackets ... (8 receive fields) txbytes ...".
    /// </summary>
    private static (ulong Sent, ulong Received) ReadNetDev(int pid)
    {
        ulong tx = 0, rx = 0;
        try
        {
            foreach (var line in File.ReadLines($"/proc/{pid}/net/dev").Skip(2))
            {
                var colon = line.IndexOf(':');
                if (colon < 0 || line[..colon].Trim() == "lo") continue;
                var fields = line[(colon + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 9) continue;
                if (ulong.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var r)) rx += r;
                if (ulong.TryParse(fields[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out var t)) tx += t;
            }
        }
        catch
        {
            // The process left while it was read.
        }
        return (tx, rx);
    }
}
