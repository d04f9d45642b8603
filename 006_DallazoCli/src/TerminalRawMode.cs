using System.Runtime.InteropServices;

namespace Dallazo.Cli;

/// <summary>
/// Cross-platform raw-mode toggle for the CLI. Why we need it
/// -------------------------------------------------------
///
/// Without it, when the desktop’s overlay PTY child (bash/pwsh) requests
/// output back from the terminal — e.g. `\x1b[6n` for cursor position — the
/// terminal-emulator under Dallazo’s overlay treats it as user input and
/// echoes a literal reply (`^0[65;1R`) at the prompt. Symptom: cosmetic
/// `^0[` garbage in the overlay.
///
/// We strip echo + canonical mode on stdin and enable VT handling on
/// stdout; the original modes are restored on Dispose so process exit
/// doesn’t orphan the terminal.
/// </summary>
internal static class TerminalRawMode
{
    /// <summary>
    /// Enter raw mode. Returns IDisposable; restores on Dispose / try-finally.
    /// </summary>
    public static IDisposable Enter()
    {
        // Every non-Windows platform goes through termios. The Windows path is only for the Win32
        // console API.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return new WindowsRawMode();
        return new UnixRawMode();
    }

    /// <summary>
    /// Win32 raw mode. On the input handle clears processed, line and echo
    /// input and enables ENABLE_VIRTUAL_TERMINAL_INPUT; on the output handle
    /// adds processed output, VT processing and DISABLE_NEWLINE_AUTO_RETURN.
    /// </summary>
    private sealed class WindowsRawMode : IDisposable
    {
        private const int STD_INPUT_HANDLE  = -10;
        private const int STD_OUTPUT_HANDLE = -11;

        private const uint ENABLE_PROCESSED_INPUT        = 0x0001;
        private const uint ENABLE_LINE_INPUT             = 0x0002;
        private const uint ENABLE_ECHO_INPUT             = 0x0004;
        private const uint ENABLE_VIRTUAL_TERMINAL_INPUT = 0x0200;
        private const uint ENABLE_PROCESSED_OUTPUT       = 0x0001;
        private const uint ENABLE_VIRTUAL_TERMINAL_PROCESSING = 0x0004;
        private const uint DISABLE_NEWLINE_AUTO_RETURN   = 0x0008;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern nint GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetConsoleMode(nint hConsoleHandle, out uint lpMode);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetConsoleMode(nint hConsoleHandle, uint dwMode);

        private readonly nint _stdIn;
        private readonly nint _stdOut;
        private readonly uint _origInMode;
        private readonly uint _origOutMode;
        private readonly bool _appliedIn;
        private readonly bool _appliedOut;

        public WindowsRawMode()
        {
            _stdIn  = GetStdHandle(STD_INPUT_HANDLE);
            _stdOut = GetStdHandle(STD_OUTPUT_HANDLE);

            // If the handle is not a console (redirected stdin), GetConsoleMode fails. The mode is
            // then left untouched and never restored.
            if (GetConsoleMode(_stdIn, out _origInMode))
            {
                // Clear PROCESSED_INPUT, LINE_INPUT and ECHO_INPUT so input
                // events come one keypress at a time and don’t echo.
                // Add VIRTUAL_TERMINAL_INPUT so the console conveys raw VT byte
                // sequences to .NET, matching what UnixRawMode assumes on
                // stdin reads.
                var newIn = _origInMode;
                // Clearing PROCESSED_INPUT also makes Ctrl+C arrive as an input byte instead of a
                // console control event.
                newIn &= ~(ENABLE_PROCESSED_INPUT | ENABLE_LINE_INPUT | ENABLE_ECHO_INPUT);
                newIn |= ENABLE_VIRTUAL_TERMINAL_INPUT;
                _appliedIn = SetConsoleMode(_stdIn, newIn);
            }

            // The output handle is checked independently, so a redirected stdout does not prevent
            // raw input.
            if (GetConsoleMode(_stdOut, out _origOutMode))
            {
                // Keep processed-output + add VT processing so escape
                // sequences still render, and disable newline auto-return.
                var newOut = _origOutMode
                    | ENABLE_PROCESSED_OUTPUT
                    | ENABLE_VIRTUAL_TERMINAL_PROCESSING
                    | DISABLE_NEWLINE_AUTO_RETURN;
                _appliedOut = SetConsoleMode(_stdOut, newOut);
            }
        }

        public void Dispose()
        {
            // Only modes that were actually applied get restored. Errors are swallowed so Dispose
            // never throws during shutdown.
            if (_appliedIn)  { try { SetConsoleMode(_stdIn, _origInMode); } catch { } }
            if (_appliedOut) { try { SetConsoleMode(_stdOut, _origOutMode); } catch { } }
        }
    }

    /// <summary>
    /// POSIX raw mode. Runtime-sized buffer because struct termios differs
    /// across platforms; 128 bytes covers every known variant. Offsets:
    ///   Linux:  fields are u32 → c_iflag@0, c_lflag@12
    ///   macOS:  fields are u64 → c_iflag@0, c_lflag@24
    /// We pick the right offset at runtime via the OS check.
    /// </summary>
    private sealed class UnixRawMode : IDisposable
    {
        /// <summary>
        /// The buffer is larger than any termios layout used here, so tcgetattr never writes past
        /// it.
        /// </summary>
        private const int TermiosBufferSize = 128;

        private const int TCSANOW = 0;

        private static readonly bool IsMac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        // Input flags to clear. Where Linux and macOS differ, the macOS value comes first.
        private const uint INLCR = 0x0000_0040;
        private const uint ICRNL = 0x0000_0100;
        private static readonly uint IXON  = IsMac ? 0x0000_0200u : 0x0000_0400u;
        private const uint IGNBRK = 0x0000_0001;
        private const uint BRKINT = 0x0000_0002;
        private const uint PARMRK = 0x0000_0008;
        private const uint ISTRIP = 0x0000_0020;
        private static readonly uint IXOFF  = IsMac ? 0x0000_0400u : 0x0000_1000u;

        // Local flags to clear.
        private const uint ECHO   = 0x0000_0008;
        private static readonly uint ECHONL = IsMac ? 0x0000_0010u : 0x0000_0040u;
        private static readonly uint ICANON = IsMac ? 0x0000_0100u : 0x0000_0002u;
        /// <summary>
        /// Clearing ISIG means Ctrl+C reaches stdin as a byte instead of raising SIGINT while raw
        /// mode is active.
        /// </summary>
        private static readonly uint ISIG   = IsMac ? 0x0000_0080u : 0x0000_0001u;
        private static readonly uint IEXTEN = IsMac ? 0x0000_0400u : 0x0000_8000u;

        [DllImport("libc", SetLastError = true)]
        private static extern int tcgetattr(int fd, nint termios);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcsetattr(int fd, int optional_actions, nint termios);

        /// <summary>
        /// Offset of c_lflag in struct termios. On macOS fields are u64
        /// so c_lflag comes at +24; everywhere else it’s +12.
        /// </summary>
        private static int CLflagOffset =>
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? 24 : 12;

        /// <summary>
        /// Field width of c_iflag/c_lflag/etc. — what gets read/written together.
        /// </summary>
        private static int CFlagWidth =>
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? 8 : 4;

        private readonly nint _orig;
        private readonly bool _applied;

        public UnixRawMode()
        {
            // Zero-filled so any bytes tcgetattr does not write have a defined value when the
            // buffer is copied and restored.
            _orig = Marshal.AllocHGlobal(TermiosBufferSize);
            for (var i = 0; i < TermiosBufferSize; i++) Marshal.WriteByte(_orig, i, 0);
            // If fd 0 is not a terminal, tcgetattr fails. Nothing is applied, and Dispose only
            // frees the buffer.
            if (tcgetattr(0, _orig) != 0)
            {
                _applied = false;
                return;
            }

            // The changes go into a copy so that _orig stays the untouched snapshot Dispose writes
            // back.
            nint tmp = Marshal.AllocHGlobal(TermiosBufferSize);
            try
            {
                for (var i = 0; i < TermiosBufferSize; i++)
                    Marshal.WriteByte(tmp, i, Marshal.ReadByte(_orig, i));

                // Offset 0 is c_iflag on both layouts. Only the lflag offset differs between
                // platforms.
                WriteFlag(tmp, 0,                         ReadFlag(tmp, 0)                         & ~(INLCR | ICRNL | IXON | IGNBRK | BRKINT | PARMRK | ISTRIP | IXOFF));
                WriteFlag(tmp, CLflagOffset,              ReadFlag(tmp, CLflagOffset)              & ~(ECHO | ECHONL | ICANON | ISIG | IEXTEN));

                if (tcsetattr(0, TCSANOW, tmp) == 0)
                    _applied = true;
            }
            finally
            {
                Marshal.FreeHGlobal(tmp);
            }
        }

        private static uint ReadFlag(nint buf, int offset) =>
            (uint)Marshal.ReadInt32(buf, offset);

        private static void WriteFlag(nint buf, int offset, uint value)
        {
            Marshal.WriteInt32(buf, offset, unchecked((int)value));
            // On the 8-byte layout the upper half of the field is written as zero, not preserved.
            if (CFlagWidth == 8)
                Marshal.WriteInt32(buf, offset + 4, 0);
        }

        public void Dispose()
        {
            // The buffer is freed in finally whether or not restoring succeeded, so _orig must not
            // be used after Dispose.
            try { if (_applied) tcsetattr(0, TCSANOW, _orig); } catch { }
            finally { if (_orig != IntPtr.Zero) Marshal.FreeHGlobal(_orig); }
        }
    }
}
