/*
 * Incoming pings show a notification whose text is the packet's message, or "Ping!" if there is
 * none, and are recorded in the activity log. SendPing sends an empty ping packet and discards the
 * send result.
 */
using PelteTo.Core.Devices;
using PelteTo.Core.Logging;
using PelteTo.Core.Protocol;

namespace PelteTo.Core.Plugins;

/// <summary>Ping: show a notification when the phone pings us.</summary>
public sealed class PingPlugin : DevicePlugin
{
    public PingPlugin(Device device, DeviceManager manager) : base(device, manager) { }

    public override bool OnPacketReceived(NetworkPacket packet)
    {
        if (packet.Type != NetworkPacket.TypePing)
            return false;
        Manager.ShowNotification(Device.Name, "Ping",
            packet.GetString("message", "Ping!"));
        ActivityLog.Record("Ping from " + Device.Name);
        return true;
    }

    public void SendPing() => Device.SendPacket(new NetworkPacket(NetworkPacket.TypePing));
}
