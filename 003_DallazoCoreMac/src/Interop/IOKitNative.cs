/*
 * Reads the IOPlatformUUID string from the IOPlatformExpertDevice registry entry by calling IOKit
 * and CoreFoundation directly. TryReadPlatformUuid finds the service, builds a CFString key,
 * copies the property, converts it to UTF-8 through a fixed buffer, and in a finally releases the
 * property, the key and the service. A missing service, a missing property or a failed conversion
 * all give null, and so does any exception, such as the framework libraries failing to load.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Dallazo.Core.Mac.Interop;

/// <summary>
/// Reads the machine's IOPlatformUUID from the IOPlatformExpertDevice registry entry (what
/// <c>ioreg -rd1 -c IOPlatformExpertDevice</c> prints), through IOKit and CoreFoundation.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class IOKitNative
{
    /// <summary>
    /// Absolute framework paths bind these imports to the system IOKit and CoreFoundation binaries.
    /// </summary>
    private const string IOKit = "/System/Library/Frameworks/IOKit.framework/IOKit";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>kIOMainPortDefault / kIOMasterPortDefault.</summary>
    private const uint MainPortDefault = 0;
    private const uint kCFStringEncodingUTF8 = 0x08000100;

    /// <summary>
    /// The result is passed straight to IOServiceGetMatchingService and is never released here,
    /// because that call takes over the reference.
    /// </summary>
    [DllImport(IOKit)]
    private static extern IntPtr IOServiceMatching(string name);

    /// <summary>Consumes one reference to <paramref name="matching"/>.</summary>
    [DllImport(IOKit)]
    private static extern uint IOServiceGetMatchingService(uint mainPort, IntPtr matching);

    /// <summary>
    /// Following CoreFoundation's create rule, the caller owns the returned object, which is why
    /// the finally calls CFRelease on it.
    /// </summary>
    [DllImport(IOKit)]
    private static extern IntPtr IORegistryEntryCreateCFProperty(uint entry, IntPtr key, IntPtr allocator, uint options);

    [DllImport(IOKit)]
    private static extern int IOObjectRelease(uint obj);

    [DllImport(CoreFoundation)]
    private static extern IntPtr CFStringCreateWithCString(IntPtr allocator, string cStr, uint encoding);

    /// <summary>
    /// U1 marshals the one-byte Boolean, which is false when the text does not fit the buffer or
    /// cannot be converted.
    /// </summary>
    [DllImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool CFStringGetCString(IntPtr theString, byte[] buffer, nint bufferSize, uint encoding);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(IntPtr cf);

    /// <summary>The platform UUID, e.g. "564D2A1C-..."; null when it can't be read.</summary>
    public static string? TryReadPlatformUuid()
    {
        try
        {
            uint service = IOServiceGetMatchingService(MainPortDefault, IOServiceMatching("IOPlatformExpertDevice"));
            // Zero means no service matched; nothing has been acquired yet, so returning here
            // needs no cleanup.
            if (service == 0)
            {
                return null;
            }

            // Both pointers start at zero, so the finally releases only what was actually created.
            IntPtr key = IntPtr.Zero, value = IntPtr.Zero;
            try
            {
                key = CFStringCreateWithCString(IntPtr.Zero, "IOPlatformUUID", kCFStringEncodingUTF8);
                value = IORegistryEntryCreateCFProperty(service, key, IntPtr.Zero, 0);
                if (value == IntPtr.Zero)
                {
                    return null;
                }

                // 128 bytes holds a 36-character UUID plus its terminator; longer text makes the
                // conversion fail and the method return null.
                var buffer = new byte[128];
                if (!CFStringGetCString(value, buffer, buffer.Length, kCFStringEncodingUTF8))
                {
                    return null;
                }
                // The text ends at the first NUL byte, or spans the whole buffer when there is
                // none.
                var len = Array.IndexOf(buffer, (byte)0);
                return Encoding.UTF8.GetString(buffer, 0, len < 0 ? buffer.Length : len);
            }
            finally
            {
                if (value != IntPtr.Zero) CFRelease(value);
                if (key != IntPtr.Zero) CFRelease(key);
                // The service is released even when the property is missing, because a zero
                // service has already returned before this try.
                IOObjectRelease(service);
            }
        }
        catch
        {
            // Frameworks missing (not macOS) or the entry is unreadable.
            return null;
        }
    }
}
