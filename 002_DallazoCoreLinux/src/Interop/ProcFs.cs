using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;

namespace Dallazo.Core.Linux.Interop;

/// <summary>
/// Helpers around the pseudo-filesystem the kernel exposes at /proc.
/// </summary>
[SupportedOSPlatform("linux")]
internal static class ProcFs
{
    public const string ProcRoot = "/proc";

    /// <summary>
    /// Returns false for zero and negative pids, so a default or unset pid never probes /proc/0 or
    /// /proc/-1.
    /// </summary>
    public static bool ProcessExists(int pid)
    {
        if (pid <= 0) return false;
        try { return Directory.Exists($"{ProcRoot}/{pid}"); }
        catch { return false; }
    }

    /// <summary>
    /// Reads /proc/{pid}/comm — kernel-reported executable basename
    /// (truncated to 15 chars).
    /// </summary>
    public static string? TryReadComm(int pid)
    {
        try { return File.ReadAllText($"{ProcRoot}/{pid}/comm").Trim(); }
        catch { return null; }
    }

    /// <summary>
    /// Returns only the file name of argv[0], since cmdline separates arguments with NUL. Null when
    /// the file is empty, which is the case for kernel threads and zombies.
    /// </summary>
    public static string? TryReadCmdline(int pid)
    {
        try
        {
            string raw = File.ReadAllText($"{ProcRoot}/{pid}/cmdline");
            if (string.IsNullOrEmpty(raw)) return null;
            int nul = raw.IndexOf('\0');
            // With no NUL present the whole content is taken as argv[0], for example
            // "/usr/bin/node" gives "node".
            return Path.GetFileName(nul < 0 ? raw : raw[..nul]);
        }
        catch { return null; }
    }

    /// <summary>
    /// Tuple of (utimeTicks, stimeTicks) from /proc/{pid}/stat.
    /// Field 14 (utime) and field 15 (stime) of the kernel's record,
    /// counted from after the closing ')' of the comm field. Uses the
    /// last ')' rather than the first because comm may itself contain
    /// ')' characters.
    /// </summary>
    public static (long Utime, long Stime)? TryReadCpuTimes(int pid)
    {
        try
        {
            string raw = File.ReadAllText($"{ProcRoot}/{pid}/stat");
            int last = raw.LastIndexOf(')');
            if (last < 0) return null;
            // After ')' the next field is the state character, then a
            // whitespace-separated sequence that runs to the end.
            string[] parts = raw[(last + 1)..]
                .TrimStart()
                .Split(' ');
            // parts[0] is the state field, so utime is at index 11 of
            // this post-comm slice; stime at 12.
            if (parts.Length < 14) return null;
            // Any parse failure, including an empty token from repeated spaces, falls to the catch
            // and yields null rather than a wrong figure.
            long utime = long.Parse(parts[11], CultureInfo.InvariantCulture);
            long stime = long.Parse(parts[12], CultureInfo.InvariantCulture);
            return (utime, stime);
        }
        catch { return null; }
    }

    /// <summary>VmRSS in bytes from /proc/{pid}/status.</summary>
    public static long TryReadResidentBytes(int pid)
    {
        try
        {
            foreach (string line in File.ReadLines($"{ProcRoot}/{pid}/status"))
            {
                if (line.StartsWith("VmRSS:", StringComparison.Ordinal)) return ParseKiB(line) * 1024L;
            }
        }
        catch { }
        return 0L;
    }

    /// <summary>VmSize, virtual memory size, in bytes.</summary>
    public static long TryReadVirtualBytes(int pid)
    {
        try
        {
            foreach (string line in File.ReadLines($"{ProcRoot}/{pid}/status"))
            {
                if (line.StartsWith("VmSize:", StringComparison.Ordinal)) return ParseKiB(line) * 1024L;
            }
        }
        catch { }
        return 0L;
    }

    /// <summary>
    /// Resident memory the process is not sharing with anyone else, in
    /// bytes (Private_Clean + Private_Dirty), from
    /// <c>/proc/{pid}/smaps_rollup</c>.
    /// </summary>
    public static long TryReadPrivateResidentBytes(int pid)
    {
        try
        {
            // Sums the two lines in KiB before converting, so 100 kB clean plus 20 kB dirty gives
            // 122880 bytes.
            long kib = 0;
            bool found = false;
            foreach (string line in File.ReadLines($"{ProcRoot}/{pid}/smaps_rollup"))
            {
                if (line.StartsWith("Private_Clean:", StringComparison.Ordinal) ||
                    line.StartsWith("Private_Dirty:", StringComparison.Ordinal))
                {
                    kib += ParseKiB(line);
                    found = true;
                }
            }
            // Without either line the result is 0, never a partial sum.
            if (found) return kib * 1024L;
        }
        catch { /* absent on old kernels, or not readable for another user */ }
        return 0L;
    }

    /// <summary>
    /// Number of open file descriptors, counted from /proc/{pid}/fd.
    /// </summary>
    public static int TryReadFdCount(int pid)
    {
        try
        {
            int count = 0;
            // Counts entries without following the links, so the count holds even when the targets
            // are unreadable.
            foreach (string _ in Directory.EnumerateFileSystemEntries($"{ProcRoot}/{pid}/fd"))
                count++;
            // An unreadable fd directory gives 0, the same value as a process with no descriptors.
            return count;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Walk the process tree rooted at <paramref name="rootPid"/> and
    /// return every live descendant including itself.
    /// </summary>
    public static List<int> EnumerateProcessTree(int rootPid)
    {
        // The root is always the first element, even if the pid is invalid or already gone, so
        // callers get at least one entry.
        List<int> results = new() { rootPid };
        if (rootPid <= 0) return results;

        // Builds a parent-to-children map in one pass over /proc, so the tree walk needs no
        // further file reads.
        Dictionary<int, List<int>> childrenByParent = new(512);

        IEnumerable<string> pidDirs;
        try { pidDirs = Directory.EnumerateDirectories(ProcRoot); }
        catch { return results; }

        foreach (string dir in pidDirs)
        {
            string name = Path.GetFileName(dir);
            // Skips the non-numeric entries in /proc, such as "self" or "meminfo".
            if (!int.TryParse(name, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int pid)) continue;

            // The parent pid is parsed straight from /proc/{pid}/stat,
            // read once per process.
            int ppid;
            // Processes that exit mid-scan make the read throw, and are simply skipped.
            try
            {
                string raw = File.ReadAllText($"{dir}/stat");
                int last = raw.LastIndexOf(')');
                if (last < 0) continue;
                // RemoveEmptyEntries is used here, unlike in TryReadCpuTimes, so repeated spaces
                // cannot shift the ppid index.
                string[] parts = raw[(last + 1)..]
                    .TrimStart()
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Post-')' layout: state(0) ppid(1) pgrp(2) ...
                if (parts.Length < 2) continue;
                if (!int.TryParse(parts[1], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out ppid)) continue;
            }
            catch { continue; }

            if (!childrenByParent.TryGetValue(ppid, out List<int>? bucket))
            {
                bucket = new List<int>();
                childrenByParent[ppid] = bucket;
            }
            bucket.Add(pid);
        }

        // The seen set guards against pid reuse during the scan forming a cycle, and against
        // adding the root twice.
        HashSet<int> seen = new() { rootPid };
        Queue<int> queue = new();
        queue.Enqueue(rootPid);
        // Breadth-first, so results are ordered by depth below the root.
        while (queue.Count > 0)
        {
            int p = queue.Dequeue();
            if (!childrenByParent.TryGetValue(p, out List<int>? kids)) continue;
            foreach (int kid in kids)
            {
                if (!seen.Add(kid)) continue;
                results.Add(kid);
                queue.Enqueue(kid);
            }
        }

        return results;
    }

    /// <summary>
    /// I/O counters from /proc/{pid}/io. Returns (read_bytes, write_bytes)
    /// as unsigned 64-bit values.
    /// </summary>
    public static (ulong Read, ulong Write) TryReadIoCounters(int pid)
    {
        // A missing line leaves its counter at 0. A denied read returns (0, 0).
        ulong read = 0, write = 0;
        try
        {
            foreach (string line in File.ReadLines($"{ProcRoot}/{pid}/io"))
            {
                if (line.StartsWith("read_bytes:", StringComparison.Ordinal))
                {
                    read = ParseTrailingUlong(line);
                }
                else if (line.StartsWith("write_bytes:", StringComparison.Ordinal))
                {
                    write = ParseTrailingUlong(line);
                }
            }
        }
        catch { /* unreadable for another user, etc. */ }
        return (read, write);
    }

    /// <summary>
    /// Enumerates socket inode numbers owned by the process via its fd
    /// directory. Each entry in /proc/{pid}/fd that points at
    /// socket:[N] contributes one inode.
    /// </summary>
    public static IEnumerable<long> EnumerateSocketInodes(int pid)
    {
        // Iterated lazily, so the directory is read only when the caller enumerates.
        string fdRoot = $"{ProcRoot}/{pid}/fd";
        IEnumerable<string> entries;
        try { entries = Directory.EnumerateFileSystemEntries(fdRoot); }
        catch { yield break; }

        foreach (string path in entries)
        {
            string? target;
            try { target = new FileInfo(path).LinkTarget; }
            catch { continue; }

            if (string.IsNullOrEmpty(target)) continue;
            if (!target.StartsWith("socket:[", StringComparison.Ordinal)) continue;
            if (!target.EndsWith("]", StringComparison.Ordinal))
                continue;

            // Strips the "socket:[" prefix and the trailing ']', so "socket:[12345]" yields 12345.
            ReadOnlySpan<char> inodeSpan =
                target.AsSpan("socket:[".Length, target.Length - "socket:[".Length - 1);
            if (long.TryParse(inodeSpan, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out long inode))
            {
                yield return inode;
            }
        }
    }

    // ----- Helpers ------------------------------------------------------

    // "VmRSS:    12345 kB" -> 12345
    private static long ParseKiB(string line)
    {
        string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2 && long.TryParse(parts[1], NumberStyles.Integer,
            CultureInfo.InvariantCulture, out long kib)) return kib;
        return 0;
    }

    /// <summary>
    /// Parent pid from the <c>PPid:</c> line of /proc/{pid}/status, or 0.
    /// </summary>
    public static int TryReadParentPid(int pid)
    {
        try
        {
            foreach (string line in File.ReadLines($"{ProcRoot}/{pid}/status"))
            {
                if (line.StartsWith("PPid:", StringComparison.Ordinal))
                {
                    // Skips the five characters of "PPid:" and trims the tab before parsing.
                    return int.TryParse(line.AsSpan(5).Trim(), out int ppid) ? ppid : 0;
                }
            }
        }
        catch { }
        return 0;
    }

    /// <summary>Thread count from the <c>Threads:</c> line, or 0.</summary>
    public static int TryReadThreadCount(int pid)
    {
        try
        {
            foreach (string line in File.ReadLines($"{ProcRoot}/{pid}/status"))
            {
                if (line.StartsWith("Threads:", StringComparison.Ordinal))
                {
                    string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && int.TryParse(parts[1], out int n)) return n;
                }
            }
        }
        catch { }
        return 0;
    }

    private static ulong ParseTrailingUlong(string line)
    {
        int colon = line.IndexOf(':');
        // A line that ends right at the colon gives 0 instead of parsing an empty span.
        if (colon < 0 || colon + 1 >= line.Length) return 0;
        if (!ulong.TryParse(line.AsSpan(colon + 1).Trim(), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out ulong v)) return 0;
        return v;
    }
}
