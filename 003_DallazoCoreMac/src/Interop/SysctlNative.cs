using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Dallazo.Core.Mac.Interop;

/// <summary>
/// <c>sysctlbyname</c> reads of the kernel's hw.* / machdep.* / kern.* values, and the Mach
/// timebase that converts rusage CPU times to nanoseconds.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class SysctlNative
{
    private const string Libc = "libc";

    [StructLayout(LayoutKind.Sequential)]
    public struct MachTimebaseInfo
    {
        public uint numer;
        public uint denom;
    }

    [DllImport(Libc, SetLastError = true)]
    private static extern int sysctlbyname(string name, IntPtr oldp, ref nint oldlenp, IntPtr newp, nint newlen);

    [DllImport(Libc)]
    private static extern int mach_timebase_info(out MachTimebaseInfo info);

    /// <summary>A string value such as machdep.cpu.brand_string; null when absent.</summary>
    public static string? TryGetString(string name)
    {
        var bytes = TryGetBytes(name);
        if (bytes is null)
        {
            return null;
        }

        // The value comes NUL-terminated.
        var len = Array.IndexOf(bytes, (byte)0);
        var text = Encoding.UTF8.GetString(bytes, 0, len < 0 ? bytes.Length : len).Trim();
        return text.Length == 0 ? null : text;
    }

    /// <summary>An integer value (hw.memsize is 8 bytes, hw.physicalcpu 4); null when absent.</summary>
    public static long? TryGetInt64(string name)
    {
        var bytes = TryGetBytes(name);
        return bytes?.Length switch
        {
            8 => BitConverter.ToInt64(bytes, 0),
            4 => BitConverter.ToInt32(bytes, 0),
            _ => null,
        };
    }

    /// <summary>Mach absolute-time units per nanosecond as numer/denom: 1/1 on Intel, 125/3 on Apple silicon.</summary>
    public static double NanosecondsPerMachUnit()
    {
        try
        {
            if (mach_timebase_info(out var info) == 0 && info.denom != 0)
            {
                return info.numer / (double)info.denom;
            }
        }
        catch
        {
            // Fall through to the Intel value.
        }
        return 1.0;
    }

    private static byte[]? TryGetBytes(string name)
    {
        try
        {
            // A first call with no buffer reports the size.
            nint len = 0;
            if (sysctlbyname(name, IntPtr.Zero, ref len, IntPtr.Zero, 0) != 0 || len <= 0)
            {
                return null;
            }

            IntPtr buf = Marshal.AllocHGlobal(len);
            try
            {
                if (sysctlbyname(name, buf, ref len, IntPtr.Zero, 0) != 0)
                {
                    return null;
                }
                var bytes = new byte[len];
                Marshal.Copy(buf, bytes, 0, (int)len);
                return bytes;
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }
        catch
        {
            return null;
        }
    }
}
