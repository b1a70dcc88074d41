/*
 * Creates a Media Foundation virtual camera on Windows 11 and keeps it running until disposal.
 * TryStart checks the OS build, starts Media Foundation, creates the camera with the given CLSID
 * as its source id, then starts it. Any failure undoes the steps already taken and returns null. A
 * successful instance owns both the camera pointer and the Media Foundation startup, and Dispose
 * releases them in reverse order.
 */
using System.Runtime.InteropServices;

namespace PelteTo.Media.Webcam;

/// <summary>
/// Publishes the decoded feed as a real camera — "PelteTo Virtual Camera", selectable in any
/// camera picker — through the Media Foundation virtual camera API (Windows 11).
/// </summary>
public sealed partial class VirtualCameraActivator : IDisposable
{
    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFStartup(uint version, uint flags);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFShutdown();

    /// <summary>
    /// LibraryImport needs the class to be partial; strings are passed as UTF-16, and the
    /// categories pointer and count allow passing no categories.
    /// </summary>
    [LibraryImport("mfsensorgroup.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int MFCreateVirtualCamera(
        int type, int lifetime, int access,
        string friendlyName, string sourceId,
        nint categories, uint categoryCount, out nint virtualCamera);

    /// <summary>
    /// Dispose zeroes _camera after releasing it and clears _mfStarted after shutdown, so a second
    /// Dispose does nothing.
    /// </summary>
    private nint _camera;
    private bool _mfStarted;

    private VirtualCameraActivator(nint camera, bool mfStarted)
    {
        _camera = camera;
        _mfStarted = mfStarted;
    }

    /// <summary>
    /// Creates and starts the camera if the system supports it (Windows 11). Null means the
    /// caller should stay preview-only.
    /// </summary>
    public static VirtualCameraActivator? TryStart(string clsid)
    {
        // Builds before 22000 return here without starting Media Foundation.
        if (Environment.OSVersion.Version.Build < 22000)
        {
            Core.Logging.Log.I("VirtualCamera", "Windows 11 required for the camera device; preview only on this build");
            return null;
        }

        // Records whether MFStartup succeeded, so each failure path shuts Media Foundation down
        // only if it was started.
        bool mf = false;
        try
        {
            if (MFStartup(0x0002_0070, 1) != 0)
                return null;
            mf = true;

            int hr = MFCreateVirtualCamera(
                0 /*MFVirtualCameraType_SoftwareCameraSource*/,
                0 /*MFVirtualCameraLifetime_Session*/,
                0 /*MFVirtualCameraAccess_CurrentUser*/,
                "PelteTo Virtual Camera", clsid,
                IntPtr.Zero, 0, out var camera);
            // A zero HRESULT with a null pointer still counts as failure, since there is no camera
            // to start.
            if (hr != 0 || camera == IntPtr.Zero)
            {
                Core.Logging.Log.W("VirtualCamera", $"MFCreateVirtualCamera failed (0x{hr:X8}); preview only");
                if (mf) MFShutdown();
                return null;
            }

            int started = CallStart(camera);
            if (started != 0)
            {
                // Start failed, so the camera reference is released here; no instance will own it.
                Marshal.Release(camera);
                if (mf) MFShutdown();
                Core.Logging.Log.W("VirtualCamera", $"IMFVirtualCamera::Start failed (0x{started:X8}); preview only");
                return null;
            }

            Core.Logging.Log.I("VirtualCamera", "PelteTo Virtual Camera device started");
            return new VirtualCameraActivator(camera, mf);
        }
        catch (Exception ex)
        {
            Core.Logging.Log.W("VirtualCamera", "Virtual camera activation unavailable: " + ex.Message);
            if (mf)
                try { MFShutdown(); } catch { }
            return null;
        }
    }

    public void Dispose()
    {
        if (_camera != IntPtr.Zero)
        {
            try { CallStop(_camera); } catch { }
            Marshal.Release(_camera);
            _camera = IntPtr.Zero;
        }
        if (_mfStarted)
        {
            try { MFShutdown(); } catch { }
            _mfStarted = false;
        }
    }
}
