using PelteTo.Core.Devices;

namespace PelteTo.Core.Plugins;

// Plugin factory that creates no plugins and declares no capabilities.
public sealed class NoPlugins : IPluginFactory
{
    public IReadOnlySet<string> AllIncomingCapabilities { get; } =
        new HashSet<string>();

    public IReadOnlySet<string> AllOutgoingCapabilities { get; } =
        new HashSet<string>();

    public IEnumerable<IDevicePlugin> CreatePlugins(Device device) => [];
}
