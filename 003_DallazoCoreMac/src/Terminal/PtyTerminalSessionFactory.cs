/*
 * Opens a PTY master, grants and unlocks it, reads the slave's path and sets the window size, then
 * starts the shell with posix_spawnp, so the child opens the slave itself and the parent never
 * holds a slave descriptor. The master descriptor is wrapped in a SafeFileHandle and handed to
 * PtyTerminalSession, which owns it from then on. Native argv and envp arrays are built from UTF-8
 * strings and freed in a finally block whether or not the spawn succeeds. Any failure before the
 * handover closes the master and rethrows.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Mac.Interop;

namespace Dallazo.Core.Mac.Terminal;

/// <summary>
/// macOS <see cref="ITerminalSessionFactory"/>: PTY pair + <c>posix_spawnp</c> via P/Invoke.
/// The child starts in a new session with the PTY slave as its controlling terminal on fds 0, 1 and 2.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class PtyTerminalSessionFactory : ITerminalSessionFactory {
    public Task<ITerminalSession> CreateAsync(string shellExecutable, IReadOnlyList<string> shellArguments,
        short columns, short rows, string? workingDirectory = null, CancellationToken cancellationToken = default) {
        if (string.IsNullOrWhiteSpace(shellExecutable)) throw new ArgumentException("shellExecutable is required.", nameof(shellExecutable));
        // Non-positive sizes fall back to 120 columns by 30 rows, the same defaults ResizeAsync
        // uses, so the later ushort casts only ever see positive values.
        if (columns <= 0) columns = 120;
        if (rows <= 0) rows = 30;

        // O_NOCTTY keeps the master from becoming this process's controlling terminal.
        int master = PosixPty.posix_openpt(PosixPty.O_RDWR | PosixPty.O_NOCTTY);
        if (master < 0) throw new InvalidOperationException($"posix_openpt failed: {Marshal.GetLastWin32Error()}");
        try {
            // By POSIX, grantpt and unlockpt must both succeed before the slave side can be
            // opened.
            if (PosixPty.grantpt(master) != 0) throw new InvalidOperationException($"grantpt failed: {Marshal.GetLastWin32Error()}");
            if (PosixPty.unlockpt(master) != 0) throw new InvalidOperationException($"unlockpt failed: {Marshal.GetLastWin32Error()}");

            IntPtr namePtr = PosixPty.ptsname(master);
            if (namePtr == IntPtr.Zero) throw new InvalidOperationException($"ptsname returned null: {Marshal.GetLastWin32Error()}");
            // The child opens the slave by this path in its file actions.
            string slavePath = PosixPty.ReadCString(namePtr);

            var ws = new PosixPty.WinSize { ws_col = (ushort)columns, ws_row = (ushort)rows };
            // Setting the size before the spawn means the shell sees the requested dimensions when
            // it first asks.
            PosixPty.ioctl(master, PosixPty.TIOCSWINSZ, ref ws);

            // Everything starts at zero and the string lists collect each native pointer as it is
            // made, so the finally block frees only what was actually allocated.
            IntPtr actions = IntPtr.Zero, attrs = IntPtr.Zero, argv = IntPtr.Zero, envp = IntPtr.Zero;
            var argvStrings = new List<IntPtr>();
            var envStrings = new List<IntPtr>();
            try {
                Check(PosixPty.posix_spawn_file_actions_init(out actions), "posix_spawn_file_actions_init");
                Check(PosixPty.posix_spawnattr_init(out attrs), "posix_spawnattr_init");
                Check(PosixPty.posix_spawnattr_setflags(ref attrs, PosixPty.POSIX_SPAWN_SETSID), "posix_spawnattr_setflags");
                // Ordering matters: close master in the child, open the slave onto fd 0 (after setsid this
                // makes it the controlling TTY), then dup it to 1/2.
                Check(PosixPty.posix_spawn_file_actions_addclose(ref actions, master), "addclose(masterFd)");
                Check(PosixPty.posix_spawn_file_actions_addopen(ref actions, PosixPty.STDIN_FILENO, slavePath, PosixPty.O_RDWR, 0), "addopen(slave→0)");
                Check(PosixPty.posix_spawn_file_actions_adddup2(ref actions, PosixPty.STDIN_FILENO, PosixPty.STDOUT_FILENO), "adddup2(0→1)");
                Check(PosixPty.posix_spawn_file_actions_adddup2(ref actions, PosixPty.STDIN_FILENO, PosixPty.STDERR_FILENO), "adddup2(0→2)");
                // The child starts in the requested directory; without one it inherits ours.
                if (!string.IsNullOrEmpty(workingDirectory))
                    Check(PosixPty.posix_spawn_file_actions_addchdir_np(ref actions, workingDirectory), "addchdir_np(workingDirectory)");

                var argvList = new List<string> { shellExecutable };
                // argv[0] is the executable as given, a null argument list is allowed and null
                // entries are skipped; for "zsh" with ["-l"] the child gets {"zsh", "-l", NULL}.
                if (shellArguments is not null) foreach (var a in shellArguments) if (a is not null) argvList.Add(a);
                argv = MarshalArgv(argvList, argvStrings);
                envp = MarshalArgv(BuildEnvironmentBlock(), envStrings);

                // posix_spawnp searches PATH when the name has no slash, and it returns an error
                // number instead of setting errno.
                int rc = PosixPty.posix_spawnp(out int pid, shellExecutable, ref actions, ref attrs, argv, envp);
                if (rc != 0) throw new InvalidOperationException($"posix_spawnp '{shellExecutable}' failed: errno {rc}");

                var sessionHandle = new Microsoft.Win32.SafeHandles.SafeFileHandle((IntPtr)master, ownsHandle: true);
                var session = new PtyTerminalSession(sessionHandle, pid, master);
                master = -1; // ownership transferred to the session
                return Task.FromResult<ITerminalSession>(session);
            } finally {
                // The child already has its own copy of argv and envp, so these blocks are freed
                // on success as well as on failure.
                FreeArgv(argv, argvStrings);
                FreeArgv(envp, envStrings);
                if (actions != IntPtr.Zero) PosixPty.posix_spawn_file_actions_destroy(ref actions);
                if (attrs != IntPtr.Zero) PosixPty.posix_spawnattr_destroy(ref attrs);
            }
        } catch {
            // After the handover master is -1, so an exception thrown in the finally block cannot
            // close the descriptor the session now owns.
            if (master >= 0) PosixPty.close(master);
            throw;
        }
    }

    private static void Check(int result, string call) {
        // The posix_spawn_* calls return the error number directly, so result is reported as the
        // errno.
        if (result != 0) throw new InvalidOperationException($"{call} failed: errno {result}");
    }

    /// <summary>Parent environment block for the hosted app, guaranteeing <c>TERM=xterm-256color</c>
    /// if the parent did not set one.</summary>
    private static List<string> BuildEnvironmentBlock() {
        var dict = Environment.GetEnvironmentVariables();
        var block = new List<string>(dict.Count + 1);
        bool hasTerm = false;
        foreach (System.Collections.DictionaryEntry entry in dict) {
            var key = entry.Key?.ToString();
            if (string.IsNullOrEmpty(key)) continue;
            // The match is ordinal and case-sensitive; a null value still yields an entry such as
            // "KEY=".
            if (string.Equals(key, "TERM", StringComparison.Ordinal)) hasTerm = true;
            block.Add($"{key}={entry.Value}");
        }
        if (!hasTerm) block.Add("TERM=xterm-256color");
        return block;
    }

    private static IntPtr MarshalArgv(IReadOnlyList<string> argv, List<IntPtr> ownedStrings) {
        // The array holds Count + 1 pointers, the last being NULL; two strings on a 64-bit process
        // take 24 bytes.
        var block = Marshal.AllocHGlobal(IntPtr.Size * (argv.Count + 1));
        for (int i = 0; i < argv.Count; i++) {
            var bytes = Encoding.UTF8.GetBytes(argv[i]);
            var ptr = Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
            // Each string gets its UTF-8 bytes plus one trailing zero byte, as C expects.
            Marshal.WriteByte(ptr, bytes.Length, 0);
            ownedStrings.Add(ptr);
            Marshal.WriteIntPtr(block, i * IntPtr.Size, ptr);
        }
        Marshal.WriteIntPtr(block, argv.Count * IntPtr.Size, IntPtr.Zero);
        return block;
    }

    private static void FreeArgv(IntPtr argvNative, List<IntPtr> ownedStrings) {
        // The strings are released before the pointer array that refers to them, and zero pointers
        // are skipped.
        foreach (var p in ownedStrings) if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
        if (argvNative != IntPtr.Zero) Marshal.FreeHGlobal(argvNative);
    }
}
