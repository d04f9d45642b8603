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
    public const int PROC_PIDTASKALLINFO = 5;
    public const int PROC_PIDLISTFDS    = 1;
    public const int PROC_PIDFDSOCKETINFO = 3;

    // Maximum path length for proc_pidpath
    public const int PROC_PIDPATHINFO_MAXSIZE = 4096; // MAXPATHLEN

    // rusage versions
    public const int RUSAGE_INFO_V2 = 2;

    // --- proc_listpids ---
    // Returns pid count or -1 on failure
    [DllImport(LibProcDylib, SetLastError = false)]
    public static extern int proc_listpids(uint type, uint typeinfo, IntPtr buffer, int buffersize);

    // --- proc_pidinfo ---
    // Returns bytes written or -1 on failure
    [DllImport(LibProcDylib, SetLastError = false)]
    public static extern int proc_pidinfo(int pid, int flavor, ulong arg, IntPtr buffer, int buffersize);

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
}
