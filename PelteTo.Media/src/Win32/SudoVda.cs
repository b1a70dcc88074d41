using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using PelteTo.Core.Logging;

namespace PelteTo.Media.Win32;

/// <summary>
/// An already-installed SudoVDA virtual display driver (hardware id root\sudomaker\sudovda), driven through its public
/// IOCTL interface. Facts are from SudoVDA's Common/Include/sudovda-ioctl.h and its driver's IOCTL handler
/// (SudoVDA/Driver.cpp), as published in the SudoVDA repository and its forks (protocol versions 0.2.1 and 0.3.0,
/// which agree on everything used here), and from the Windows SDK documentation for SetupAPI and DisplayConfig:
/// <list type="bullet">
/// <item>device interface {e5bcc234-1e0c-418a-a0d4-ef8b7501414d}; every IOCTL is
/// CTL_CODE(FILE_DEVICE_UNKNOWN, function, METHOD_BUFFERED, FILE_ANY_ACCESS): add 0x800 (0x222000),
/// remove 0x801 (0x222004), get watchdog 0x803 (0x22200C), ping 0x888 (0x222220);</item>
/// <item>add in (56 bytes): UINT Width, Height, RefreshRate; GUID MonitorGuid; CHAR DeviceName[14]; CHAR SerialNumber[14];
/// add out (12 bytes): LUID AdapterLuid; UINT TargetId; remove in: GUID MonitorGuid;
/// get watchdog out: UINT Timeout (seconds, 0 = off); UINT Countdown;</item>
/// <item>every IOCTL but get-watchdog resets the watchdog; when it runs out the driver removes all its displays.</item>
/// </list>
/// Assumed: an installed release has these layouts (its protocol version is not checked), takes RefreshRate in Hz
/// (the versions read turn values below 1000 into millihertz), and its STATUS_NOT_FOUND arrives as ERROR_NOT_FOUND.
/// </summary>
public static partial class SudoVda
{
    private static readonly Guid InterfaceGuid = new("e5bcc234-1e0c-418a-a0d4-ef8b7501414d");
    private const uint IoctlAdd = 0x222000, IoctlRemove = 0x222004, IoctlGetWatchdog = 0x22200C, IoctlPing = 0x222220;
    private const uint DigcfPresent = 0x2, DigcfDeviceInterface = 0x10;
    private const uint GenericRead = 0x80000000, GenericWrite = 0x40000000, FileShareReadWrite = 0x3, OpenExisting = 3;
    private const uint QdcOnlyActivePaths = 0x2, DeviceInfoGetSourceName = 1;
    private const int ErrorInsufficientBuffer = 122, ErrorNotFound = 1168;
    private const int ModeInfoSize = 64;
    private const string MonitorName = "PelteTo";

    private static readonly Lock Gate = new();
    /// <summary>Monitor GUIDs of the displays this process added and has not removed; the watchdog is fed while any exist.</summary>
    private static readonly HashSet<Guid> Added = [];
    private static SafeFileHandle? _device;
    private static Thread? _pinger;
    private static int _pingIntervalMs = 1000;

    /// <summary>Whether the driver's device node exists and works.</summary>
    public static bool IsDriverPresent()
    {
        try { return PnpDevices.FindDisplayDevice("sudovda") is { Problem: 0 }; }
        catch { return false; }
    }

    /// <summary>Adds a display; returns its monitor GUID ("N" format) and its GDI device name (\\.\DISPLAYn).</summary>
    public static unsafe (string Id, string DeviceName) Add(int width, int height, int refreshRate)
    {
        var guid = Guid.NewGuid();
        var request = new AddParams { Width = (uint)width, Height = (uint)height, RefreshRate = (uint)refreshRate, MonitorGuid = guid };
        // The driver builds the display's EDID from these; the serial differs per display so Windows tells them apart.
        Ascii(MonitorName, new Span<byte>(request.DeviceName, 14));
        Ascii(guid.ToString("N")[..12], new Span<byte>(request.SerialNumber, 14));
        AddOut added;
        lock (Gate)
        {
            var device = OpenLocked();
            if (!DeviceIoControl(device, IoctlAdd, &request, (uint)sizeof(AddParams), &added, (uint)sizeof(AddOut), out uint returned, 0))
            {
                int error = Marshal.GetLastPInvokeError();
                CloseIfIdleLocked();
                throw new Win32Exception(error, "SudoVDA refused to add a display");
            }
            Added.Add(guid);
            StartPingerLocked();
            if (returned < sizeof(AddOut))
            {
                RemoveQuietly(guid);
                throw new InvalidOperationException("SudoVDA's answer to adding a display is too short");
            }
        }

        var id = guid.ToString("N");
        // Outside the lock, so the pinger keeps the display alive while Windows activates it.
        var gdiName = WaitForGdiName(added.AdapterLuid, added.TargetId);
        if (gdiName is null)
        {
            RemoveQuietly(guid);
            throw new InvalidOperationException("The virtual display did not become active");
        }
        Log.I(nameof(SudoVda), $"Added display {id} ({width}x{height}@{refreshRate}) as {gdiName}");
        return (id, gdiName);
    }

    /// <summary>Removes a display by its monitor GUID; one the driver no longer knows counts as removed.</summary>
    public static unsafe void Remove(string id)
    {
        var request = new RemoveParams { MonitorGuid = Guid.ParseExact(id, "N") };
        lock (Gate)
        {
            var device = OpenLocked();
            bool ok = DeviceIoControl(device, IoctlRemove, &request, (uint)sizeof(RemoveParams), null, 0, out _, 0);
            int error = ok ? 0 : Marshal.GetLastPInvokeError();
            Added.Remove(request.MonitorGuid);
            CloseIfIdleLocked();
            if (!ok && error != ErrorNotFound) throw new Win32Exception(error, "SudoVDA refused to remove display " + id);
            if (!ok) Log.I(nameof(SudoVda), $"Display {id} was already gone");
        }
    }

    private static void RemoveQuietly(Guid guid)
    {
        try { Remove(guid.ToString("N")); }
        catch (Exception e) { Log.W(nameof(SudoVda), $"Could not remove display {guid:N}: {e.Message}"); }
    }

    private static unsafe void StartPingerLocked()
    {
        if (_pinger is not null) return;
        // The driver says how long its watchdog waits; pinging at half that leaves room for a late wake-up.
        WatchdogOut watchdog;
        _pingIntervalMs = DeviceIoControl(_device!, IoctlGetWatchdog, null, 0, &watchdog, (uint)sizeof(WatchdogOut), out uint returned, 0)
            && returned >= sizeof(WatchdogOut) && watchdog.Timeout > 0
            ? (int)Math.Min(watchdog.Timeout * 500u, 60_000u) : 1000;
        _pinger = new Thread(PingLoop) { IsBackground = true, Name = "SudoVDA watchdog" };
        _pinger.Start();
    }

    private static unsafe void PingLoop()
    {
        while (true)
        {
            int interval;
            lock (Gate)
            {
                // Replaced or stopped when the last display went away.
                if (_pinger != Thread.CurrentThread || _device is null) return;
                if (!DeviceIoControl(_device, IoctlPing, null, 0, null, 0, out _, 0))
                    Log.W(nameof(SudoVda), "Watchdog ping failed: " + Marshal.GetLastPInvokeError());
                interval = _pingIntervalMs;
            }
            Thread.Sleep(interval);
        }
    }

    private static void CloseIfIdleLocked()
    {
        if (Added.Count > 0) return;
        _pinger = null;
        _device?.Dispose();
        _device = null;
    }

    /// <summary>The driver's control device, opened through its device interface on first use.</summary>
    private static unsafe SafeFileHandle OpenLocked()
    {
        if (_device is { IsInvalid: false, IsClosed: false }) return _device;
        var interfaceGuid = InterfaceGuid;
        nint set = SetupDiGetClassDevsW(in interfaceGuid, 0, 0, DigcfPresent | DigcfDeviceInterface);
        if (set == -1) throw new Win32Exception(Marshal.GetLastPInvokeError(), "SetupDiGetClassDevsW failed");
        try
        {
            var data = new DeviceInterfaceData { Size = (uint)sizeof(DeviceInterfaceData) };
            if (!SetupDiEnumDeviceInterfaces(set, 0, in interfaceGuid, 0, ref data))
                throw new InvalidOperationException("The SudoVDA device interface is not present");
            // The first call only asks for the size of SP_DEVICE_INTERFACE_DETAIL_DATA_W.
            SetupDiGetDeviceInterfaceDetailW(set, ref data, null, 0, out uint size, 0);
            if (size == 0) throw new Win32Exception(Marshal.GetLastPInvokeError(), "SetupDiGetDeviceInterfaceDetailW failed");
            var detail = new byte[size];
            fixed (byte* p = detail)
            {
                // cbSize is the fixed part of the struct: 8 bytes on 64-bit, 6 on 32-bit where it is packed.
                *(uint*)p = IntPtr.Size == 8 ? 8u : 6u;
                if (!SetupDiGetDeviceInterfaceDetailW(set, ref data, p, size, out _, 0))
                    throw new Win32Exception(Marshal.GetLastPInvokeError(), "SetupDiGetDeviceInterfaceDetailW failed");
                var path = new string((char*)(p + 4));
                var device = CreateFileW(path, GenericRead | GenericWrite, FileShareReadWrite, 0, OpenExisting, 0, 0);
                if (device.IsInvalid)
                {
                    int error = Marshal.GetLastPInvokeError();
                    device.Dispose();
                    throw new Win32Exception(error, "Could not open the SudoVDA device");
                }
                return _device = device;
            }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
    }

    /// <summary>The GDI name of the source shown on the given target, retried while Windows activates a new display.</summary>
    private static string? WaitForGdiName(Luid adapter, uint targetId)
    {
        for (int attempt = 0; attempt < 20; attempt++)
        {
            if (FindGdiName(adapter, targetId) is { } name) return name;
            Thread.Sleep(250);
        }
        return null;
    }

    private static unsafe string? FindGdiName(Luid adapter, uint targetId)
    {
        int result;
        PathInfo[] paths;
        uint pathCount;
        do
        {
            if (GetDisplayConfigBufferSizes(QdcOnlyActivePaths, out pathCount, out uint modeCount) != 0) return null;
            paths = new PathInfo[pathCount];
            var modes = new byte[(int)modeCount * ModeInfoSize];
            fixed (PathInfo* p = paths)
            fixed (byte* m = modes)
                result = QueryDisplayConfig(QdcOnlyActivePaths, ref pathCount, p, ref modeCount, m, 0);
            // The topology can change between the two calls; that is what this retry is for.
        } while (result == ErrorInsufficientBuffer);
        if (result != 0) return null;

        for (int i = 0; i < pathCount; i++)
        {
            var path = paths[i];
            if (path.TargetAdapter.Low != adapter.Low || path.TargetAdapter.High != adapter.High || path.TargetId != targetId) continue;
            var request = new SourceDeviceName
            {
                Type = DeviceInfoGetSourceName, Size = (uint)sizeof(SourceDeviceName),
                AdapterId = path.SourceAdapter, Id = path.SourceId,
            };
            if (DisplayConfigGetDeviceInfo(ref request) != 0) return null;
            return new string(request.GdiDeviceName);
        }
        return null;
    }

    private static void Ascii(string text, Span<byte> field)
    {
        // The driver copies at most 13 characters and relies on the terminating zero.
        field.Clear();
        Encoding.ASCII.GetBytes(text.AsSpan(0, Math.Min(text.Length, field.Length - 1)), field);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Luid
    {
        public uint Low;
        public int High;
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct AddParams
    {
        public uint Width, Height, RefreshRate;
        public Guid MonitorGuid;
        public fixed byte DeviceName[14];
        public fixed byte SerialNumber[14];
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AddOut
    {
        public Luid AdapterLuid;
        public uint TargetId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RemoveParams
    {
        public Guid MonitorGuid;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WatchdogOut
    {
        public uint Timeout, Countdown;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInterfaceData
    {
        public uint Size;
        public Guid InterfaceClassGuid;
        public uint Flags;
        public nuint Reserved;
    }

    /// <summary>DISPLAYCONFIG_PATH_INFO (72 bytes); only the source and target ids are read.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 72)]
    private struct PathInfo
    {
        [FieldOffset(0)] public Luid SourceAdapter;
        [FieldOffset(8)] public uint SourceId;
        [FieldOffset(20)] public Luid TargetAdapter;
        [FieldOffset(28)] public uint TargetId;
    }

    /// <summary>DISPLAYCONFIG_SOURCE_DEVICE_NAME: the DISPLAYCONFIG_DEVICE_INFO_HEADER and the GDI name.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct SourceDeviceName
    {
        public uint Type, Size;
        public Luid AdapterId;
        public uint Id;
        public fixed char GdiDeviceName[32];
    }

    [LibraryImport("setupapi.dll", SetLastError = true)]
    private static partial nint SetupDiGetClassDevsW(in Guid classGuid, nint enumerator, nint parent, uint flags);

    [LibraryImport("setupapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetupDiEnumDeviceInterfaces(nint set, nint deviceInfo, in Guid interfaceGuid, uint index, ref DeviceInterfaceData data);

    [LibraryImport("setupapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool SetupDiGetDeviceInterfaceDetailW(nint set, ref DeviceInterfaceData data, byte* detail, uint size, out uint requiredSize, nint deviceInfo);

    [LibraryImport("setupapi.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetupDiDestroyDeviceInfoList(nint set);

    [LibraryImport("kernel32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool DeviceIoControl(SafeFileHandle device, uint code, void* input, uint inputSize, void* output, uint outputSize, out uint returned, nint overlapped);

    [LibraryImport("user32.dll")]
    private static partial int GetDisplayConfigBufferSizes(uint flags, out uint pathCount, out uint modeCount);

    [LibraryImport("user32.dll")]
    private static unsafe partial int QueryDisplayConfig(uint flags, ref uint pathCount, PathInfo* paths, ref uint modeCount, byte* modes, nint topologyId);

    [LibraryImport("user32.dll")]
    private static partial int DisplayConfigGetDeviceInfo(ref SourceDeviceName request);
}
