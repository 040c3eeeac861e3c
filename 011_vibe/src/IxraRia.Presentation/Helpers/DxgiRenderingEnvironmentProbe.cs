using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using IxraRia.Presentation.Interfaces;
using IxraRia.Presentation.Services;

namespace IxraRia.Presentation.Helpers;

/// <summary>
/// Reads the rendering environment on Windows: the adapters DXGI reports for the high performance preference, the one
/// the app renders on (<see cref="AngleAdapterChoice"/>), and whether the session is a remote one.
/// Where DXGI is missing (not Windows) <see cref="Read"/> throws, and the default rendering pipeline is kept.
/// </summary>
public sealed unsafe class DxgiRenderingEnvironmentProbe : IRenderingEnvironmentProbe
{
    private const int DxgiErrorNotFound = unchecked((int)0x887A0002);
    private const int DxgiGpuPreferenceHighPerformance = 1;
    private const uint DxgiAdapterFlagSoftware = 2;
    private const int SmRemoteSession = 0x1000;

    // Slots in the COM virtual tables: IUnknown.Release, IDXGIFactory6.EnumAdapterByGpuPreference, IDXGIAdapter1.GetDesc1.
    private const int ReleaseSlot = 2;
    private const int EnumAdapterByGpuPreferenceSlot = 29;
    private const int GetDesc1Slot = 10;

    private static readonly Guid DxgiFactory6Iid = new("c1b6694f-ff09-44a9-b03c-77900a0a1d17");
    private static readonly Guid DxgiAdapter1Iid = new("29038f61-3839-4626-91fd-086879011a05");

    public RenderingEnvironment Read()
    {
        List<GraphicsAdapter> adapters = ReadHighPerformanceAdapters();
        GraphicsAdapter? renderingAdapter = AngleAdapterChoice.Find(adapters, RuntimeInformation.ProcessArchitecture);
        bool isRemoteSession = GetSystemMetrics(SmRemoteSession) != 0;

        return new RenderingEnvironment(renderingAdapter, isRemoteSession);
    }

    /// <summary>
    /// The adapters in Windows' order for the high performance preference; none when the call is not available
    /// (a DXGI without IDXGIFactory6).
    /// </summary>
    private static List<GraphicsAdapter> ReadHighPerformanceAdapters()
    {
        var adapters = new List<GraphicsAdapter>();

        Guid factoryIid = DxgiFactory6Iid;
        IntPtr factory;
        if (CreateDXGIFactory1(&factoryIid, &factory) < 0)
        {
            return adapters;
        }

        try
        {
            var enumAdapterByGpuPreference =
                (delegate* unmanaged[Stdcall]<IntPtr, uint, int, Guid*, IntPtr*, int>)VirtualTable(factory)[EnumAdapterByGpuPreferenceSlot];

            Guid adapterIid = DxgiAdapter1Iid;
            for (uint index = 0; ; index++)
            {
                IntPtr adapter;
                int result = enumAdapterByGpuPreference(factory, index, DxgiGpuPreferenceHighPerformance, &adapterIid, &adapter);
                if (result == DxgiErrorNotFound)
                {
                    break;
                }

                Marshal.ThrowExceptionForHR(result);
                try
                {
                    adapters.Add(ReadAdapter(adapter));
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

    private static GraphicsAdapter ReadAdapter(IntPtr adapter)
    {
        var getDesc1 = (delegate* unmanaged[Stdcall]<IntPtr, AdapterDescription*, int>)VirtualTable(adapter)[GetDesc1Slot];

        AdapterDescription description;
        Marshal.ThrowExceptionForHR(getDesc1(adapter, &description));

        ulong luid = description.LuidLowPart | ((ulong)(uint)description.LuidHighPart << 32);
        return new GraphicsAdapter(
            new string(description.Description),
            luid,
            (description.Flags & DxgiAdapterFlagSoftware) != 0);
    }

    private static IntPtr* VirtualTable(IntPtr comObject) => *(IntPtr**)comObject;

    private static void Release(IntPtr comObject)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, uint>)VirtualTable(comObject)[ReleaseSlot])(comObject);
    }

    [DllImport("dxgi.dll", ExactSpelling = true)]
    private static extern int CreateDXGIFactory1(Guid* riid, IntPtr* factory);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern int GetSystemMetrics(int index);

    /// <summary>DXGI_ADAPTER_DESC1.</summary>
    private struct AdapterDescription
    {
        public fixed char Description[128];
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        public nuint DedicatedVideoMemory;
        public nuint DedicatedSystemMemory;
        public nuint SharedSystemMemory;
        public uint LuidLowPart;
        public int LuidHighPart;
        public uint Flags;
    }
}
