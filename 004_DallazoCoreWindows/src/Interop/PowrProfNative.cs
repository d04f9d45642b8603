using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Dallazo.Core.Windows.Interop;

/// <summary>
/// <c>CallNtPowerInformation</c> from <c>powrprof</c>, for the processors' current clock.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class PowrProfNative
{
    /// <summary>One entry per logical processor for the ProcessorInformation (11) level.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESSOR_POWER_INFORMATION
    {
        public uint Number;
        public uint MaxMhz;
        public uint CurrentMhz;
        public uint MhzLimit;
        public uint MaxIdleState;
        public uint CurrentIdleState;
    }

    /// <summary>Returns an NTSTATUS: 0 (STATUS_SUCCESS) when the output buffer was filled.</summary>
    [DllImport("powrprof.dll")]
    public static extern uint CallNtPowerInformation(uint informationLevel, nint inputBuffer, uint inputBufferLength,
        nint outputBuffer, uint outputBufferLength);
}
