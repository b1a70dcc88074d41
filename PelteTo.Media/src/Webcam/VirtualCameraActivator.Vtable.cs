namespace PelteTo.Media.Webcam;

/// <summary>The IMFVirtualCamera calls, made through its vtable since .NET has no projection of the interface.</summary>
public sealed partial class VirtualCameraActivator
{
    // IMFVirtualCamera derives from IMFAttributes: IUnknown takes slots 0-2 and IMFAttributes' 30 methods (GetItem
    // through CopyAllItems) slots 3-32. IMFVirtualCamera then declares AddDeviceSourceInfo (33), AddProperty (34),
    // AddRegistryEntry (35), Start (36), Stop (37), in mfvirtualcamera.h order.
    private const int StartSlot = 36, StopSlot = 37;

    /// <summary>IMFVirtualCamera::Start, which registers the camera; no state callback, nothing here reacts to one. The HRESULT.</summary>
    private static unsafe int CallStart(nint camera)
    {
        var start = (delegate* unmanaged[Stdcall]<nint, nint, int>)(*(nint**)camera)[StartSlot];
        return start(camera, 0);
    }

    /// <summary>IMFVirtualCamera::Stop. Its HRESULT is not looked at: the camera is released right after either way.</summary>
    private static unsafe void CallStop(nint camera)
    {
        var stop = (delegate* unmanaged[Stdcall]<nint, int>)(*(nint**)camera)[StopSlot];
        _ = stop(camera);
    }
}
