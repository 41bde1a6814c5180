/*
 * Lists the machine's hardware graphics adapters by creating a DXGI factory and calling its COM
 * methods through raw vtable slots instead of declared interop interfaces. For each adapter the
 * description is read and the adapter released at once. Software adapters are skipped but still
 * consume an index, so adapters 0 (hardware), 1 (software) and 2 (hardware) come back as indices 0
 * and 2. If factory creation fails, an empty list is returned.
 */
using System;
using System.Runtime.InteropServices;

namespace DradeVan.Core;

public sealed record GpuInfo(int Index, string Name, ulong DedicatedVideoMemory);

public static class GpuList
{
    [DllImport("dxgi.dll", ExactSpelling = true)]
    private static extern int CreateDXGIFactory1(
        in Guid riid, out nint factory);

    /// <summary>
    /// Interface ID handed to CreateDXGIFactory1 to choose which factory interface comes back.
    /// </summary>
    private static readonly Guid IidFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");

    /// <summary>
    /// Field order and sizes must match the native descriptor exactly, because GetDesc1 writes
    /// straight into this struct; Description holds 128 UTF-16 characters.
    /// </summary>
    private unsafe struct DxgiAdapterDesc1Raw
    {
        public fixed char Description[128];
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        public nuint DedicatedVideoMemory;
        public nuint DedicatedSystemMemory;
        public nuint SharedSystemMemory;
        public uint LuidLow;
        public int LuidHigh;
        public uint Flags;
    }

    private const uint DxgiAdapterFlagSoftware = 2;

    /// <summary>
    /// The hardware adapters in DXGI's order; the index is the one the game's d3d12_adapter takes.
    /// </summary>
    public static unsafe List<GpuInfo> Enumerate()
    {
        var gpus = new List<GpuInfo>();
        if (CreateDXGIFactory1(IidFactory1, out var factory) < 0 || factory == 0)
            return gpus;

        try
        {
            var factoryVtbl = *(nint**)factory;
            // Vtable slot 12 is called with (this, index, out adapter).
            var enumAdapters1 = (delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)factoryVtbl[12];
            // EnumAdapters1 fails (DXGI_ERROR_NOT_FOUND) past the last adapter.
            for (uint i = 0; ; i++)
            {
                nint adapter;
                if (enumAdapters1(factory, i, &adapter) < 0)
                    break;

                var adapterVtbl = *(nint**)adapter;
                DxgiAdapterDesc1Raw desc;
                // Vtable slot 10 fills the descriptor; the adapter is released whether or not this
                // succeeds.
                var ok = ((delegate* unmanaged[Stdcall]<nint, DxgiAdapterDesc1Raw*, int>)adapterVtbl[10])(adapter, &desc) >= 0;
                Release(adapter);

                if (ok && (desc.Flags & DxgiAdapterFlagSoftware) == 0)
                    gpus.Add(new GpuInfo((int)i, new string(desc.Description), desc.DedicatedVideoMemory));
            }
        }
        finally
        {
            Release(factory);
        }
        return gpus;
    }

    // IUnknown::Release, vtable slot 2.
    private static unsafe void Release(nint unknown) =>
        ((delegate* unmanaged[Stdcall]<nint, uint>)(*(nint**)unknown)[2])(unknown);
}
