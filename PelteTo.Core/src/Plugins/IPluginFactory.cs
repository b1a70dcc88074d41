using PelteTo.Core.Devices;

namespace PelteTo.Core.Plugins;

/// <summary>Builds a device's plugins and declares the packet types they take and send, for the identity packet.</summary>
public interface IPluginFactory
{
    IReadOnlySet<string> AllIncomingCapabilities { get; }
    IReadOnlySet<string> AllOutgoingCapabilities { get; }
    IEnumerable<IDevicePlugin> CreatePlugins(Device device);
}
