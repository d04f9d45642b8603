using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Dallazo.Core.Linux.Interop;

/// <summary>
/// P/Invoke bindings for Linux (glibc) pseudo-terminal (PTY) operations.
/// Provides PTY master/slave allocation, posix_spawn with PTY redirection,
/// and signal delivery for Linux process control.
/// </summary>
[SupportedOSPlatform("linux")]
internal static class PosixPty
{
    private const string Libc = "libc";

    // Open flags
    public const int O_RDWR   = 2;
    /// <summary>
    /// Linux value; macOS uses 0x20000 for this flag.
    /// </summary>
    public const int O_NOCTTY = 0x100;

    // termios ioctl: TIOCSWINSZ
    public const ulong TIOCSWINSZ = 0x5414;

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

    /// <summary>glibc 2.26+ value of the flag.</summary>
    public const short POSIX_SPAWN_SETSID = 0x80;
    public const int   WNOHANG            = 1;
    public const int   SIGTERM            = 15;
    public const int   SIGKILL            = 9;

    /// <summary>
    /// glibc's <c>posix_spawn_file_actions_t</c> and <c>posix_spawnattr_t</c> are structs the
    /// caller allocates (80 and 336 bytes on x86-64 and arm64), not handles the library hands
    /// out. The wrappers below allocate them, and the IntPtr the caller keeps is the buffer's
    /// address, passed by value to every native call.
    /// </summary>
    private const int FileActionsSize = 80;
    private const int SpawnAttrSize = 336;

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

    // --- close ---

    [DllImport(Libc, SetLastError = true)]
    public static extern int close(int fd);

    // --- ioctl (termios window size) ---

    [DllImport(Libc, SetLastError = true)]
    public static extern int ioctl(int fd, ulong request, ref WinSize ws);

    // --- posix_spawnp ---

    /// <summary>
    /// Spawns a process. The file actions and attributes are the buffer addresses from the init
    /// wrappers. Returns 0 on success (pid in the out param), an error number otherwise.
    /// </summary>
    [DllImport(Libc, SetLastError = true)]
    public static extern int posix_spawnp(
        out int pid,
        string path,
        IntPtr file_actions,
        IntPtr attrp,
        IntPtr argv,
        IntPtr envp);

    // --- posix_spawn_file_actions_t ---

    /// <summary>Allocates and initialises a file-actions buffer; Zero when init fails.</summary>
    public static int posix_spawn_file_actions_init(out IntPtr file_actions)
    {
        file_actions = Marshal.AllocHGlobal(FileActionsSize);
        int rc = FileActionsInit(file_actions);
        if (rc != 0)
        {
            Marshal.FreeHGlobal(file_actions);
            file_actions = IntPtr.Zero;
        }
        return rc;
    }

    /// <summary>Destroys and frees the buffer, leaving Zero behind.</summary>
    public static int posix_spawn_file_actions_destroy(ref IntPtr file_actions)
    {
        int rc = FileActionsDestroy(file_actions);
        Marshal.FreeHGlobal(file_actions);
        file_actions = IntPtr.Zero;
        return rc;
    }

    public static int posix_spawn_file_actions_adddup2(ref IntPtr file_actions, int fd, int newfd)
        => FileActionsAddDup2(file_actions, fd, newfd);

    public static int posix_spawn_file_actions_addclose(ref IntPtr file_actions, int fd)
        => FileActionsAddClose(file_actions, fd);

    public static int posix_spawn_file_actions_addopen(ref IntPtr file_actions, int fd, string path, int oflag, uint mode)
        => FileActionsAddOpen(file_actions, fd, path, oflag, mode);

    /// <summary>glibc 2.29+: the child changes to <paramref name="path"/> before exec.</summary>
    public static int posix_spawn_file_actions_addchdir_np(ref IntPtr file_actions, string path)
        => FileActionsAddChdir(file_actions, path);

    [DllImport(Libc, EntryPoint = "posix_spawn_file_actions_init")]
    private static extern int FileActionsInit(IntPtr file_actions);

    [DllImport(Libc, EntryPoint = "posix_spawn_file_actions_destroy")]
    private static extern int FileActionsDestroy(IntPtr file_actions);

    [DllImport(Libc, EntryPoint = "posix_spawn_file_actions_adddup2")]
    private static extern int FileActionsAddDup2(IntPtr file_actions, int fd, int newfd);

    [DllImport(Libc, EntryPoint = "posix_spawn_file_actions_addclose")]
    private static extern int FileActionsAddClose(IntPtr file_actions, int fd);

    [DllImport(Libc, EntryPoint = "posix_spawn_file_actions_addopen")]
    private static extern int FileActionsAddOpen(IntPtr file_actions, int fd, string path, int oflag, uint mode);

    [DllImport(Libc, EntryPoint = "posix_spawn_file_actions_addchdir_np")]
    private static extern int FileActionsAddChdir(IntPtr file_actions, string path);

    // --- posix_spawnattr_t ---

    /// <summary>Allocates and initialises an attribute buffer; Zero when init fails.</summary>
    public static int posix_spawnattr_init(out IntPtr attr)
    {
        attr = Marshal.AllocHGlobal(SpawnAttrSize);
        int rc = SpawnAttrInit(attr);
        if (rc != 0)
        {
            Marshal.FreeHGlobal(attr);
            attr = IntPtr.Zero;
        }
        return rc;
    }

    /// <summary>Destroys and frees the buffer, leaving Zero behind.</summary>
    public static int posix_spawnattr_destroy(ref IntPtr attr)
    {
        int rc = SpawnAttrDestroy(attr);
        Marshal.FreeHGlobal(attr);
        attr = IntPtr.Zero;
        return rc;
    }

    public static int posix_spawnattr_setflags(ref IntPtr attr, short flags)
        => SpawnAttrSetFlags(attr, flags);

    [DllImport(Libc, EntryPoint = "posix_spawnattr_init")]
    private static extern int SpawnAttrInit(IntPtr attr);

    [DllImport(Libc, EntryPoint = "posix_spawnattr_destroy")]
    private static extern int SpawnAttrDestroy(IntPtr attr);

    [DllImport(Libc, EntryPoint = "posix_spawnattr_setflags")]
    private static extern int SpawnAttrSetFlags(IntPtr attr, short flags);

    // --- waitpid ---

    [DllImport(Libc, SetLastError = true)]
    public static extern int waitpid(int pid, out int status, int options);

    // --- kill ---

    [DllImport(Libc, SetLastError = true)]
    public static extern int kill(int pid, int sig);

    // --- Helpers ---

    /// <summary>Reads a UTF-8 C string from an IntPtr. Caller must not free.</summary>
    public static string ReadCString(IntPtr ptr)
        => ptr == IntPtr.Zero ? string.Empty : Marshal.PtrToStringUTF8(ptr) ?? string.Empty;

    /// <summary>Exit status from a waitpid status word (POSIX WEXITSTATUS).</summary>
    public static int ExitStatus(int waitStatus) => (waitStatus >> 8) & 0xFF;

    /// <summary>Whether a waitpid status indicates the child has exited (not stopped/signaled).</summary>
    public static bool IsExited(int waitStatus) => (waitStatus & 0x7F) == 0;
}
