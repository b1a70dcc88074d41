using PelteTo.Core.Config;
using PelteTo.Core.Devices;
using PelteTo.Core.Logging;
using PelteTo.Core.Protocol;
using PelteTo.Core.Win32;

namespace PelteTo.Core.Plugins;

/// <summary>
/// Clipboard sync. <b>Auto send</b> watches this PC's clipboard and pushes changes to the device;
/// <b>auto receive</b> writes the device's changes into this PC's clipboard. Both are settable in the
/// config, and either (or both) can be turned off.
/// </summary>
public sealed class ClipboardPlugin : DevicePlugin
{
    private readonly IClipboardService _clipboard;
    private readonly Action _onChanged;

    // Last content seen on either side, touched from the clipboard and the socket threads.
    private volatile string? _lastContent;

    public ClipboardPlugin(Device device, DeviceManager manager)
        : this(device, manager, ClipboardMonitor.Instance) { }

    /// <summary>Test seam: a stub clipboard can replace the system one.</summary>
    internal ClipboardPlugin(Device device, DeviceManager manager, IClipboardService clipboard)
        : base(device, manager)
    {
        _clipboard = clipboard;
        // The delegate is saved once so that the same instance can be unsubscribed in OnDestroy.
        _onChanged = OnClipboardChanged;
    }

    public override void OnCreate()
    {
        // The clipboard contents already present at startup are treated as seen, so they are not
        // sent just because the plugin was created.
        _lastContent = _clipboard.GetText();
        _clipboard.Changed += _onChanged;
    }

    public override void OnDestroy() => _clipboard.Changed -= _onChanged;

    /// <summary>
    /// Pushes this PC's clipboard text to the device once, ignoring the change-detection (so it
    /// works even when auto-send is off and nothing has changed).
    /// </summary>
    public static bool SendNow(Device device, IClipboardService? clipboard = null)
    {
        clipboard ??= ClipboardMonitor.Instance;
        string? text = clipboard.GetText();
        if (string.IsNullOrEmpty(text))
        {
            Log.I("Clipboard", "Send now: clipboard has no text");
            return false;
        }
        // Remember it, so the reflection of our own send is not sent back
        foreach (ClipboardPlugin plugin in device.Plugins.OfType<ClipboardPlugin>())
            plugin._lastContent = text;
        var p = new NetworkPacket(NetworkPacket.TypeClipboard);
        p.Set("content", text);
        bool ok = device.SendPacket(p);
        ActivityLog.Record(
            ok
                ? "Clipboard sent to " + device.Name
                : "Clipboard not sent to " + device.Name + " (offline, or blocked on the internet relay)");
        return ok;
    }

    private void OnClipboardChanged()
    {
        string? text = _clipboard.GetText();
        // Repeated text is dropped here, and this includes the change that comes from writing the
        // phone's text into the clipboard.
        if (text == null || text == _lastContent)
            return;
        // The text is remembered even when auto send is off, so turning it back on does not push
        // stale content.
        _lastContent = text;
        // Re-read: Sync clipboard may have been switched off since the change fired
        if (!AppConfig.ClipboardAutoSend)
            return;
        var p = new NetworkPacket(NetworkPacket.TypeClipboard);
        p.Set("content", text);
        Device.SendPacket(p);
    }

    public override bool OnPacketReceived(NetworkPacket packet)
    {
        if (packet.Type is not (NetworkPacket.TypeClipboard or NetworkPacket.TypeClipboardConnect))
            return false;
        // Re-read: auto-receive may have been switched off since this arrived
        if (!AppConfig.ClipboardAutoReceive)
            return true;
        string content = packet.GetString("content");
        // Empty content is ignored, and so is text that matches the last one seen, so a phone that
        // echoes our own clipboard back does not make it loop.
        if (content.Length > 0 && content != _lastContent)
        {
            _lastContent = content;
            try
            {
                _clipboard.SetText(content);
                ActivityLog.Record("Clipboard synced from " + Device.Name);
            }
            catch (Exception ex)
            {
                Log.E("Clipboard", "Apply failed: " + ex.Message);
            }
        }
        return true;
    }
}
