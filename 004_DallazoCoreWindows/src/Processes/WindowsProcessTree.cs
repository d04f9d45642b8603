using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using static Dallazo.Core.Windows.Interop.Kernel32;

namespace Dallazo.Core.Windows.Processes;

/// <summary>
/// System-wide pid → parent pid map from one Toolhelp32 process snapshot.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsProcessTree
{
    private static readonly nint InvalidHandleValue = -1;

    /// <summary>
    /// Every running process's parent pid. Windows keeps the parent pid of a process whose parent
    /// has exited, so a listed parent may be gone or reused. An empty map when the snapshot fails.
    /// </summary>
    public static IReadOnlyDictionary<int, int> ParentMap()
    {
        var map = new Dictionary<int, int>();
        var snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        if (snapshot == InvalidHandleValue)
        {
            return map;
        }

        try
        {
            var entry = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
            for (var ok = Process32First(snapshot, ref entry); ok; ok = Process32Next(snapshot, ref entry))
            {
                map[(int)entry.th32ProcessID] = (int)entry.th32ParentProcessID;
            }
        }
        finally
        {
            CloseHandle(snapshot);
        }

        return map;
    }
}
