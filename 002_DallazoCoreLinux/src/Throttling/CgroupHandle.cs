using System.Globalization;
using System.Runtime.Versioning;

namespace Dallazo.Core.Linux.Throttling;

/// <summary>
/// One session's cgroup v2 leaf, <c>/sys/fs/cgroup/dallazo/&lt;session&gt;</c>. Disposing it moves
/// any processes still inside back to the root and removes the directory.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class CgroupHandle : IDisposable
{
    private const string Root = "/sys/fs/cgroup";
    private const string ParentName = "dallazo";

    private int _disposed;

    private CgroupHandle(Guid sessionId, string path)
    {
        SessionId = sessionId;
        Path = path;
    }

    public Guid SessionId { get; }

    /// <summary>Absolute path of the leaf directory.</summary>
    public string Path { get; }

    /// <summary>
    /// Creates the session's leaf. Null when cgroups v2 is unavailable or not writable: the
    /// unified hierarchy must be mounted at /sys/fs/cgroup (hybrid hosts mount it elsewhere with
    /// no controllers, and a mkdir on the tmpfs there would make a plain directory) and must offer
    /// the memory and cpu controllers.
    /// </summary>
    public static CgroupHandle? TryCreate(Guid sessionId)
    {
        try
        {
            if (!IsUnifiedRoot()) return null;
            var controllers = File.ReadAllText(System.IO.Path.Combine(Root, "cgroup.controllers"))
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (!controllers.Contains("memory") || !controllers.Contains("cpu")) return null;

            var parent = System.IO.Path.Combine(Root, ParentName);
            Directory.CreateDirectory(parent);
            // Controllers must be enabled on every level above the leaf for memory.max and
            // cpu.max to appear in it. Already-enabled controllers make these writes no-ops.
            TryWrite(System.IO.Path.Combine(Root, "cgroup.subtree_control"), "+memory +cpu");
            TryWrite(System.IO.Path.Combine(parent, "cgroup.subtree_control"), "+memory +cpu");

            var leaf = System.IO.Path.Combine(parent, sessionId.ToString("N"));
            Directory.CreateDirectory(leaf);
            if (!File.Exists(System.IO.Path.Combine(leaf, "cgroup.procs")))
            {
                try { Directory.Delete(leaf); } catch { }
                return null;
            }
            return new CgroupHandle(sessionId, leaf);
        }
        catch
        {
            // Read-only mount, not root, or no delegation.
            return null;
        }
    }

    /// <summary>Writes one interface file of the leaf, e.g. <c>cgroup.procs</c> or <c>memory.max</c>.</summary>
    public void Write(string file, string value)
        => File.WriteAllText(System.IO.Path.Combine(Path, file), value);

    /// <summary>Pids currently in the leaf; empty once it is gone.</summary>
    public IReadOnlyList<int> ReadPids()
    {
        var pids = new List<int>();
        try
        {
            foreach (var line in File.ReadLines(System.IO.Path.Combine(Path, "cgroup.procs")))
            {
                if (int.TryParse(line, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid))
                    pids.Add(pid);
            }
        }
        catch { }
        return pids;
    }

    /// <summary>False once the last process in the leaf has exited (<c>populated 0</c>).</summary>
    public bool IsPopulated()
    {
        try
        {
            foreach (var line in File.ReadLines(System.IO.Path.Combine(Path, "cgroup.events")))
            {
                if (line.StartsWith("populated ", StringComparison.Ordinal)) return line.EndsWith('1');
            }
        }
        catch { }
        return false;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // A cgroup with processes in it can't be removed, so survivors go back to the root.
        foreach (var pid in ReadPids())
        {
            TryWrite(System.IO.Path.Combine(Root, "cgroup.procs"), pid.ToString(CultureInfo.InvariantCulture));
        }
        try { Directory.Delete(Path); } catch { }
    }

    private static bool IsUnifiedRoot()
    {
        foreach (var line in File.ReadLines("/proc/self/mounts"))
        {
            var parts = line.Split(' ');
            if (parts.Length >= 3 && parts[1] == Root) return parts[2] == "cgroup2";
        }
        return false;
    }

    private static void TryWrite(string path, string value)
    {
        try { File.WriteAllText(path, value); } catch { }
    }
}
