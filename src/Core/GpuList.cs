using System;
using System.Runtime.InteropServices;

namespace DradeVan.Core;

public sealed record GpuInfo(int Index, string Name, ulong DedicatedVideoMemory);

public static class GpuList
{
    [DllImport("dxgi.dll", ExactSpelling = true)]
    private static extern int CreateDXGIFactory1(
        in Guid riid, out nint factory);

    private static readonly Guid IidFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");

    /// <summary>
    /// Mirrors DXGI_ADAPTER_DESC1 field for field, so order and sizes must match; nuint follows
    /// SIZE_T's width in the current process.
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

    /// <summary>
    /// Bit set in Flags for software adapters.
    /// </summary>
    private const uint DxgiAdapterFlagSoftware = 2;
}
