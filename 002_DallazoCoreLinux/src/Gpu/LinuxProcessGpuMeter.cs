using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;

namespace Dallazo.Core.Linux.Gpu;

/// <summary>
/// Linux GPU adapter. Reports <see cref="ProcessGpuSample.Unsupported"/>,
/// annotated with the adapter name discovered through lspci.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxProcessGpuMeter : IProcessGpuMeter
{
    // Adapter-name discovery happens off the sampling path so sampling
    // never blocks on a synchronous lspci invocation.
    private volatile string? _adapterName;
    /// <summary>
    /// 0 until the first Sample call, then 1. Interlocked.Exchange ensures detection starts only once,
    /// even under concurrent sampling.
    /// </summary>
    private int _detectStarted;

    /// <summary>
    /// Early samples carry a null adapter name until background detection finishes. If detection
    /// finds nothing, the name stays null.
    /// </summary>
    public ProcessGpuSample Sample(Guid sessionId, IReadOnlySet<int> pids)
    {
        if (System.Threading.Interlocked.Exchange(ref _detectStarted, 1) == 0)
        {
            // Once-per-meter detection, run in the background.
            _ = System.Threading.Tasks.Task.Run(DetectAdapterName);
        }
        // Sets AdapterName on the value returned by Unsupported.
        ProcessGpuSample unsupported = ProcessGpuSample.Unsupported;
        unsupported.AdapterName = _adapterName;
        return unsupported;
    }

    private void DetectAdapterName()
    {
        try
        {
            string? raw = RunWithTimeout("lspci", string.Empty, TimeSpan.FromSeconds(4));
            if (string.IsNullOrEmpty(raw)) return;
            foreach (string rawLine in raw.Split('\n'))
            {
                string line = rawLine.Trim();
                // The first matching device line wins, so on multi-GPU machines only one adapter
                // is reported.
                if (line.Contains("VGA compatible controller", StringComparison.OrdinalIgnoreCase)
                    || line.Contains("3D controller", StringComparison.OrdinalIgnoreCase)
                    || line.Contains("Display controller", StringComparison.OrdinalIgnoreCase))
                {
                    int colon = line.IndexOf(": ", StringComparison.Ordinal);
                    // Drops the slot prefix up to the first ": ". A line without it is kept whole.
                    string name = colon >= 0 && colon + 2 < line.Length
                        ? line[(colon + 2)..].Trim()
                        : line;
                    if (name.Length > 0)
                    {
                        _adapterName = name;
                        return;
                    }
                }
            }
        }
        catch { /* GPU enumeration is best-effort */ }
    }

    private static string? RunWithTimeout(string fileName, string arguments, TimeSpan timeout)
    {
        try
        {
            using Process process = new()
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                },
            };
            if (!process.Start()) return null;
            // Output is read in the background, so a full pipe cannot stall the child and the
            // timeout bounds the whole run.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit((int)timeout.TotalMilliseconds))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return null;
            }
            return outputTask.GetAwaiter().GetResult();
        }
        catch { return null; }
    }
}
