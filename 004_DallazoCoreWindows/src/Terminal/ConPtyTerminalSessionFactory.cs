using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Windows.Interop;
using static Dallazo.Core.Windows.Interop.PseudoConsoleNative;

namespace Dallazo.Core.Windows.Terminal;

/// <summary>
/// Windows <see cref="ITerminalSessionFactory"/>: a pseudo console over two anonymous pipes, and
/// the shell started on it with <c>CreateProcess</c> and the pseudo console process attribute.
/// The shell inherits this process's environment.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ConPtyTerminalSessionFactory : ITerminalSessionFactory
{
    public Task<ITerminalSession> CreateAsync(string shellExecutable, IReadOnlyList<string> shellArguments,
        short columns, short rows, string? workingDirectory = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(shellExecutable)) throw new ArgumentException("shellExecutable is required.", nameof(shellExecutable));
        // Zero or negative sizes fall back to 120x30, so the window always has a usable size.
        var size = new COORD { X = columns > 0 ? columns : (short)120, Y = rows > 0 ? rows : (short)30 };

        if (!CreatePipe(out var inputRead, out var inputWrite, 0, 0)) throw new Win32Exception();
        if (!CreatePipe(out var outputRead, out var outputWrite, 0, 0))
        {
            inputRead.Dispose();
            inputWrite.Dispose();
            throw new Win32Exception();
        }

        nint pseudoConsole = 0, attributes = 0;
        try
        {
            Marshal.ThrowExceptionForHR(CreatePseudoConsole(size, inputRead, outputWrite, 0, out pseudoConsole));

            nint attributesSize = 0;
            InitializeProcThreadAttributeList(0, 1, 0, ref attributesSize);
            attributes = Marshal.AllocHGlobal(attributesSize);
            if (!InitializeProcThreadAttributeList(attributes, 1, 0, ref attributesSize))
            {
                Marshal.FreeHGlobal(attributes);
                attributes = 0;
                throw new Win32Exception();
            }
            if (!UpdateProcThreadAttribute(attributes, 0, PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE, pseudoConsole, IntPtr.Size, 0, 0))
                throw new Win32Exception();

            var startup = new STARTUPINFOEX { lpAttributeList = attributes };
            startup.StartupInfo.cb = Marshal.SizeOf<STARTUPINFOEX>();
            // Empty standard handles, so the shell takes the pseudo console's rather than this
            // process's (redirected when the desktop was started by the CLI).
            startup.StartupInfo.dwFlags = STARTF_USESTDHANDLES;
            var commandLine = new StringBuilder(string.Join(' ', shellArguments.Prepend(shellExecutable).Select(Quote)));
            if (!CreateProcess(null, commandLine, 0, 0, false, EXTENDED_STARTUPINFO_PRESENT, 0,
                    string.IsNullOrEmpty(workingDirectory) ? null : workingDirectory, ref startup, out var process))
                throw new Win32Exception();
            Kernel32.CloseHandle(process.hThread);

            var session = new ConPtyTerminalSession(pseudoConsole, process.hProcess, process.dwProcessId, inputWrite, outputRead);
            pseudoConsole = 0; // ownership transferred to the session
            return Task.FromResult<ITerminalSession>(session);
        }
        catch
        {
            if (pseudoConsole != 0) ClosePseudoConsole(pseudoConsole);
            inputWrite.Dispose();
            outputRead.Dispose();
            throw;
        }
        finally
        {
            // The pseudo console holds its own copies of its ends of the pipes.
            inputRead.Dispose();
            outputWrite.Dispose();
            if (attributes != 0)
            {
                DeleteProcThreadAttributeList(attributes);
                Marshal.FreeHGlobal(attributes);
            }
        }
    }

    /// <summary>
    /// Quotes an argument the way the C runtime splits a command line: backslashes are doubled
    /// only before a quote or the closing quote.
    /// </summary>
    private static string Quote(string argument)
    {
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '"']) < 0) return argument;
        var quoted = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in argument)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }
            quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
            backslashes = 0;
        }
        return quoted.Append('\\', backslashes * 2).Append('"').ToString();
    }
}
