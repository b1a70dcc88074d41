/*
 * Sends this PC's battery level and charging state to the device once, on a background task, when
 * the plugin is created. Incoming battery packets update the device's level and charging flag and
 * notify the manager. Returns false for any other packet type and true once a battery packet is
 * handled.
 */
using PelteTo.Core.Devices;
using PelteTo.Core.Protocol;
using PelteTo.Core.Win32;

namespace PelteTo.Core.Plugins;

/// <summary>Battery: read the phone's battery from its packets and report our own when asked.</summary>
public sealed class BatteryPlugin : DevicePlugin
{
    public BatteryPlugin(Device device, DeviceManager manager) : base(device, manager) { }

    public override void OnCreate()
    {
        // Report ours right away.
        _ = Task.Run(SendOurBattery);
    }

    public override bool OnPacketReceived(NetworkPacket packet)
    {
        if (packet.Type != NetworkPacket.TypeBattery)
            return false;
        // -1 stands for a missing charge field.
        Device.BatteryLevel = packet.GetInt("currentCharge", -1);
        Device.BatteryCharging = packet.GetBoolean("isCharging", false);
        Manager.OnDeviceChanged(Device);
        return true;
    }

    private void SendOurBattery()
    {
        (int, bool)? battery = NativePower.ReadBattery();
        // Without a reading nothing is sent, so the device never receives our battery state.
        if (battery == null)
            return; // No battery reading available
        (int level, bool charging) = battery.Value;
        var p = new NetworkPacket(NetworkPacket.TypeBattery);
        p.Set("currentCharge", level);
        p.Set("isCharging", charging);
        // Always sent as 0 alongside the level and charging flag.
        p.Set("thresholdEvent", 0);
        Device.SendPacket(p);
    }
}
