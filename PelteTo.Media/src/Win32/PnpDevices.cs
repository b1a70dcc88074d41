using System.Runtime.InteropServices;
using System.Text;
using PelteTo.Core.Logging;

namespace PelteTo.Media.Win32;

/// <summary>Device nodes of the Display class, read through SetupAPI, to tell whether a virtual display driver's device exists.</summary>
public static partial class PnpDevices
{
    /// <summary>A device node: its instance id and its problem code (0 when it works).</summary>
    public sealed record PnpDevice(string InstanceId, int Problem);

    private static readonly Guid DisplayClass = new("4D36E968-E325-11CE-BFC1-08002BE10318");
    private const uint SpdrpHardwareId = 0x1;
    private const uint DnHasProblem = 0x400;
    private const int CmProbPhantom = 45;
    private const int MaxDeviceIdLength = 200;

    [StructLayout(LayoutKind.Sequential)]
    private struct DevInfoData
    {
        public uint Size;
        public Guid ClassGuid;
        public uint DevInst;
        public nint Reserved;
    }

    /// <summary>
    /// The first Display device node, present or not, one of whose hardware ids contains <paramref name="hardwareId"/>
    /// (case-insensitive); null when there is none.
    /// </summary>
    public static unsafe PnpDevice? FindDisplayDevice(string hardwareId)
    {
        var displayClass = DisplayClass;
        // No DIGCF_PRESENT: a node whose device is gone still blocks creating another one, so it must be found too.
        nint set = SetupDiGetClassDevsW(in displayClass, 0, 0, 0);
        if (set == -1)
        {
            Log.W(nameof(PnpDevices), "SetupDiGetClassDevsW failed: " + Marshal.GetLastPInvokeError());
            return null;
        }
        try
        {
            var data = new DevInfoData { Size = (uint)sizeof(DevInfoData) };
            char* instanceId = stackalloc char[MaxDeviceIdLength + 1];
            for (uint i = 0; SetupDiEnumDeviceInfo(set, i, ref data); i++)
            {
                if (!HardwareIds(set, ref data).Any(id => id.Contains(hardwareId, StringComparison.OrdinalIgnoreCase))) continue;
                if (!SetupDiGetDeviceInstanceIdW(set, ref data, instanceId, MaxDeviceIdLength + 1, out _)) continue;
                return new PnpDevice(new string(instanceId), Problem(data.DevInst));
            }
            return null;
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
    }

    private static string[] HardwareIds(nint set, ref DevInfoData data)
    {
        // The first call only asks for the size of the REG_MULTI_SZ list.
        SetupDiGetDeviceRegistryPropertyW(set, ref data, SpdrpHardwareId, out _, null, 0, out uint size);
        if (size == 0) return [];
        var buffer = new byte[size];
        if (!SetupDiGetDeviceRegistryPropertyW(set, ref data, SpdrpHardwareId, out _, buffer, size, out _)) return [];
        return Encoding.Unicode.GetString(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    private static int Problem(uint devInst)
    {
        // A node whose device is not present has no status to read; Device Manager calls that a phantom.
        if (CM_Get_DevNode_Status(out uint status, out uint problem, devInst, 0) != 0) return CmProbPhantom;
        return (status & DnHasProblem) != 0 ? (int)problem : 0;
    }

    [LibraryImport("setupapi.dll", SetLastError = true)]
    private static partial nint SetupDiGetClassDevsW(in Guid classGuid, nint enumerator, nint parent, uint flags);

    [LibraryImport("setupapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetupDiEnumDeviceInfo(nint set, uint index, ref DevInfoData data);

    [LibraryImport("setupapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetupDiGetDeviceRegistryPropertyW(nint set, ref DevInfoData data, uint property,
        out uint regType, byte[]? buffer, uint bufferSize, out uint requiredSize);

    [LibraryImport("setupapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool SetupDiGetDeviceInstanceIdW(nint set, ref DevInfoData data, char* instanceId,
        uint instanceIdSize, out uint requiredSize);

    [LibraryImport("setupapi.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetupDiDestroyDeviceInfoList(nint set);

    [LibraryImport("cfgmgr32.dll")]
    private static partial uint CM_Get_DevNode_Status(out uint status, out uint problem, uint devInst, uint flags);
}
