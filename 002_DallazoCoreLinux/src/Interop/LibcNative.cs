/*
 * Declares libc bindings for sysconf, geteuid and kill, with the sysconf selectors and signal
 * numbers passed to them.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Dallazo.Core.Linux.Interop;

[SupportedOSPlatform("linux")]
internal static class LibcNative
{
    private const string Libc = "libc";

    public const int _SC_CLK_TCK = 2;   // glibc; ticks per second
    public const int _SC_PAGESIZE = 30; // glibc; bytes per page

    public const int SIGTERM = 15;
    public const int SIGKILL = 9;
    public const int SIGINT = 2;

    /// <summary>
    /// SetLastError keeps errno from a failed call available to the caller through the marshaller.
    /// </summary>
    [DllImport(Libc, EntryPoint = "sysconf", SetLastError = true)]
    public static extern long Sysconf(int name);

    [DllImport(Libc, EntryPoint = "geteuid")]
    public static extern uint GetEuid();

    [DllImport(Libc, EntryPoint = "kill", SetLastError = true)]
    public static extern int Kill(int pid, int sig);
}
