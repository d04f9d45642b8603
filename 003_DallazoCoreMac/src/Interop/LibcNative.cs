using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Dallazo.Core.Mac.Interop;

/// <summary>
/// Minimal P/Invoke surface into <c>libc</c> used by the macOS providers.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class LibcNative
{
    /// <summary>
    /// Resolved by name through the runtime's native library probing.
    /// </summary>
    private const string Libc = "libc";

    // sysconf keys (Darwin, /usr/include/unistd.h).
    public const int _SC_CLK_TCK = 3;
    /// <summary>
    /// Constant values follow Darwin's headers and can differ on other Unix systems.
    /// </summary>
    public const int _SC_PAGESIZE = 29;

    /// <summary>Reads a system configuration value via <c>sysconf</c>.</summary>
    public static long Sysconf(int name)
    {
        return sysconf(name);
    }

    /// <summary>Effective user ID of the current process.</summary>
    public static uint GetEuid()
    {
        return geteuid();
    }

    /// <summary>POSIX signal numbers (Darwin / sys/signal.h).</summary>
    public const int SIGTERM = 15;
    public const int SIGKILL = 9;
    public const int SIGINT = 2;

    /// <summary>
    /// Returns the raw libc result; SetLastError keeps errno readable through
    /// Marshal.GetLastWin32Error.
    /// </summary>
    public static int Kill(int pid, int sig) => kill(pid, sig);

    [DllImport(Libc, SetLastError = true)]
    private static extern long sysconf(int name);

    [DllImport(Libc)]
    private static extern uint geteuid();

    [DllImport(Libc, SetLastError = true)]
    private static extern int kill(int pid, int sig);
}
