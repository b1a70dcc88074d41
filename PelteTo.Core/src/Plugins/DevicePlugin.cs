using PelteTo.Core.Devices;
using PelteTo.Core.Protocol;

namespace PelteTo.Core.Plugins;

/// <summary>Base of the plugins: bound to one device and its manager for the life of one link.</summary>
public abstract class DevicePlugin : IDevicePlugin
{
    protected DevicePlugin(Device device, DeviceManager manager)
    {
        Device = device;
        Manager = manager;
    }

    public Device Device { get; }
    public DeviceManager Manager { get; }

    /// <summary>Called once by the factory after construction, before any packet arrives.</summary>
    public virtual void OnCreate() { }

    public abstract bool OnPacketReceived(NetworkPacket packet);

    public virtual void OnDestroy() { }
}
