using System.Collections.Concurrent;
using PelteTo.Core.Devices;
using PelteTo.Core.Protocol;
using PelteTo.Core.Win32;

namespace PelteTo.Core.Plugins;

/// <summary>Remote input from the device (kdeconnect.mousepad.request): its keys are typed here, or handed to the
/// desktop session that serves that device.</summary>
public sealed class MousepadPlugin : DevicePlugin
{
    public const string TypeRequest = "kdeconnect.mousepad.request";

    /// <summary>Device id → where its keys go while a desktop host session (SYSTEM capture and input) serves it.</summary>
    public static ConcurrentDictionary<string, Action<NetworkPacket>> DesktopRoutes { get; } = new();

    public MousepadPlugin(Device device, DeviceManager manager) : base(device, manager) { }

    public override bool OnPacketReceived(NetworkPacket packet)
    {
        if (packet.Type != TypeRequest) return false;
        if (DesktopRoutes.TryGetValue(Device.Id, out var route)) route(packet);
        else NativeInput.Key(packet);
        return true;
    }
}
