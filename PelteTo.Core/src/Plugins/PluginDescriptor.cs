using PelteTo.Core.Devices;

namespace PelteTo.Core.Plugins;

/// <summary>A plugin the factory can build: its toggle key, the packet types it takes and sends, and its constructor.</summary>
public sealed record PluginDescriptor(
    string Key,
    string[] Incoming,
    string[] Outgoing,
    Func<Device, DeviceManager, IDevicePlugin> Create);
