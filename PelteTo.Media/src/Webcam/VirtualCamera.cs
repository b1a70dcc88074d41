using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using PelteTo.Core.Logging;

namespace PelteTo.Media.Webcam;

/// <summary>
/// Offers the device's camera to other programs as "PelteTo Virtual Camera". The device itself is a native media source
/// (COM class <see cref="SourceClsid"/> in <see cref="SourceDll"/>, shipped beside PelteTo.exe) that Windows' Frame
/// Server loads into its own process; this class registers it, has it started, and hands it the frames.
///
/// The frames cross processes through the section Global\PelteTo.VirtualCamera.Frame, sized for one 3840x2160 frame:
///   offset  0  u32  magic 0x46435650 ("PVCF" little-endian)
///   offset  4  u32  width
///   offset  8  u32  height
///   offset 12  u32  stride in bytes (width * 4)
///   offset 16  i64  sequence, incremented after the pixels are written; a changed value means a new frame
///   offset 24  8 bytes reserved
///   offset 32  the pixels, BGRA, top row first
/// Larger frames are not published.
/// </summary>
public sealed partial class VirtualCamera : IDisposable
{
    public const string SourceClsid = "{69C87A61-8FC1-4D1C-B7A7-414F13E08A28}";
    public const string SourceDll = "PelteTo.VirtualCamera.dll";

    private const string Tag = "VirtualCamera";
    private const string SectionName = @"Global\PelteTo.VirtualCamera.Frame";
    private const uint Magic = 0x46435650;
    private const int HeaderSize = 32;
    private const long PixelCapacity = 3840L * 2160 * 4;
    private const uint DaclSecurityInformation = 0x4;

    /// <summary>Set by a successful <see cref="Install"/>, which runs on its own thread while frames already flow.</summary>
    private static volatile bool _installedNow;

    private readonly object _lock = new();
    private volatile bool _wanted, _startTried, _publishing;
    private bool _disposed, _loggedTooLarge;
    private VirtualCameraActivator? _activator;
    private MemoryMappedFile? _section;
    private MemoryMappedViewAccessor? _view;
    private long _sequence;

    /// <summary>Whether the media source is registered and its DLL is where the registration says.</summary>
    public static bool IsInstalled
    {
        get
        {
            // Without a registry (not Windows) nothing can be installed.
            if (!OperatingSystem.IsWindows()) return false;
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Classes\CLSID\{SourceClsid}\InprocServer32");
                return key?.GetValue(null) is string dll && File.Exists(dll);
            }
            catch
            {
                // No registry (not Windows) or no access: the webcam stays preview only.
                return false;
            }
        }
    }

    /// <summary>
    /// Registers the media source with regsvr32, which writes to HKLM and so needs the UAC prompt. True when the
    /// source is registered afterwards.
    /// </summary>
    public static bool Install()
    {
        var dll = Path.Combine(AppContext.BaseDirectory, SourceDll);
        if (!File.Exists(dll))
        {
            Log.W(Tag, SourceDll + " is not beside the program; no camera device");
            return false;
        }
        try
        {
            var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "regsvr32.exe"), $"/s \"{dll}\"")
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var process = Process.Start(startInfo) ?? throw new IOException("regsvr32 did not start");
            process.WaitForExit();
            bool ok = process.ExitCode == 0 && IsInstalled;
            Log.I(Tag, ok ? "Camera source registered" : $"Camera source registration failed (regsvr32 exit {process.ExitCode})");
            if (ok) _installedNow = true;
            return ok;
        }
        catch (Exception ex)
        {
            // Declining the UAC prompt lands here too.
            Log.W(Tag, "Camera source registration failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>Starts the camera device now if the source is installed, or once an install in progress succeeds.</summary>
    public void StartPublishing()
    {
        _wanted = true;
        if (IsInstalled) Begin();
    }

    /// <summary>Called on the decoder thread for every frame; does nothing unless the camera device is running.</summary>
    public void PublishFrame(byte[] bgra, int width, int height)
    {
        if (!_publishing)
        {
            if (!_wanted || _startTried || !_installedNow) return;
            Begin();
            if (!_publishing) return;
        }
        long length = (long)width * height * 4;
        if (width <= 0 || height <= 0 || bgra.Length < length) return;
        lock (_lock)
        {
            if (_view == null) return;
            if (length > PixelCapacity)
            {
                if (!_loggedTooLarge) Log.W(Tag, $"{width}x{height} frames are larger than the camera's 3840x2160; not published");
                _loggedTooLarge = true;
                return;
            }
            _view.Write(0, Magic);
            _view.Write(4, (uint)width);
            _view.Write(8, (uint)height);
            _view.Write(12, (uint)width * 4);
            _view.WriteArray(HeaderSize, bgra, 0, (int)length);
            // The source takes a new sequence number as a complete frame, so it must not become visible before the pixels.
            Thread.MemoryBarrier();
            _view.Write(16, ++_sequence);
        }
    }

    /// <summary>Opens the section and starts the device, once per instance: a failed start is not retried every frame.</summary>
    private void Begin()
    {
        lock (_lock)
        {
            if (_startTried || _disposed) return;
            _startTried = true;
            try
            {
                if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Named sections need Windows");
                _section = MemoryMappedFile.CreateOrOpen(SectionName, HeaderSize + PixelCapacity, MemoryMappedFileAccess.ReadWrite);
                _view = _section.CreateViewAccessor();
                AllowFrameServer(_section);
            }
            catch (Exception ex)
            {
                // Creating a Global\ section needs SeCreateGlobalPrivilege unless the source created it already.
                Log.W(Tag, "Frame section unavailable (" + ex.Message + "); the camera device gets no frames");
                CloseSection();
                return;
            }
            _activator = VirtualCameraActivator.TryStart(SourceClsid);
            if (_activator == null)
            {
                CloseSection();
                return;
            }
            _publishing = true;
        }
    }

    /// <summary>
    /// The Frame Server runs as LocalService, which the creator's default DACL leaves out. Only the creator may change
    /// the DACL; when the source made the section first, its own DACL applies and this quietly does nothing.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void AllowFrameServer(MemoryMappedFile section)
    {
        var user = WindowsIdentity.GetCurrent().User?.Value ?? "OW";
        var descriptor = new RawSecurityDescriptor($"D:(A;;GA;;;SY)(A;;GA;;;{user})(A;;GR;;;LS)");
        var binary = new byte[descriptor.BinaryLength];
        descriptor.GetBinaryForm(binary, 0);
        SetKernelObjectSecurity(section.SafeMemoryMappedFileHandle, DaclSecurityInformation, binary);
    }

    private void CloseSection()
    {
        _view?.Dispose();
        _view = null;
        _section?.Dispose();
        _section = null;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            _publishing = false;
            _activator?.Dispose();
            _activator = null;
            CloseSection();
        }
    }

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetKernelObjectSecurity(SafeHandle handle, uint securityInformation, byte[] descriptor);
}
