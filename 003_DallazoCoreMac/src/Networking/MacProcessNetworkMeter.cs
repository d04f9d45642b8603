using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;

namespace Dallazo.Core.Mac.Networking;

/// <summary>
/// Per-process byte counters from <c>nettop -P -L 1 -x -J bytes_in,bytes_out</c>, which prints one
/// CSV line per process ("name.pid,bytes_in,bytes_out,") with its cumulative totals. nettop is
/// run in the background at most every <see cref="RefreshInterval"/>, so a sample never waits on
/// it; until the first run completes (or where nettop is missing) the meter reports
/// <see cref="ProcessNetworkTotals.Unsupported"/> and the sampler falls back to the NIC totals.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacProcessNetworkMeter : IProcessNetworkMeter
{
    private const string Nettop = "/usr/bin/nettop";
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan RunTimeout = TimeSpan.FromSeconds(10);

    private volatile IReadOnlyDictionary<int, (ulong In, ulong Out)>? _latest;
    private DateTime _lastRunUtc = DateTime.MinValue;
    private int _running;

    public ProcessNetworkTotals Sample(Guid sessionId, IReadOnlySet<int> pids)
    {
        ArgumentNullException.ThrowIfNull(pids);
        if (DateTime.UtcNow - _lastRunUtc >= RefreshInterval && Interlocked.Exchange(ref _running, 1) == 0)
        {
            _lastRunUtc = DateTime.UtcNow;
            _ = Task.Run(Refresh);
        }

        var latest = _latest;
        if (latest is null) return ProcessNetworkTotals.Unsupported;

        ulong sent = 0, received = 0;
        foreach (var pid in pids)
        {
            if (latest.TryGetValue(pid, out var bytes))
            {
                sent += bytes.Out;
                received += bytes.In;
            }
        }
        return new ProcessNetworkTotals(sent, received, true);
    }

    private void Refresh()
    {
        try
        {
            if (!File.Exists(Nettop)) return;
            var psi = new ProcessStartInfo(Nettop)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var a in new[] { "-P", "-L", "1", "-x", "-n", "-J", "bytes_in,bytes_out" }) psi.ArgumentList.Add(a);
            using var process = Process.Start(psi)!;
            var output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(RunTimeout))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return;
            }
            _latest = Parse(output.Result);
        }
        catch
        {
            // nettop failed; the previous totals stay.
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }

    /// <summary>"Google Chrome H.512,1234,567," -> 512 = (1234, 567); the header line has no pid.</summary>
    private static Dictionary<int, (ulong In, ulong Out)> Parse(string output)
    {
        var map = new Dictionary<int, (ulong, ulong)>();
        foreach (var line in output.Split('\n'))
        {
            var fields = line.Split(',');
            if (fields.Length < 3) continue;
            var dot = fields[0].LastIndexOf('.');
            if (dot < 0
                || !int.TryParse(fields[0].AsSpan(dot + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid)
                || !ulong.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var bytesIn)
                || !ulong.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var bytesOut)) continue;
            map[pid] = (bytesIn, bytesOut);
        }
        return map;
    }
}
