using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Dallazo.Core.Windows.Interop;

/// <summary>
/// Private working set through <c>K32GetProcessMemoryInfo</c> (the PSAPI call as kernel32 exports it).
/// </summary>
[SupportedOSPlatform("windows")]
internal static class PsapiNative
{
    /// <summary>
    /// PROCESS_MEMORY_COUNTERS_EX2 (Windows 10 1809+): the _EX2 layout is the one that carries
    /// PrivateWorkingSetSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_MEMORY_COUNTERS_EX2
    {
        public uint cb;
        public uint PageFaultCount;
        public nuint PeakWorkingSetSize;
        public nuint WorkingSetSize;
        public nuint QuotaPeakPagedPoolUsage;
        public nuint QuotaPagedPoolUsage;
        public nuint QuotaPeakNonPagedPoolUsage;
        public nuint QuotaNonPagedPoolUsage;
        public nuint PagefileUsage;
        public nuint PeakPagefileUsage;
        public nuint PrivateUsage;
        public nuint PrivateWorkingSetSize;
        public ulong SharedCommitUsage;
    }

    [DllImport("kernel32.dll", EntryPoint = "K32GetProcessMemoryInfo", SetLastError = true)]
    private static extern bool GetProcessMemoryInfo(nint process, ref PROCESS_MEMORY_COUNTERS_EX2 counters, uint cb);

    /// <summary>
    /// The private working set in bytes, or 0 when the query fails (older Windows, access denied).
    /// </summary>
    public static long TryGetPrivateWorkingSet(nint processHandle)
    {
        var counters = new PROCESS_MEMORY_COUNTERS_EX2 { cb = (uint)Marshal.SizeOf<PROCESS_MEMORY_COUNTERS_EX2>() };
        return GetProcessMemoryInfo(processHandle, ref counters, counters.cb)
            ? (long)counters.PrivateWorkingSetSize
            : 0;
    }
}
