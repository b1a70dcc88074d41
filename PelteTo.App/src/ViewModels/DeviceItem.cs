/*
 * Wraps one core Device as a bindable row with flat string, bool and fraction properties. The
 * constructor fills placeholder values and builds one PluginToggle per ToggleRows entry. Refresh
 * copies pairing, reachability, battery, plugin and transfer state into the properties and then
 * raises a change for each name in Notified. The properties change only inside Refresh, so a view
 * sees new values only after it is called. The action methods look up the matching plugin on the
 * device at each call and do nothing when it is absent.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PelteTo.Core.Devices;
using PelteTo.Core.Plugins;
using PelteTo.Core.Security;

namespace PelteTo.App.ViewModels;

/// <summary>
/// A per-device view model that raises a change notification for each displayed property.
/// </summary>
public sealed class DeviceItem : INotifyPropertyChanged
{
    /// <summary>
    /// Used only to ask whether this device's link is relayed, and assigned only in the
    /// constructor.
    /// </summary>
    DeviceManager _manager;

    public DeviceItem(Device device, DeviceManager manager)
    {
        _manager = manager;
        Device = device;
        Name = device.Name;
        // These placeholders are what a view shows until the first Refresh runs.
        Status = "";
        ShortStatus = "";
        Subtitle = "";
        Battery = "";
        Transfer = "";
        KindKey = "computer";
        StatusText = "";
        KindLine = "";
        BatteryCellText = "—";
        ConnectionCellText = "Offline";
        PluginsCellText = "";
        DisplayCellText = "Idle";
        CanTransferFiles = true;
        BrowseDesc = "";
        SendDesc = "";
        DisplayCardDesc = "";
        AccessTitle = "Device Access";
        AccessDesc = "";
        // The toggles are built once here, so PluginToggles keeps the same rows in the same order
        // as ToggleRows for the item's whole life; Refresh never rebuilds them.
        PluginToggles = [.. ToggleRows
            .Select(row => new PluginToggle(device, row.Key, row.Label, row.IconKey, row.Meta))];
    }

    public Device Device { get; }
    public string Id => Device.Id;

    // ---- observable display state ----

    public string Name { get; private set; }
    public string Status { get; private set; }
    public string ShortStatus { get; private set; }
    public string Subtitle { get; private set; }
    public string Battery { get; private set; }
    public string Transfer { get; private set; }
    /// <summary>
    /// Null when the core throws while computing the key; see SafeVerificationKey.
    /// </summary>
    public string? VerificationKey { get; private set; }
    public string KindKey { get; private set; }
    public bool IsRelayed { get; private set; }
    public bool BatteryVisible { get; private set; }
    public double BatteryFillWidth { get; private set; }
    public bool BatteryLow { get; private set; }
    public bool BatteryChargingNow { get; private set; }
    public string StatusText { get; private set; }
    public string KindLine { get; private set; }
    public string BatteryCellText { get; private set; }
    public double BatteryFraction { get; private set; }
    public string ConnectionCellText { get; private set; }
    public double ConnectionFraction { get; private set; }
    public string PluginsCellText { get; private set; }
    public double PluginsFraction { get; private set; }
    public string DisplayCellText { get; private set; }
    public double DisplayFraction { get; private set; }
    public bool CanTransferFiles { get; private set; }
    public string BrowseDesc { get; private set; }
    public string SendDesc { get; private set; }
    public bool ShowDisplayCard { get; private set; }
    public string DisplayCardDesc { get; private set; }
    public bool ShowAccessCard { get; private set; }
    public string AccessTitle { get; private set; }
    public string AccessDesc { get; private set; }
    public bool ShowControlCard { get; private set; }
    public IReadOnlyList<PluginToggle> PluginToggles { get; }
    public bool IsPaired { get; private set; }
    public bool IsReachable { get; private set; }
    public bool ShowIncomingRequest { get; private set; }
    public bool ShowWaitingForPeer { get; private set; }
    public bool ShowPairButton { get; private set; }
    public bool ShowConnected { get; private set; }
    public bool ShowOffline { get; private set; }

    /// <summary>Re-reads from the core and raises a change for every displayed property.</summary>
    public void Refresh()
    {
        // Order matters below: IsPaired, IsReachable and the pairing flags are assigned first
        // because the later visibility flags and strings read them.
        Name = Device.Name;
        IsPaired = Device.IsPaired;
        IsReachable = Device.IsReachable;
        var pair = Device.PairState;
        ShowIncomingRequest = pair == PairState.RequestedByPeer;
        ShowWaitingForPeer = pair == PairState.Requested;
        // The four Show flags give a pending pairing priority. A reachable device in
        // PairState.Requested gets ShowWaitingForPeer true and ShowPairButton, ShowConnected and
        // ShowOffline all false. A paired, reachable device with no request gets only
        // ShowConnected.
        ShowPairButton = !ShowIncomingRequest && !ShowWaitingForPeer && !IsPaired && IsReachable;
        ShowConnected = IsPaired && IsReachable && !ShowIncomingRequest && !ShowWaitingForPeer;
        ShowOffline = !IsReachable && !ShowIncomingRequest && !ShowWaitingForPeer;
        Status = pair switch
        {
            PairState.RequestedByPeer => "wants to pair",
            PairState.Requested => "pairing...",
            PairState.Paired => IsReachable ? "connected" : "offline",
            _ => IsReachable ? "not paired" : "offline",
        };

        // Unlike Status, any reachable device outside a known pairing state reads "available", and
        // an unreachable device always reads "offline", even while a pairing request is pending.
        ShortStatus = IsReachable
            ? (pair == PairState.Paired ? "connected" : pair == PairState.Requested ? "pairing…" : pair == PairState.RequestedByPeer ? "wants to pair" : "available")
            : "offline";

        KindKey = Device.Type switch
        {
            DeviceType.Phone => "phone",
            DeviceType.Tablet => "tablet",
            DeviceType.Tv => "tv",
            _ => "computer",
        };

        // The manager is asked only when the device is reachable, so an offline device never
        // reports as relayed.
        IsRelayed = IsReachable && _manager.IsRelayed(Id);

        CanTransferFiles = IsReachable;
        BrowseDesc = "Explore this device's storage";
        SendDesc = "Drop or pick files";

        // Battery
        BatteryVisible = Device.BatteryLevel >= 0;
        // Maps the level onto a 15-unit bar: 60% gives 15 × 60 / 100 = 9.0. An unknown level of -1
        // is clamped to 0, giving an empty bar while BatteryVisible is false.
        BatteryFillWidth = 15 * Math.Clamp(Device.BatteryLevel, 0, 100) / 100.0;
        // Low means a known level from 0 to 20 inclusive; the >= 0 test keeps a negative, unknown
        // level from counting as low.
        BatteryLow = Device.BatteryLevel >= 0 && Device.BatteryLevel <= 20;
        BatteryChargingNow = Device.BatteryCharging;

        // Overview strings
        StatusText = pair switch
        {
            PairState.RequestedByPeer => "Wants to pair",
            PairState.Requested => "Pairing requested…",
            PairState.Paired => IsReachable ? "Connected" : "Remembered · Offline",
            _ => IsReachable ? "Available, not paired" : "Offline",
        };
        var kind = Device.Type switch
        {
            DeviceType.Phone => "Phone",
            DeviceType.Tablet => "Tablet",
            DeviceType.Tv => "TV",
            DeviceType.Laptop => "Laptop",
            _ => "Desktop",
        };
        KindLine = IsReachable ? kind + " · Wi-Fi" : kind + " · last seen on Wi-Fi";
        // Invariant culture keeps the text the same in every locale; for example, level 80 while
        // charging gives "80% ⚡". A negative level shows a dash.
        BatteryCellText = Device.BatteryLevel >= 0
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{Device.BatteryLevel}%{(Device.BatteryCharging ? " ⚡" : "")}")
            : "—";
        BatteryFraction = Math.Clamp(Device.BatteryLevel, 0, 100) / 100.0;
        ConnectionCellText = IsReachable ? "Wi-Fi" : "Offline";
        ConnectionFraction = IsReachable ? 1.0 : 0.0;
        PluginsCellText = $"{Device.Plugins.Count} active";
        // The plugin count is divided by 9 and capped at 1.0, so 3 plugins give about 0.33 and 12
        // plugins give 1.0.
        PluginsFraction = Math.Min(1.0, Device.Plugins.Count / 9.0);
        // Only the first RemoteDisplayPlugin is used. With none, streaming is false, the card is
        // hidden and the cell reads Idle.
        var display = Device.Plugins.OfType<global::PelteTo.Media.Host.RemoteDisplayPlugin>().FirstOrDefault();
        bool streaming = display?.IsActive ?? false;
        DisplayCellText = streaming ? "Streaming" : "Idle";
        DisplayFraction = streaming ? 1.0 : 0.0;
        ShowDisplayCard = display?.CanStart ?? false;
        DisplayCardDesc = streaming
            ? "Streaming — open for options"
            : (display?.NeedsDriver == true ? "Second screen (installs a display driver first)"
                                            : "Extend this PC onto the device");

        // Device access (device → this PC)
        var desktopClient = Device.Plugins.OfType<global::PelteTo.Media.Plugins.RemoteDesktopClientPlugin>().FirstOrDefault();
        bool viewingActive = desktopClient?.IsActive ?? false;
        bool deviceIsComputer = Device.Type is DeviceType.Laptop or DeviceType.Desktop;
        ShowAccessCard = desktopClient?.CanView ?? false;
        // Shown only when the device is reachable and its advertised incoming capabilities include
        // the mousepad request packet type; a null capability list hides the card.
        ShowControlCard = IsReachable && Device.DeviceInfo.IncomingCapabilities?.Contains("kdeconnect.mousepad.request") == true;
        // Laptops and desktops keep the "Desktop Access" title whether or not viewing is active,
        // which matches ViewDevice, where only other device types toggle off.
        AccessTitle = deviceIsComputer ? "Desktop Access"
                    : viewingActive ? "Stop Device Access"
                    : "Device Access";
        AccessDesc = deviceIsComputer
            ? (viewingActive ? "Viewing — open to stop" : "See and control this computer")
            : (viewingActive ? "Stop viewing this device" : "See and control this device");
        Subtitle = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{DeviceTypes.ToProtocolString(Device.Type)} · protocol v{Device.ProtocolVersion} · {Id}");
        Battery = Device.BatteryLevel >= 0
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"Battery {Device.BatteryLevel}%{(Device.BatteryCharging ? " · charging" : "")}")
            : "";
        var sharePlugin = Device.Plugins.OfType<SharePlugin>().FirstOrDefault();
        var transfer = sharePlugin?.ActiveTransfer;
        // Byte counts are divided by 1024 to show kilobytes, and a total of zero or less shows "?"
        // in place of the size.
        Transfer = transfer != null
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{(transfer.Incoming ? "Receiving" : "Sending")} {transfer.FileName} · {transfer.Transferred / 1024}/{(transfer.Total > 0 ? (transfer.Total / 1024).ToString(System.Globalization.CultureInfo.InvariantCulture) : "?")} KB")
            : "";
        // If computing the key throws, VerificationKey is left null and the refresh still finishes
        // and notifies.
        VerificationKey = SafeVerificationKey();

        // Every name is raised even when its value did not change, so bound views re-read all of
        // them after each Refresh.
        foreach (var property in Notified)
            Raise(property);
    }

    /// <summary>
    /// Each entry must match a property name exactly, because the strings are not checked.
    /// CanBrowse is listed although Refresh never sets it, so its computed value is re-read from
    /// the SFTP plugin.
    /// </summary>
    static readonly string[] Notified =
    {
        "Name",
        "Status",
        "ShortStatus",
        "Subtitle",
        "Battery",
        "Transfer",
        "VerificationKey",
        "IsPaired",
        "IsReachable",
        "ShowIncomingRequest",
        "ShowWaitingForPeer",
        "ShowPairButton",
        "ShowConnected",
        "ShowOffline",
        "KindKey",
        "IsRelayed",
        "CanTransferFiles",
        "CanBrowse",
        "BrowseDesc",
        "SendDesc",
        "BatteryVisible",
        "BatteryFillWidth",
        "BatteryLow",
        "BatteryChargingNow",
        "StatusText",
        "KindLine",
        "BatteryCellText",
        "BatteryFraction",
        "ConnectionCellText",
        "ConnectionFraction",
        "PluginsCellText",
        "PluginsFraction",
        "DisplayCellText",
        "DisplayFraction",
        "ShowDisplayCard",
        "DisplayCardDesc",
        "ShowAccessCard",
        "AccessTitle",
        "AccessDesc",
        "ShowControlCard",
    };

    // ---- plugin-backed actions ----

    // One source of truth for the toggle rows — id, title, icon key, secondary label.
    static readonly (string Key, string Label, string IconKey, string Meta)[] ToggleRows =
    {
        ("notifications", "Notifications", "IconNotificationsActive", "mirroring"),
        ("clipboard", "Clipboard sharing", "IconContentPaste", "both ways"),
        ("sftp", "Browse files", "IconFolder", "remote storage"),
        ("share", "File sharing", "IconSend", "send + receive"),
        ("mousepad", "Remote input", "IconKeyboard", "from the device"),
        ("remotedisplay", "Use as display", "IconMonitor", "virtual monitor"),
        ("battery", "Battery status", "IconBatteryFull", "reported"),
        ("findmyphone", "Find my device", "IconMyLocation", "ring"),
        ("ping", "Ping", "IconWifi", "diagnostics"),
    };

    /// <summary>
    /// Like the other actions below, this does nothing when the device has no such plugin.
    /// </summary>
    public void SendPing() =>
        Device.Plugins.OfType<PingPlugin>().FirstOrDefault()?.SendPing();

    public void RingDevice() =>
        Device.Plugins.OfType<FindMyPhonePlugin>().FirstOrDefault()?.RingDevice();

    public void SendClipboard() =>
        ClipboardPlugin.SendNow(Device);

    public void SendFiles(IReadOnlyList<string> paths) =>
        Device.Plugins.OfType<SharePlugin>().FirstOrDefault()?.SendFiles(paths);

    /// <summary>
    /// Computed on each read rather than stored; views see a change only when Refresh raises its
    /// name.
    /// </summary>
    public bool CanBrowse => Device.Plugins.OfType<SftpPlugin>().FirstOrDefault()?.CanBrowse ?? false;

    // ---- full device screen ----

    /// <summary>The paired device can send its screen to us.</summary>
    public bool CanView =>
        Device.Plugins.OfType<global::PelteTo.Media.Plugins.RemoteDesktopClientPlugin>().FirstOrDefault()?.CanView ?? false;

    /// <summary>We can extend this PC onto the paired device.</summary>
    public bool CanUseAsDisplay =>
        Device.Plugins.OfType<global::PelteTo.Media.Host.RemoteDisplayPlugin>().FirstOrDefault()?.CanStart ?? false;

    /// <summary>View the device's full screen here; for a phone or tablet already
    /// being viewed, this stops the view instead.</summary>
    public void ViewDevice()
    {
        var plugin = Device.Plugins.OfType<global::PelteTo.Media.Plugins.RemoteDesktopClientPlugin>().FirstOrDefault();
        if (plugin is null)
            return;

        var isComputer = Device.Type is DeviceType.Laptop or DeviceType.Desktop;
        // Phones and tablets that are already being viewed are stopped instead. For a laptop or
        // desktop, Start is called again even while the view is active.
        if (!isComputer && plugin.IsActive)
        {
            // For phones and tablets, starting while active means toggle off.
            plugin.Stop("stopped");
            return;
        }

        plugin.Start();
    }

    public void ToggleUseAsDisplay()
    {
        var plugin = Device.Plugins.OfType<global::PelteTo.Media.Host.RemoteDisplayPlugin>().FirstOrDefault();
        if (plugin is null)
            return;
        // Toggles on the plugin's own IsActive, not on the cached DisplayCellText, so it acts on
        // the current state even between refreshes.
        if (plugin.IsActive)
            plugin.StopUseAsDisplay();
        else
            plugin.StartUseAsDisplay();
    }

    /// <summary>Start the webcam view, or stop it if it's already on.</summary>
    public void ToggleWebcam()
    {
        var plugin = Device.Plugins.OfType<global::PelteTo.Media.Webcam.WebcamPlugin>().FirstOrDefault();
        if (plugin is null)
            return;
        // An active view is stopped; otherwise the view starts with the "back" camera.
        if (plugin.IsActive)
            plugin.Stop();
        else
            plugin.Start("back");
    }

    /// <summary>
    /// Opens an SFTP session to the device; <paramref name="callback"/> gets the endpoint,
    /// or an error when the device has no SFTP plugin.
    /// </summary>
    public void StartBrowsing(Action<Exception?, SftpPlugin.SftpEndpoint?> callback)
    {
        var plugin = Device.Plugins.OfType<SftpPlugin>().FirstOrDefault();
        if (plugin is null)
        {
            // With no plugin, the callback runs synchronously here with no endpoint. Otherwise it
            // is handed to the plugin, which decides when it is called.
            callback(new Exception("Device not reachable"), null);
            return;
        }
        plugin.StartBrowsing(callback);
    }

    string? SafeVerificationKey()
    {
        try
        {
            // Any exception from the core is swallowed and becomes null.
            return Device.VerificationKey();
        }
        catch
        {
            return null;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Refresh always passes the name explicitly; CallerMemberName supplies it only when a caller
    /// leaves the argument out.
    /// </summary>
    void Raise([CallerMemberName] string? property = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    }
}
