using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Dallazo.Core.Windows.Interop;

/// <summary>
/// The pseudo console (Windows 10 1809+) and the <c>CreateProcess</c> surface that attaches a child
/// to one: anonymous pipes, a process-thread attribute list and the child's process handle.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class PseudoConsoleNative
{
    private const string Lib = "kernel32.dll";

    public const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
    public const int STARTF_USESTDHANDLES = 0x00000100;
    public const uint INFINITE = 0xFFFFFFFF;
    public static readonly nint PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE = 0x00020016;

    [StructLayout(LayoutKind.Sequential)]
    public struct COORD
    {
        public short X;
        public short Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct STARTUPINFO
    {
        public int cb;
        public nint lpReserved;
        public nint lpDesktop;
        public nint lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public nint lpReserved2;
        public nint hStdInput;
        public nint hStdOutput;
        public nint hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct STARTUPINFOEX
    {
        public STARTUPINFO StartupInfo;
        public nint lpAttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_INFORMATION
    {
        public nint hProcess;
        public nint hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [DllImport(Lib, SetLastError = true)]
    public static extern bool CreatePipe(out SafeFileHandle hReadPipe, out SafeFileHandle hWritePipe, nint lpPipeAttributes, uint nSize);

    /// <summary>Returns an HRESULT.</summary>
    [DllImport(Lib)]
    public static extern int CreatePseudoConsole(COORD size, SafeFileHandle hInput, SafeFileHandle hOutput, uint dwFlags, out nint phPC);

    [DllImport(Lib)]
    public static extern int ResizePseudoConsole(nint hPC, COORD size);

    [DllImport(Lib)]
    public static extern void ClosePseudoConsole(nint hPC);

    [DllImport(Lib, SetLastError = true)]
    public static extern bool InitializeProcThreadAttributeList(nint lpAttributeList, int dwAttributeCount, int dwFlags, ref nint lpSize);

    [DllImport(Lib, SetLastError = true)]
    public static extern bool UpdateProcThreadAttribute(nint lpAttributeList, uint dwFlags, nint attribute, nint lpValue,
        nint cbSize, nint lpPreviousValue, nint lpReturnSize);

    [DllImport(Lib)]
    public static extern void DeleteProcThreadAttributeList(nint lpAttributeList);

    [DllImport(Lib, EntryPoint = "CreateProcessW", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool CreateProcess(string? lpApplicationName, StringBuilder lpCommandLine, nint lpProcessAttributes,
        nint lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, nint lpEnvironment, string? lpCurrentDirectory,
        ref STARTUPINFOEX lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

    [DllImport(Lib, SetLastError = true)]
    public static extern uint WaitForSingleObject(nint hHandle, uint dwMilliseconds);

    [DllImport(Lib, SetLastError = true)]
    public static extern bool GetExitCodeProcess(nint hProcess, out int lpExitCode);

    [DllImport(Lib, SetLastError = true)]
    public static extern bool TerminateProcess(nint hProcess, uint uExitCode);
}
