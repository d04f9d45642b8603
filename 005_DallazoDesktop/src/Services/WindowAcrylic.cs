using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Dallazo.Desktop.Services;

/// <summary>
/// Live-switchable see-through tint for the borderless gaming overlay on Windows.
///
/// The acrylic accent is drawn straight onto the window handle: the window keeps its transparent
/// backing and the OS composites the accent behind it, so the tint can be re-set at any time
/// without touching the window.
///
/// The accent colour is a fixed dark tint whose alpha is (percent * 255 / 100).
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowAcrylic
{
    private const int AccentDisabled = 0;
    private const int AccentEnableAcrylicBlurBehind = 4;

    // WCA_ACCENT_POLICY
    private const int WcaAccentPolicy = 19;

    [StructLayout(LayoutKind.Sequential)]
    private struct AccentPolicy
    {
        public int AccentState;
        public int AccentFlags;
        public int GradientColor; // ABGR
        public int AnimationId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WindowCompositionAttribData
    {
        public int Attribute;
        public nint Data;
        public int SizeOfData;
    }

    [DllImport("user32.dll", EntryPoint = "SetWindowCompositionAttribute")]
    private static extern int SetWindowCompositionAttribute(nint hwnd, ref WindowCompositionAttribData data);

    /// <summary>
    /// Set (or clear) the acrylic tint. Fire-and-forget: silently ignores pre-1803 Windows where
    /// the attribute is unsupported.
    /// </summary>
    public static void Apply(nint hwnd, int tintPercent)
    {
        // A zero handle means no native window, so nothing is set.
        if (hwnd == nint.Zero) return;

        try
        {
            var clamped = Math.Clamp(tintPercent, 0, 100);
            // Integer division maps 0–100 onto 0–255. For example, 50 gives 127 and 100 gives 255.
            var tintAlpha = clamped * 255 / 100;

            var policy = new AccentPolicy
            {
                AccentState = clamped <= 0 ? AccentDisabled : AccentEnableAcrylicBlurBehind,
                AccentFlags = 0,
                GradientColor = (tintAlpha << 24) | 0x201A0B,
                AnimationId = 0
            };

            var size = Marshal.SizeOf<AccentPolicy>();
            // The policy is passed by pointer, so it is copied into unmanaged memory. The finally
            // block frees it even if the call throws. The call's return value is ignored.
            var ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(policy, ptr, false);
                var data = new WindowCompositionAttribData
                {
                    Attribute = WcaAccentPolicy,
                    Data = ptr,
                    SizeOfData = size
                };

                SetWindowCompositionAttribute(hwnd, ref data);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
        catch
        {
            // Pre-Win10-1803 or environments where the undocumented API is blocked: ignore.
        }
    }
}
