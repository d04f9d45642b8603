/*
 * Fills a platform-neutral system snapshot with macOS details, read mostly from sysctl keys. Each
 * read is passed to Safe along with a fallback value. Used memory is derived from page counts, not
 * read directly. The GPU list comes from parsing the text output of system_profiler, which Enrich
 * runs as a child process with a timeout.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Mac.Interop;
using Dallazo.Core.Models;
using Dallazo.Core.SystemInfo;

namespace Dallazo.Core.Mac.SystemInfo;

/// <summary>
/// macOS details read with sysctl: product version and build (kern.osproductversion,
/// kern.osversion), CPU brand, vendor, physical cores and clocks (machdep.cpu.*, hw.*; Apple
/// silicon publishes no clock), installed and used memory (hw.memsize, vm.page_*_count), plus
/// the GPUs from <c>system_profiler SPDisplaysDataType</c>.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacSystemInfoProvider : SystemInfoProviderBase
{
    public MacSystemInfoProvider(ISystemClock clock) : base(clock)
    {
    }

    /// <summary>
    /// Returns a copy of the incoming snapshot with these fields replaced; the two frequency fields
    /// are sysctl hertz divided by a million.
    /// </summary>
    protected override SystemInfoSnapshot Enrich(SystemInfoSnapshot snapshot, CancellationToken cancellationToken)
    {
        var (total, used) = ReadMemory();
        return snapshot with
        {
            OsName = "macOS",
            OsVersion = Safe(() => SysctlNative.TryGetString("kern.osproductversion"), null),
            OsBuild = Safe(() => SysctlNative.TryGetString("kern.osversion"), null),
            CpuModel = Safe(() => SysctlNative.TryGetString("machdep.cpu.brand_string"), null),
            // Intel Macs publish the vendor string; Apple silicon has none.
            CpuVendor = Safe(() => SysctlNative.TryGetString("machdep.cpu.vendor"), null)
                ?? (RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "Apple" : null),
            PhysicalCores = Safe(() => (int?)SysctlNative.TryGetInt64("hw.physicalcpu"), null),
            CurrentFrequencyMhz = Safe(() => SysctlNative.TryGetInt64("hw.cpufrequency") / 1e6, null),
            MaxFrequencyMhz = Safe(() => SysctlNative.TryGetInt64("hw.cpufrequency_max") / 1e6, null),
            CpuL2CacheBytes = Safe(() => SysctlNative.TryGetInt64("hw.l2cachesize"), null),
            CpuL3CacheBytes = Safe(() => SysctlNative.TryGetInt64("hw.l3cachesize"), null),
            TotalRamBytes = total,
            UsedRamBytes = used,
            Gpus = Safe(ReadGpus, Array.Empty<GpuInfo>()),
        };
    }

    /// <summary>
    /// Used is what Activity Monitor counts as app, wired and compressed memory: installed memory
    /// less the free, speculative and file-backed (cache) pages.
    /// </summary>
    private static (long? Total, long? Used) ReadMemory()
    {
        // The sysctl values are byte counts for the memory size and page counts for the vm
        // entries, so the counts are multiplied by the page size below.
        var total = Safe(() => SysctlNative.TryGetInt64("hw.memsize"), null);
        var pageSize = Safe(() => SysctlNative.TryGetInt64("hw.pagesize"), null);
        var free = Safe(() => SysctlNative.TryGetInt64("vm.page_free_count"), null);
        // A missing speculative or file-backed count is treated as 0. A missing total, page size
        // or free count leaves Used as null, while Total still returns what was read.
        var speculative = Safe(() => SysctlNative.TryGetInt64("vm.page_speculative_count"), null) ?? 0;
        var fileBacked = Safe(() => SysctlNative.TryGetInt64("vm.page_pageable_external_count"), null) ?? 0;
        if (total is not long t || pageSize is not long page || free is not long f)
        {
            return (total, null);
        }
        // For example, 17,179,869,184 bytes with 16,384-byte pages and 100,000 free, 20,000
        // speculative and 200,000 file-backed pages gives 17,179,869,184 - 320,000 * 16,384 =
        // 11,936,989,184 bytes used.
        return (t, Math.Max(0L, t - (f + speculative + fileBacked) * page));
    }

    /// <summary>
    /// One GpuInfo per "Chipset Model:" block; "VRAM (Total): 8 GB" (discrete cards) gives the
    /// dedicated memory, and a card with its own VRAM counts as discrete.
    /// </summary>
    private static IReadOnlyList<GpuInfo> ReadGpus()
    {
        // A failed start, a timeout or an exception gives null, and null or empty output yields an
        // empty list.
        var output = RunProcess("/usr/sbin/system_profiler", "SPDisplaysDataType", TimeSpan.FromSeconds(15));
        var gpus = new List<GpuInfo>();
        if (string.IsNullOrEmpty(output))
        {
            return gpus;
        }

        string? name = null;
        long? vram = null;
        string? vendor = null;
        // Emits the GPU collected so far, if one was started by a chipset line, then clears all
        // three fields so values don't carry into the next block.
        void Flush()
        {
            if (name is not null)
            {
                // Only a card that reported a VRAM line counts as discrete.
                gpus.Add(new GpuInfo(name, vram, DriverVersion: null, IsDiscrete: vram is not null) { Vendor = vendor });
            }
            name = null;
            vram = null;
            vendor = null;
        }

        // Lines are trimmed and split at their first colon. Lines without a colon are skipped, and
        // keys other than the three below are ignored, including section headings whose value is
        // empty.
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            var key = line[..colon];
            var value = line[(colon + 1)..].Trim();
            if (key == "Chipset Model")
            {
                Flush();
                name = value;
            }
            else if (key == "Vendor")
            {
                vendor = value;
            }
            else if (key.StartsWith("VRAM", StringComparison.Ordinal))
            {
                vram = ParseSize(value);
            }
        }
        // The last block has no following chipset line, so it is flushed here.
        Flush();
        return gpus;
    }

    /// <summary>"8 GB" -> 8 GiB, "1536 MB" -> 1.5 GiB; null when not a size.</summary>
    private static long? ParseSize(string text)
    {
        // Only the first two space-separated tokens are used; for example, "1536 MB" gives 1536 *
        // 1024 * 1024 = 1,610,612,736 bytes, and a unit other than GB or MB gives null.
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
        {
            return null;
        }
        return parts[1] switch
        {
            "GB" => n * 1024L * 1024 * 1024,
            "MB" => n * 1024L * 1024,
            _ => null,
        };
    }

    private static string? RunProcess(string fileName, string arguments, TimeSpan timeout)
    {
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            if (!process.Start())
            {
                return null;
            }
            // Standard output is drained asynchronously before the wait, so a full pipe cannot
            // keep the child from exiting.
            var stdout = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(timeout))
            {
                // On timeout the child and its descendants are killed, and no partial output is
                // returned.
                try { process.Kill(entireProcessTree: true); } catch { }
                return null;
            }
            return stdout.Result;
        }
        catch
        {
            return null;
        }
    }
}
