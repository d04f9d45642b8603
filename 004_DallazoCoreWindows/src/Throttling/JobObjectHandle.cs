using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using static Dallazo.Core.Windows.Interop.Kernel32;

namespace Dallazo.Core.Windows.Throttling;

/// <summary>
/// An anonymous Windows Job object that holds one session's process tree: children started by a
/// process in the job join it, so the job's pid list and I/O accounting cover the whole session.
/// Closing the handle leaves the processes running.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class JobObjectHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    private JobObjectHandle(nint handle)
        : base(ownsHandle: true)
    {
        SetHandle(handle);
    }

    /// <summary>Creates an unnamed job with no limits. Throws <see cref="Win32Exception"/> on failure.</summary>
    public static JobObjectHandle Create()
    {
        var handle = CreateJobObject(0, null);
        if (handle == 0)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateJobObject failed");
        }

        return new JobObjectHandle(handle);
    }

    /// <summary>Places a started process in the job. Throws <see cref="Win32Exception"/> on failure.</summary>
    public void Assign(nint processHandle)
    {
        if (!AssignProcessToJobObject(this, processHandle))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "AssignProcessToJobObject failed");
        }
    }

    protected override bool ReleaseHandle() => CloseHandle(handle);
}
