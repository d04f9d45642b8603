/*
 * Fills in the Linux-specific fields of a snapshot produced by SystemInfoProviderBase: OS name and
 * version, kernel release, CPU model, vendor and core count, clock speeds, RAM totals, GPU names,
 * and whether each disk is solid-state. Each reader parses text from /etc, /proc or /sys, or the
 * output of lspci. Each reader is wrapped in a call to Safe together with a null, zero or empty
 * default for its field. Enrich calls the readers once per snapshot and merges their results with
 * a with-expression, so every other field of the base snapshot carries over unchanged.
 */
using System.Diagnostics;
using System.Globalization;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.SystemInfo;

namespace Dallazo.Core.Linux.SystemInfo;

/// <summary>
/// Best-effort Linux introspection without depending on libprocfs or dbus.
/// Everything is read out of /proc, /sys and /etc files; a single external tool
/// (lspci) is used for GPU enumeration and is safely absent on constrained
/// containers, in which case the GPU list is empty.
/// </summary>
public sealed class LinuxSystemInfoProvider : SystemInfoProviderBase
{
    public LinuxSystemInfoProvider(ISystemClock clock) : base(clock)
    {
    }

    /// <summary>
    /// Each disk name is passed to ProbeSolidState as a mount path, and a disk whose mount isn't
    /// matched gets IsSolidState null. OsBuild is the trimmed kernel release string.
    /// </summary>
    protected override SystemInfoSnapshot Enrich(SystemInfoSnapshot snapshot, CancellationToken cancellationToken)
    {
        var (osName, osVersion) = ReadOsRelease();
        var (cpuModel, cpuVendor, physicalCores) = ReadCpuInfo();
        var (current, max) = ReadFrequencies();
        var (total, used) = ReadMemory();
        var disks = snapshot.Disks.Select(d =>
        {
            // Enrich disk rotational state via rotational bit of the
            // block device exposed by the mount path.
            return d with { IsSolidState = ProbeSolidState(d.Name) };
        }).ToList();

        return snapshot with
        {
            OsName = osName,
            OsVersion = osVersion,
            OsBuild = Safe(() => File.ReadAllText("/proc/sys/kernel/osrelease").Trim(), default(string?)),
            CpuModel = cpuModel,
            CpuVendor = cpuVendor,
            PhysicalCores = physicalCores,
            CurrentFrequencyMhz = current,
            MaxFrequencyMhz = max,
            TotalRamBytes = total,
            UsedRamBytes = used,
            Gpus = ReadGpus(),
            Disks = disks
        };
    }

    /// <summary>
    /// Parses KEY=VALUE lines and skips lines with no '=' or with '=' at the start. Surrounding
    /// double quotes are trimmed, and a repeated key keeps its last value. PRETTY_NAME is used when
    /// it is non-empty, otherwise NAME, and VERSION_ID gives the version. For PRETTY_NAME="Example
    /// OS 1.0" and VERSION_ID="1.0", the result is ("Example OS 1.0", "1.0").
    /// </summary>
    private static (string? Name, string? Version) ReadOsRelease()
    {
        return Safe(() =>
        {
            if (!File.Exists("/etc/os-release"))
            {
                return (null, null);
            }
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var line in File.ReadAllLines("/etc/os-release"))
            {
                var eq = line.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                var key = line[..eq].Trim();
                var value = line[(eq + 1)..].Trim().Trim('"');
                map[key] = value;
            }

            var pretty = map.TryGetValue("PRETTY_NAME", out var p) && p.Length > 0
                ? p
                : map.GetValueOrDefault("NAME");
            var version = map.GetValueOrDefault("VERSION_ID");
            return (pretty, version);
        }, (null, null));
    }

    /// <summary>
    /// The model comes from the first "model name" or "Hardware" line, whichever appears first. The
    /// vendor comes from the first vendor_id line.
    /// </summary>
    internal static (string? Model, string? Vendor, int? Cores) ReadCpuInfo()
    {
        return Safe(() =>
        {
            if (!File.Exists("/proc/cpuinfo"))
            {
                return (null, null, (int?)null);
            }

            string? model = null;
            string? vendor = null;
            int? coresPerPackage = null;
            var seenPackages = new HashSet<string>(StringComparer.Ordinal);
            var seenCores = new HashSet<string>(StringComparer.Ordinal);
            // Core ids are keyed by the most recent physical id, starting at "0" for files that
            // list core ids without any physical id. As a result, the same core id on two sockets
            // counts twice, while hyper-threaded siblings that share a core id count once.
            var currentPackage = "0";

            foreach (var line in File.ReadAllLines("/proc/cpuinfo"))
            {
                var colon = line.IndexOf(':');
                if (colon < 0)
                {
                    continue;
                }
                var key = line[..colon].Trim();
                var value = line[(colon + 1)..].Trim();
                switch (key)
                {
                    case "model name":
                        model ??= value;
                        break;
                    case "vendor_id":
                        vendor ??= value;
                        break;
                    case "Hardware":
                        model ??= value; // ARM boards often expose Hardware instead of model name
                        break;
                    case "cpu cores":
                        // Only the first positive "cpu cores" value is kept, and it is multiplied
                        // by the package count below.
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                            && coresPerPackage is null && n > 0)
                        {
                            coresPerPackage = n;
                        }
                        break;
                    case "physical id":
                        currentPackage = value;
                        seenPackages.Add(value);
                        break;
                    case "core id":
                        seenCores.Add(currentPackage + ":" + value);
                        break;
                }
            }

            // Distinct package:core pairs give the count when any exist. For example, two sockets
            // with core ids 0 to 3 produce the keys 0:0 through 1:3, which gives 8 cores.
            // Otherwise the count is cpu cores times packages, with at least one package, so "cpu
            // cores: 4" and no physical id gives 4. With neither source, the count is null.
            var cores = seenCores.Count > 0
                ? seenCores.Count
                : coresPerPackage is int c
                    ? c * Math.Max(1, seenPackages.Count)
                    : (int?)null;

            return (model, vendor, cores);
        }, (null, null, null));
    }

    /// <summary>
    /// The frequency files live under each CPU's cpufreq directory; we pick the
    /// highest of the readable ones because on heterogeneous cores the first
    /// entry is often a little or efficiency core, not the package average.
    /// </summary>
    internal static (double? CurrentMhz, double? MaxMhz) ReadFrequencies()
    {
        // Prefer scaling_* over cpuinfo_* for *current* — cpuinfo_cur_freq on
        // many SBCs/Chrome OS reports max or a silly value when idle, while
        // scaling_cur_freq matches the governor's live clock.
        var currentKhz = MaxOfCpuFiles("scaling_cur_freq");
        // Current uses the highest scaling_cur_freq. Max prefers cpuinfo_max_freq and falls back
        // to scaling_max_freq when no CPU reports a positive value.
        var maxKhz = MaxOfCpuFiles("cpuinfo_max_freq");
        if (maxKhz <= 0)
        {
            maxKhz = MaxOfCpuFiles("scaling_max_freq");
        }

        // The files hold kHz, so 3600000 becomes 3600 MHz. Without any scaling_cur_freq, current
        // falls back to the first parsable "cpu MHz" line. Max has no such fallback and stays
        // null.
        double? current = currentKhz > 0 ? currentKhz / 1000d : ReadCpuMhzFromCpuinfo();
        double? max = maxKhz > 0 ? maxKhz / 1000d : null;
        return (current, max);
    }

    private static double MaxOfCpuFiles(string file)
    {
        return Safe(() =>
        {
            if (!Directory.Exists("/sys/devices/system/cpu"))
            {
                return 0d;
            }
            var max = 0d;
            foreach (var dir in Directory.EnumerateDirectories("/sys/devices/system/cpu", "cpu*"))
            {
                var path = Path.Combine(dir, "cpufreq", file);
                if (File.Exists(path) && double.TryParse(File.ReadAllText(path).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
                    && v > max)
                {
                    max = v;
                }
            }
            return max;
        }, 0d);
    }

    /// <summary>
    /// Takes the first "cpu MHz" line whose value parses. There is no existence check, so a missing
    /// file is left to the Safe call with its null default.
    /// </summary>
    private static double? ReadCpuMhzFromCpuinfo()
    {
        return Safe(() =>
        {
            foreach (var line in File.ReadAllLines("/proc/cpuinfo"))
            {
                if (!line.StartsWith("cpu MHz", StringComparison.Ordinal))
                {
                    continue;
                }
                var colon = line.IndexOf(':');
                if (colon > 0 && double.TryParse(line[(colon + 1)..].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz))
                {
                    return (double?)mhz;
                }
            }
            return null;
        }, null);
    }

    /// <summary>
    /// Reads MemTotal and MemAvailable in kB and converts them to bytes. Used is total minus
    /// available, clamped at zero, and is null when MemAvailable is missing or zero. A missing or
    /// zero MemTotal makes both values null. For example, 16000000 kB total and 6000000 kB
    /// available give 16384000000 total bytes and 10240000000 used bytes.
    /// </summary>
    internal static (long? Total, long? Used) ReadMemory()
    {
        return Safe(() =>
        {
            if (!File.Exists("/proc/meminfo"))
            {
                return (null, null);
            }
            long total = 0, available = 0;
            foreach (var line in File.ReadAllLines("/proc/meminfo"))
            {
                if (line.StartsWith("MemTotal:", StringComparison.Ordinal))
                {
                    total = ParseMeminfoKb(line);
                }
                else if (line.StartsWith("MemAvailable:", StringComparison.Ordinal))
                {
                    available = ParseMeminfoKb(line);
                }
            }
            if (total <= 0)
            {
                return (null, null);
            }
            return (
                (long?)(total * 1024L),
                available > 0 ? (long?)Math.Max(0L, (total - available) * 1024L) : null);
        }, (null, null));
    }

    /// <summary>
    /// A line like "MemTotal:       16000000 kB" splits into "MemTotal:", "16000000" and "kB", and
    /// the second token is the kB value. An unparsable line gives 0, which ReadMemory treats as
    /// absent.
    /// </summary>
    private static long ParseMeminfoKb(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var kb))
        {
            return 0;
        }
        return kb;
    }

    private static IReadOnlyList<GpuInfo> ReadGpus()
    {
        var gpus = new List<GpuInfo>();
        // lspci runs with no arguments and a four-second limit. A failed start, a timeout or empty
        // output all give an empty list.
        var output = RunProcess("lspci", arguments: string.Empty, timeout: TimeSpan.FromSeconds(4));
        if (string.IsNullOrEmpty(output))
        {
            return gpus;
        }
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Contains("VGA compatible controller", StringComparison.OrdinalIgnoreCase)
                || line.Contains("3D controller", StringComparison.OrdinalIgnoreCase)
                || line.Contains("Display controller", StringComparison.OrdinalIgnoreCase))
            {
                // lspci format: "00:02.0 VGA compatible controller: Intel Corporation Iris Xe Graphics (rev 0c)"
                var colon = line.IndexOf(": ", StringComparison.Ordinal);
                // The name is everything after the first ": ". If that separator is missing or
                // ends the line, the whole trimmed line is used instead. Only the name is known,
                // so the VRAM, driver and discrete fields stay null.
                var name = colon >= 0 && colon + 2 < line.Length
                    ? line[(colon + 2)..].Trim()
                    : line;
                if (name.Length > 0)
                {
                    gpus.Add(new GpuInfo(name, DedicatedVramBytes: null, DriverVersion: null, IsDiscrete: null));
                }
            }
        }
        return gpus;
    }

    /// <summary>
    /// Matches the mount path against /proc/mounts entries whose device starts with /dev/. The
    /// comparison is exact or ignores trailing slashes, so "/data/" matches "/data" and "/" matches
    /// "/". Among matches, the longest mount string wins and ties keep the first one. The partition
    /// suffix is then stripped to locate /sys/block/&lt;disk&gt;/queue/rotational.
    /// </summary>
    private static bool? ProbeSolidState(string mountName)
    {
        return Safe(() =>
        {
            if (!File.Exists("/proc/mounts"))
            {
                return (bool?)null;
            }

            string? device = null;
            var longest = -1;
            foreach (var line in File.ReadAllLines("/proc/mounts"))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                {
                    continue;
                }
                var dev = parts[0];
                var mount = parts[1];
                if (!dev.StartsWith("/dev/", StringComparison.Ordinal))
                {
                    continue;
                }
                if (mountName == mount || mountName.TrimEnd('/') == mount.TrimEnd('/'))
                {
                    if (mount.Length > longest)
                    {
                        device = dev;
                        longest = mount.Length;
                    }
                }
            }
            if (device is null)
            {
                return (bool?)null;
            }

            var leaf = StripPartition(device["/dev/".Length..]);
            var rotationalPath = "/sys/block/" + leaf + "/queue/rotational";
            if (!File.Exists(rotationalPath))
            {
                return (bool?)null;
            }
            var text = File.ReadAllText(rotationalPath).Trim();
            // A rotational value of 0 means non-rotating media and is reported as solid-state
            // true. A value of 1 gives false, and any other text gives null.
            return text switch
            {
                "0" => (bool?)true,
                "1" => (bool?)false,
                _ => (bool?)null
            };
        }, (bool?)null);
    }

    /// <summary>
    /// Examples: nvme0n1p2 becomes nvme0n1, mmcblk0p1 becomes mmcblk0, nvme0n1 stays unchanged, and
    /// sda3 becomes sda. The nvme and mmcblk branch cuts at the last 'p' only when digits follow
    /// it.
    /// </summary>
    private static string StripPartition(string leaf)
    {
        // NVMe/MMC block device with partition suffix: nvme0n1p2 -> nvme0n1
        if ((leaf.StartsWith("nvme", StringComparison.Ordinal) || leaf.StartsWith("mmcblk", StringComparison.Ordinal)) && leaf.Contains('p'))
        {
            var idx = leaf.LastIndexOf('p');
            if (idx > 0 && idx < leaf.Length - 1 && leaf[(idx + 1)..].All(char.IsDigit))
            {
                return leaf[..idx];
            }
            return leaf;
        }
        // Classic /dev/sdaN, /dev/hdaN
        return leaf.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
    }

    /// <summary>
    /// Returns standard output. Returns null when the process can't start, when any step throws, or
    /// when the process outlives the timeout; in the timeout case the whole process tree is killed
    /// first. The output task's result is collected only after the process has exited in time.
    /// </summary>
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
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            // Standard output is read in the background, so the timeout bounds the whole run.
            if (!process.WaitForExit((int)timeout.TotalMilliseconds))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return null;
            }
            return stdoutTask.GetAwaiter().GetResult();
        }
        catch
        {
            return null;
        }
    }
}
