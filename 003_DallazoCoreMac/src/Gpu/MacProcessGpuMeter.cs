using System.Diagnostics;
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;

namespace Dallazo.Core.Mac.Gpu;

/// <summary>
/// macOS has no public per-process GPU counters, so the meter reports
/// <see cref="ProcessGpuSample.Unsupported"/>, annotated with the adapter name that
/// <c>system_profiler SPDisplaysDataType</c> reports ("Chipset Model: Apple M2").
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacProcessGpuMeter : IProcessGpuMeter
{
    // Discovery runs off the sampling path: system_profiler takes a second or more.
    private volatile string? _adapterName;
    private int _detectStarted;

    public ProcessGpuSample Sample(Guid sessionId, IReadOnlySet<int> pids)
    {
        if (Interlocked.Exchange(ref _detectStarted, 1) == 0)
        {
            _ = Task.Run(() => _adapterName = DetectAdapterNames().FirstOrDefault());
        }
        ProcessGpuSample unsupported = ProcessGpuSample.Unsupported;
        unsupported.AdapterName = _adapterName;
        return unsupported;
    }

    /// <summary>Every "Chipset Model:" value in system_profiler's display report, in order; empty on failure.</summary>
    internal static IReadOnlyList<string> DetectAdapterNames()
    {
        var names = new List<string>();
        try
        {
            var psi = new ProcessStartInfo("/usr/sbin/system_profiler")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.ArgumentList.Add("SPDisplaysDataType");
            using var process = Process.Start(psi)!;
            var output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(TimeSpan.FromSeconds(15)))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return names;
            }
            foreach (var raw in output.Result.Split('\n'))
            {
                var line = raw.Trim();
                if (line.StartsWith("Chipset Model:", StringComparison.Ordinal) && line["Chipset Model:".Length..].Trim() is { Length: > 0 } name)
                {
                    names.Add(name);
                }
            }
        }
        catch
        {
            // GPU enumeration is best-effort.
        }
        return names;
    }
}
