using PelteTo.Core.Protocol;

namespace PelteTo.Core.Plugins;

/// <summary>A per-device feature. A device offers each packet to its plugins in turn until one claims it.</summary>
public interface IDevicePlugin
{
    /// <summary>True when the packet was handled and goes no further.</summary>
    bool OnPacketReceived(NetworkPacket packet);
    void OnDestroy();
}
