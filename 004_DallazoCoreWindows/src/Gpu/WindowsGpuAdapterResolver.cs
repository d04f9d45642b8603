using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Dallazo.Core.Windows.Gpu;

/// <summary>
/// The machine's DXGI adapters and their dedicated video memory, enumerated once on construction
/// through <c>IDXGIFactory1::EnumAdapters1</c> / <c>IDXGIAdapter1::GetDesc1</c>. Software
/// adapters (the Basic Render Driver) are left out. Throws when DXGI can't be loaded.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed unsafe class WindowsGpuAdapterResolver
{
    public readonly record struct AdapterMemory(string Name, long DedicatedVideoMemory);

    private static readonly Guid IID_IDXGIFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");
    private const int DXGI_ERROR_NOT_FOUND = unchecked((int)0x887A0002);
    private const uint DXGI_ADAPTER_FLAG_SOFTWARE = 2;

    // COM vtable slots: IUnknown 0-2, IDXGIObject 3-6, then IDXGIFactory 7-11 / IDXGIAdapter 7-9.
    private const int ReleaseSlot = 2;
    private const int EnumAdapters1Slot = 12;
    private const int GetDesc1Slot = 10;

    [StructLayout(LayoutKind.Sequential)]
    private struct DXGI_ADAPTER_DESC1
    {
        public fixed char Description[128];
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        public nuint DedicatedVideoMemory;
        public nuint DedicatedSystemMemory;
        public nuint SharedSystemMemory;
        public uint AdapterLuidLowPart;
        public int AdapterLuidHighPart;
        public uint Flags;
    }

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(in Guid riid, out nint factory);

    public WindowsGpuAdapterResolver()
    {
        Adapters = Enumerate();
    }

    public IReadOnlyList<AdapterMemory> Adapters { get; }

    private static List<AdapterMemory> Enumerate()
    {
        Marshal.ThrowExceptionForHR(CreateDXGIFactory1(IID_IDXGIFactory1, out var factory));
        var adapters = new List<AdapterMemory>();
        try
        {
            var enumAdapters1 = (delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Slot(factory, EnumAdapters1Slot);
            for (uint index = 0; ; index++)
            {
                nint adapter;
                var hr = enumAdapters1(factory, index, &adapter);
                if (hr == DXGI_ERROR_NOT_FOUND) break;
                Marshal.ThrowExceptionForHR(hr);
                try
                {
                    var getDesc1 = (delegate* unmanaged[Stdcall]<nint, DXGI_ADAPTER_DESC1*, int>)Slot(adapter, GetDesc1Slot);
                    DXGI_ADAPTER_DESC1 desc;
                    if (getDesc1(adapter, &desc) < 0 || (desc.Flags & DXGI_ADAPTER_FLAG_SOFTWARE) != 0) continue;
                    var name = new string(desc.Description);
                    adapters.Add(new AdapterMemory(name, (long)desc.DedicatedVideoMemory));
                }
                finally
                {
                    Release(adapter);
                }
            }
        }
        finally
        {
            Release(factory);
        }

        return adapters;
    }

    private static nint Slot(nint comObject, int slot) => (*(nint**)comObject)[slot];

    private static void Release(nint comObject) =>
        ((delegate* unmanaged[Stdcall]<nint, uint>)Slot(comObject, ReleaseSlot))(comObject);
}
