using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Dallazo.Core.Mac.Interop;

/// <summary>
/// P/Invoke bindings for Darwin pseudo-terminal (PTY) operations.
/// Provides PTY master/slave allocation, posix_spawn with PTY redirection,
/// and signal delivery for mac process control.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class PosixPty
{
    private const string Libc = "libc";

    // Open flags
    public const int O_RDWR   = 2;
    /// <summary>
    /// macOS value; other platforms use a different bit for this flag.
    /// </summary>
    public const int O_NOCTTY = 131072; // 0x20000

    // termios ioctl: TIOCSWINSZ
    public const ulong TIOCSWINSZ = 2148037735UL; // 0x80087467

    public const int STDIN_FILENO  = 0;
    public const int STDOUT_FILENO = 1;
    public const int STDERR_FILENO = 2;

    /// <summary>
    /// Sequential layout must match the native winsize order: rows, columns, then pixel width and
    /// height.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WinSize
    {
        public ushort ws_row;
        public ushort ws_col;
        public ushort ws_xpixel;
        public ushort ws_ypixel;
    }

    // posix_spawn file action and attribute constants
    public const short POSIX_SPAWN_SETSID = 0x0400;
    /// <summary>
    /// WNOHANG goes in waitpid options so the call returns at once when the child has not changed
    /// state.
    /// </summary>
    public const int   WNOHANG            = 1;
    public const int   SIGTERM            = 15;
    public const int   SIGKILL            = 9;

    // --- posix_openpt ---

    /// <summary>
    /// Opens a PTY master device.
    /// Returns the master fd on success, -1 on error (check errno/Marshal.GetLastPInvokeError).
    /// </summary>
    [DllImport(Libc, SetLastError = true)]
    public static extern int posix_openpt(int oflag);

    // --- grantpt / unlockpt ---

    [DllImport(Libc, SetLastError = true)]
    public static extern int grantpt(int fd);

    [DllImport(Libc, SetLastError = true)]
    public static extern int unlockpt(int fd);

    // --- ptsname ---

    /// <summary>
    /// Returns the PTY slave device path. Caller must not free the returned pointer.
    /// </summary>
    [DllImport(Libc, SetLastError = true)]
    public static extern IntPtr ptsname(int fd);

    // --- open (for slave, deterministic redirect target) ---

    [DllImport(Libc, EntryPoint = "open", SetLastError = true)]
    public static extern int open_(string path, int oflag);

    // --- close ---

    [DllImport(Libc, SetLastError = true)]
    public static extern int close(int fd);

    // --- ioctl (termios window size) ---

    /// <summary>
    /// ioctl is variadic. On Apple silicon a variadic argument is read from the stack, not from a
    /// register, so there the pointer is passed after six unused register slots (x2..x7), which
    /// puts it first on the stack; x86-64 reads it from the third register as declared.
    /// </summary>
    public static int ioctl(int fd, ulong request, ref WinSize ws)
        => RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? ioctl_variadic_arm64(fd, request, 0, 0, 0, 0, 0, 0, ref ws)
            : ioctl_fixed(fd, request, ref ws);

    [DllImport(Libc, EntryPoint = "ioctl", SetLastError = true)]
    private static extern int ioctl_fixed(int fd, ulong request, ref WinSize ws);

    [DllImport(Libc, EntryPoint = "ioctl", SetLastError = true)]
    private static extern int ioctl_variadic_arm64(int fd, ulong request, nint x2, nint x3, nint x4, nint x5, nint x6, nint x7, ref WinSize ws);

    // --- posix_spawnp ---

    /// <summary>
    /// Spawns a process with PTY slave attached. Darwin takes pointers to the file-action and
    /// attribute handles, so both go by reference like in the calls below.
    /// Returns 0 on success (pid in the out param), an error number otherwise.
    /// </summary>
    [DllImport(Libc, SetLastError = true)]
    public static extern int posix_spawnp(
        out int pid,
        string path,
        ref IntPtr file_actions,
        ref IntPtr attrp,
        IntPtr argv,
        IntPtr envp);

    // Variant with file_actions for PTY slave redirection
    [DllImport(Libc, SetLastError = true)]
    public static extern int posix_spawn_file_actions_init(out IntPtr file_actions);

    /// <summary>
    /// Takes the handle by reference because the native call receives a pointer to the handle
    /// variable that init filled; pass that same variable to every file-action call.
    /// </summary>
    [DllImport(Libc, SetLastError = true)]
    public static extern int posix_spawn_file_actions_destroy(ref IntPtr file_actions);

    [DllImport(Libc, SetLastError = true)]
    public static extern int posix_spawn_file_actions_adddup2(
        ref IntPtr file_actions, int fd, int newfd);

    [DllImport(Libc, SetLastError = true)]
    public static extern int posix_spawn_file_actions_addclose(
        ref IntPtr file_actions, int fd);

    [DllImport(Libc, SetLastError = true)]
    public static extern int posix_spawn_file_actions_addopen(
        ref IntPtr file_actions, int fd, string path, int oflag, uint mode);

    /// <summary>macOS 10.15+: the child changes to <paramref name="path"/> before exec.</summary>
    [DllImport(Libc, SetLastError = true)]
    public static extern int posix_spawn_file_actions_addchdir_np(
        ref IntPtr file_actions, string path);

    // posix_spawnattr_t
    [DllImport(Libc, SetLastError = true)]
    public static extern int posix_spawnattr_init(out IntPtr attr);

    /// <summary>
    /// As with file actions, pass the variable that posix_spawnattr_init filled.
    /// </summary>
    [DllImport(Libc, SetLastError = true)]
    public static extern int posix_spawnattr_destroy(ref IntPtr attr);

    /// <summary>
    /// short matches the width of POSIX_SPAWN_SETSID, which is the flag this is meant to set.
    /// </summary>
    [DllImport(Libc, SetLastError = true)]
    public static extern int posix_spawnattr_setflags(ref IntPtr attr, short flags);

    // --- waitpid ---

    [DllImport(Libc, SetLastError = true)]
    public static extern int waitpid(int pid, out int status, int options);

    // --- kill ---

    [DllImport(Libc, SetLastError = true)]
    public static extern int kill(int pid, int sig);

    // --- Helpers ---

    /// <summary>Reads a UTF-8 C string from an IntPtr. Caller must not free.</summary>
    public static string ReadCString(IntPtr ptr)
    {
        // A null pointer yields an empty string rather than throwing, so a failed ptsname looks
        // the same as an empty path.
        if (ptr == IntPtr.Zero)
        {
            return string.Empty;
        }

        int len = 0;
        // Scans byte by byte to the terminator; the pointer must reference NUL-terminated memory
        // or the scan reads past it.
        while (Marshal.ReadByte(ptr, len) != 0)
        {
            len++;
        }

        // The terminator is excluded from the copy; len 0 gives an empty string.
        byte[] bytes = new byte[len];
        Marshal.Copy(ptr, bytes, 0, len);
        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    /// <summary>Exit status from a waitpid status word (POSIX WEXITSTATUS).</summary>
    public static int ExitStatus(int waitStatus)
    {
        // Example: status 0x0300 gives exit code 3. Only meaningful when IsExited is true.
        return (waitStatus >> 8) & 0xFF;
    }

    /// <summary>Whether a waitpid status indicates the child has exited (not stopped/signaled).</summary>
    public static bool IsExited(int waitStatus)
    {
        // The low 7 bits hold the terminating signal; zero means a normal exit. Example: 0x0009
        // gives false, since signal 9 ended the process.
        return (waitStatus & 0x7F) == 0;
    }
}
