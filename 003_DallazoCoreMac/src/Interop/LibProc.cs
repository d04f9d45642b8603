using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Dallazo.Core.Mac.Interop;

/// <summary>
/// P/Invoke bindings for libproc on macOS.
/// Provides process enumeration, rusage info, and process path discovery.
///
/// proc_pidinfo flavors used:
///   PROC_PIDTBSDINFO (3)  — name, ppid, uid, gid, rss, nice, status
///   PROC_PIDTASKINFO (4)  — live VM size, resident size, CPU times
/// </summary>
[SupportedOSPlatform("macos")]
internal static class LibProc
{
    /// <summary>
    /// Both bindings resolve through this one name via the runtime's native library probing.
    /// </summary>
    private const string LibProcDylib = "libproc";

    // proc_listpids types
    public const uint PROC_ALL_PIDS    = 1;
    public const uint PROC_PGRP_ONLY   = 2;
    public const uint PROC_TTY_ONLY    = 3;
    public const uint PROC_UID_ONLY    = 4;
    public const uint PROC_RUID_ONLY   = 5;
    public const uint PROC_PPID_ONLY   = 6;

    // proc_pidinfo flavors
    public const int PROC_PIDTBSDINFO   = 3;
    public const int PROC_PIDTASKINFO   = 4;
    public const int PROC_PIDTASKALLINFO = 2;
    public const int PROC_PIDLISTFDS    = 1;
    // proc_pidfdinfo flavor
    public const int PROC_PIDFDSOCKETINFO = 3;

    // proc_fdinfo.proc_fdtype
    public const uint PROX_FDTYPE_SOCKET = 2;

    // Maximum path length for proc_pidpath
    public const int PROC_PIDPATHINFO_MAXSIZE = 4096; // MAXPATHLEN

    // rusage versions
    public const int RUSAGE_INFO_V2 = 2;

    // --- proc_listpids ---
    // Returns the bytes written (4 per pid), or 0 on failure
    [DllImport(LibProcDylib, SetLastError = false)]
    public static extern int proc_listpids(uint type, uint typeinfo, IntPtr buffer, int buffersize);

    // --- proc_pidinfo ---
    // Returns bytes written or -1 on failure
    [DllImport(LibProcDylib, SetLastError = false)]
    public static extern int proc_pidinfo(int pid, int flavor, ulong arg, IntPtr buffer, int buffersize);

    // --- proc_pidfdinfo ---
    // Returns bytes written, or 0 on failure
    [DllImport(LibProcDylib, SetLastError = false)]
    public static extern int proc_pidfdinfo(int pid, int fd, int flavor, IntPtr buffer, int buffersize);

    // --- proc_pidpath ---
    // Returns path length or -1 on failure
    [DllImport(LibProcDylib, SetLastError = false)]
    public static extern int proc_pidpath(int pid, IntPtr buffer, uint buffersize);

    // --- proc_pid_rusage ---
    // Returns 0 on success, -1 on failure
    [DllImport(LibProcDylib, SetLastError = false)]
    public static extern int proc_pid_rusage(int pid, int flavor, out RUsageInfoV2 buffer);

    /// <summary>
    /// Field order and count must match the native rusage_info_v2 layout exactly, because
    /// proc_pid_rusage writes straight into this struct and a moved or dropped field shifts every
    /// later value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RUsageInfoV2
    {
        public ulong ri_uuid_lo;           // lo/hi form a 128-bit UUID
        public ulong ri_uuid_hi;
        public ulong ri_user_time;          // User CPU time
        public ulong ri_system_time;       // System CPU time
        public ulong ri_pkg_idle_wkups;    // Package idle wakeups
        public ulong ri_interrupt_wkups;   // Interrupt wakeups
        public ulong ri_pageins;           // Page-in count
        public ulong ri_wired_size;         // Wired VM size
        public ulong ri_resident_size;     // Resident VM size
        public ulong ri_phys_footprint;    // Physical footprint
        public ulong ri_proc_start_abstime;
        public ulong ri_proc_exit_abstime;
        public ulong ri_child_user_time;
        public ulong ri_child_system_time;
        public ulong ri_child_pkg_idle_wkups;
        public ulong ri_child_interrupt_wkups;
        public ulong ri_child_pageins;
        public ulong ri_child_elapsed_abstime;
        public ulong ri_diskio_bytesread;
        public ulong ri_diskio_byteswritten;
    }

    // --- Helpers ---

    /// <summary>Returns physical footprint for a PID, or 0 if unavailable.</summary>
    public static long TryGetPhysFootprint(int pid)
    {
        try
        {
            // The flavor must name the same version as the struct passed, or the native side
            // writes a different number of bytes than this struct holds.
            if (proc_pid_rusage(pid, RUSAGE_INFO_V2, out RUsageInfoV2 rus) == 0)
            {
                // Cast from ulong, so a value above long.MaxValue would come back negative.
                return (long)rus.ri_phys_footprint;
            }
        }
        catch { /* permission denied or process gone — treat as 0 */ }

        // 0 doubles as "unknown", so callers cannot tell a failed read from a real zero.
        return 0;
    }

    /// <summary>
    /// Returns the parent PID from PROC_PIDTBSDINFO, or 0 if unavailable.
    /// Uses IntPtr directly (allocated via Marshal.AllocHGlobal) with explicit symmetric deallocation.
    /// </summary>
    public static int TryGetParentPid(int pid)
    {
        // The same 256 is passed as the buffer size below; change both together.
        IntPtr buf = Marshal.AllocHGlobal(256);
        try
        {
            int ret = proc_pidinfo(pid, PROC_PIDTBSDINFO, 0, buf, 256);
            // ret is the byte count written, so a result of -1 or 0 falls through to the 0 return
            // instead of reading unwritten memory.
            if (ret >= 20) // pbi_ppid is at offset 16 for PROC_PIDTBSDINFO
            {
                return Marshal.ReadInt32(buf, ofs: 16);
            }
        }
        catch
        {
            // Access denied or process exited mid-read
        }
        finally
        {
            // Runs on every path, including the early return of the parent PID.
            Marshal.FreeHGlobal(buf);
        }

        // Same sentinel for failure and for a process whose parent reads as 0.
        return 0;
    }

    /// <summary>
    /// Pids from proc_listpids, e.g. (PROC_PPID_ONLY, ppid) for the direct children of a process
    /// or (PROC_ALL_PIDS, 0) for every process; empty when the call fails.
    /// </summary>
    public static IReadOnlyList<int> ListPids(uint type, uint typeinfo)
    {
        // A first call with no buffer returns the size needed; a few spare slots cover processes
        // started between the two calls.
        int needed = proc_listpids(type, typeinfo, IntPtr.Zero, 0);
        if (needed <= 0)
        {
            return [];
        }

        int size = needed + 16 * sizeof(int);
        IntPtr buf = Marshal.AllocHGlobal(size);
        try
        {
            int written = proc_listpids(type, typeinfo, buf, size);
            var pids = new List<int>(Math.Max(0, written / sizeof(int)));
            for (int i = 0; i < written / sizeof(int); i++)
            {
                int pid = Marshal.ReadInt32(buf, i * sizeof(int));
                if (pid > 0)
                {
                    pids.Add(pid);
                }
            }
            return pids;
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }

    /// <summary>
    /// Name and thread count from PROC_PIDTBSDINFO (pbi_name at 64, pbi_comm at 48) and
    /// PROC_PIDTASKINFO (pti_threadnum at 84 of the 96-byte proc_taskinfo); null / 0 when unreadable.
    /// </summary>
    public static (string? Name, int Threads) TryGetNameAndThreads(int pid)
    {
        string? name = null;
        int threads = 0;
        IntPtr buf = Marshal.AllocHGlobal(256);
        try
        {
            if (proc_pidinfo(pid, PROC_PIDTBSDINFO, 0, buf, 256) >= 96)
            {
                name = Marshal.PtrToStringUTF8(buf + 64);
                if (string.IsNullOrEmpty(name))
                {
                    name = Marshal.PtrToStringUTF8(buf + 48);
                }
            }
            if (proc_pidinfo(pid, PROC_PIDTASKINFO, 0, buf, 256) >= 96)
            {
                threads = Marshal.ReadInt32(buf, 84);
            }
        }
        catch
        {
            // Process exited mid-read
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }

        return (string.IsNullOrEmpty(name) ? null : name, threads);
    }

    /// <summary>Full executable path from proc_pidpath, or null.</summary>
    public static string? TryGetPath(int pid)
    {
        IntPtr buf = Marshal.AllocHGlobal(PROC_PIDPATHINFO_MAXSIZE);
        try
        {
            int len = proc_pidpath(pid, buf, PROC_PIDPATHINFO_MAXSIZE);
            return len > 0 ? Marshal.PtrToStringUTF8(buf, len) : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }

    /// <summary>
    /// Open descriptors of a process as (fd, proc_fdtype) pairs from PROC_PIDLISTFDS, whose
    /// proc_fdinfo entries are 8 bytes: int32 fd, uint32 type.
    /// </summary>
    public static IReadOnlyList<(int Fd, uint Type)> ListFds(int pid)
    {
        // With no buffer the call returns the size needed for the current table.
        int needed = proc_pidinfo(pid, PROC_PIDLISTFDS, 0, IntPtr.Zero, 0);
        if (needed <= 0)
        {
            return [];
        }

        int size = needed + 16 * 8;
        IntPtr buf = Marshal.AllocHGlobal(size);
        try
        {
            int written = proc_pidinfo(pid, PROC_PIDLISTFDS, 0, buf, size);
            var fds = new List<(int, uint)>(Math.Max(0, written / 8));
            for (int i = 0; i < written / 8; i++)
            {
                fds.Add((Marshal.ReadInt32(buf, i * 8), (uint)Marshal.ReadInt32(buf, i * 8 + 4)));
            }
            return fds;
        }
        catch
        {
            return [];
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }
}
