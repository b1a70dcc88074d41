using PelteTo.Core.Config;
using PelteTo.Core.Devices;

namespace PelteTo.Core.Network;

/// <summary>User policy for traffic that crosses the internet relay: clipboard, notifications and remote-input packets
/// are not exchanged over a relayed link unless the user enabled that category. Direct (LAN) traffic is unaffected,
/// and other packet types are never filtered here.</summary>
public static class RelayPolicy
{
    private static readonly HashSet<string> Clipboard = new()
    {
        "kdeconnect.clipboard",
        "kdeconnect.clipboard.connect",
    };

    private static readonly HashSet<string> Notifications = new()
    {
        "kdeconnect.notification",
        "kdeconnect.notification.request",
        "kdeconnect.notification.reply",
        "kdeconnect.notification.action",
    };

    private static readonly HashSet<string> RemoteInput = new()
    {
        "kdeconnect.mousepad.request",
        "kdeconnect.mousepad.echo",
        "kdeconnect.mousepad.keyboardstate",
        "kdeconnect.presenter",
    };

    /// <summary>Whether a live remote-control session exists for this device. Supplied from outside Core.</summary>
    public static Func<string, bool> HasActiveDisplaySession { get; set; } = _ => false;

    /// <summary>Whether a packet of this type on a relayed link must be ignored. Clipboard, notifications and remote
    /// input pass only when the user enabled them for relayed sessions.</summary>
    public static bool Blocks(string type, string deviceId, DeviceManager manager)
    {
        // Types outside the three categories are never blocked, even on relayed links.
        if (!Clipboard.Contains(type) && !Notifications.Contains(type) && !RemoteInput.Contains(type)) return false;
        // Direct links are never filtered.
        if (!manager.IsRelayed(deviceId)) return false;
        if (Clipboard.Contains(type)) return !AppConfig.RelayAllowClipboard;
        if (Notifications.Contains(type)) return !AppConfig.RelayAllowNotifications;
        // Remote input passes when the user allowed it, or while a remote-control session with this peer is active.
        return !AppConfig.RelayAllowRemoteInput && !HasActiveDisplaySession(deviceId);
    }
}
