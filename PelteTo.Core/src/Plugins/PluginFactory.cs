using PelteTo.Core.Config;
using PelteTo.Core.Devices;
using PelteTo.Core.Logging;
using PelteTo.Core.Protocol;

namespace PelteTo.Core.Plugins;

/// <summary>The built-in plugins under their toggle keys, plus the ones registered by the hosting app. Plugins the user
/// turned off for a device are not created.</summary>
public sealed class PluginFactory : IPluginFactory
{
    private static readonly List<PluginDescriptor> Extras = new();

    private static readonly PluginDescriptor[] BuiltIns =
    {
        new("notifications", [NetworkPacket.TypeNotification], [], (d, m) => new NotificationsPlugin(d, m)),
        new("clipboard", [NetworkPacket.TypeClipboard, NetworkPacket.TypeClipboardConnect], [NetworkPacket.TypeClipboard],
            (d, m) => new ClipboardPlugin(d, m)),
        new("sftp", [SftpPlugin.TypeSftp], [SftpPlugin.TypeSftpRequest], (d, m) => new SftpPlugin(d, m)),
        new("share", [NetworkPacket.TypeShareRequest], [NetworkPacket.TypeShareRequest], (d, m) => new SharePlugin(d, m)),
        new("mousepad", [MousepadPlugin.TypeRequest], [], (d, m) => new MousepadPlugin(d, m)),
        new("battery", [NetworkPacket.TypeBattery], [NetworkPacket.TypeBattery], (d, m) => new BatteryPlugin(d, m)),
        new("findmyphone", [NetworkPacket.TypeFindMyPhone], [NetworkPacket.TypeFindMyPhone], (d, m) => new FindMyPhonePlugin(d, m)),
        new("ping", [NetworkPacket.TypePing], [NetworkPacket.TypePing], (d, m) => new PingPlugin(d, m)),
    };

    /// <summary>Adds a plugin for every device; called before the device manager is built.</summary>
    public static void RegisterExtra(PluginDescriptor descriptor)
    {
        lock (Extras) Extras.Add(descriptor);
    }

    private static PluginDescriptor[] Descriptors()
    {
        lock (Extras) return BuiltIns.Concat(Extras).ToArray();
    }

    public IReadOnlySet<string> AllIncomingCapabilities => Descriptors().SelectMany(d => d.Incoming).ToHashSet();

    public IReadOnlySet<string> AllOutgoingCapabilities => Descriptors().SelectMany(d => d.Outgoing).ToHashSet();

    public IEnumerable<IDevicePlugin> CreatePlugins(Device device)
    {
        // Read on every call, so a toggle takes effect on the next reload.
        IReadOnlySet<string> disabled = AppConfig.DisabledPlugins(device.Id);
        var plugins = new List<IDevicePlugin>();
        foreach (PluginDescriptor descriptor in Descriptors())
        {
            if (disabled.Contains(descriptor.Key)) continue;
            try
            {
                IDevicePlugin plugin = descriptor.Create(device, device.Manager);
                (plugin as DevicePlugin)?.OnCreate();
                plugins.Add(plugin);
            }
            catch (Exception e)
            {
                // A plugin that cannot start (a system service it needs is missing, say) must not cost the device
                // the others, nor fail the pairing or the link that asked for them.
                Log.E("PluginFactory", $"Plugin {descriptor.Key} for {device.Name} failed to start: {e.Message}");
            }
        }
        return plugins;
    }
}
