/*
 * Shows the phone's notifications on this PC through the manager. Cancellations and silent
 * notifications are consumed without being shown. The title falls back to the app name, then to
 * the device name.
 */
using PelteTo.Core.Devices;
using PelteTo.Core.Protocol;

namespace PelteTo.Core.Plugins;

/// <summary>Show the phone's own notifications on this PC.</summary>
public sealed class NotificationsPlugin : DevicePlugin
{
    public NotificationsPlugin(Device device, DeviceManager manager) : base(device, manager) { }

    public override bool OnPacketReceived(NetworkPacket packet)
    {
        if (packet.Type != NetworkPacket.TypeNotification)
            return false;
        if (packet.GetBoolean("isCancel", false))
            return true;
        if (packet.GetBoolean("silent", false))
            return true;
        // The nested defaults give the order title, then appName, then the device name.
        string title = packet.GetString("title", packet.GetString("appName", Device.Name));
        string text = packet.GetString("text");
        // A notification whose title and text are both empty is consumed but not shown.
        if (title.Length > 0 || text.Length > 0)
            Manager.ShowNotification(Device.Name, title, text);
        return true;
    }
}
