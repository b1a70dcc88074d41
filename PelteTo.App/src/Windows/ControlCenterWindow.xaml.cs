using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PelteTo.App.Theme;
using PelteTo.App.ViewModels;
using PelteTo.Core.Logging;
using PelteTo.Core.Plugins;
using PelteTo.Core.Sftp;
using PelteTo.Media.Plugins;

namespace PelteTo.App.Windows;

/// <summary>
/// The main window: the device list, the selected device's page with its actions, the activity
/// feed and the relay switch. It is created once and hidden, not closed, when the user closes it.
/// </summary>
public partial class ControlCenterWindow : Window
{
    /// <summary>How the window reads and changes the Internet relay setting; App owns the effect.</summary>
    public sealed record RelayControl(Func<bool> IsEnabled, Action<bool> SetEnabled, Func<bool> IsOnline);

    private readonly Action _onHiddenToTray;
    private readonly Action _refreshDevices;
    private readonly DeviceListViewModel? _devices;
    private readonly RelayControl _relay;
    // The relay has no online event, so its state is polled while the window is visible.
    private readonly DispatcherTimer _relayTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private Action? _installUpdate;
    private DeviceItem? _watched;
    private BrowserPane? _browser;
    private DeviceItem? _browserDevice;

    public ControlCenterWindow(Action onHiddenToTray, Action refreshDevices, DeviceListViewModel? devices, RelayControl relay)
    {
        _onHiddenToTray = onHiddenToTray;
        _refreshDevices = refreshDevices;
        _devices = devices;
        _relay = relay;

        InitializeComponent();
        DataContext = devices;
        WindowsChrome.Apply(this);

        foreach (var (value, label) in RemoteDesktopClientPlugin.Resolutions)
            ResolutionBox.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        RelayBox.IsChecked = relay.IsEnabled();
        _relayTimer.Tick += (_, _) => UpdateRelayStatus();
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) { UpdateRelayStatus(); _relayTimer.Start(); }
            else _relayTimer.Stop();
        };

        if (devices is not null)
            devices.PropertyChanged += OnDevicesChanged;
        // A pair request can select its device before this window exists.
        WatchSelected();
        Closing += OnClosing;
    }

    /// <summary>Shows or hides the note that device connections wait for the pre-login handoff.</summary>
    public void SetConnectionPending(bool pending) =>
        PendingText.Visibility = pending ? Visibility.Visible : Visibility.Collapsed;

    public void ShowAndActivate()
    {
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Makes <paramref name="device"/> the selected device, so the page shown is its own.</summary>
    public void Select(DeviceItem device)
    {
        if (_devices is null)
            return;
        _devices.Selected = device;
        DeviceList.ScrollIntoView(device);
    }

    /// <summary>Shows the update banner; the 3-hourly poll calls again, which only refreshes it.</summary>
    public void ShowUpdateAvailable(string sha, Action install)
    {
        _installUpdate = install;
        UpdateText.Text = $"Update {sha} is available.";
        UpdateBanner.Visibility = Visibility.Visible;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // App keeps and reuses this instance, so closing only hides it to the tray.
        e.Cancel = true;
        Hide();
        _onHiddenToTray();
    }

    private void OnDevicesChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DeviceListViewModel.Selected))
            return;
        // The browser belongs to one device; picking another one leaves it.
        if (_browser is not null && !ReferenceEquals(Selected, _browserDevice))
            CloseBrowser();
        WatchSelected();
    }

    private void WatchSelected()
    {
        if (_watched is not null)
            _watched.PropertyChanged -= OnSelectedDeviceChanged;
        _watched = Selected;
        if (_watched is not null)
            _watched.PropertyChanged += OnSelectedDeviceChanged;
        UpdateViewOptions();
    }

    private void OnSelectedDeviceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Plugins are rebuilt when the link changes, and every refresh raises ShowAccessCard.
        if (e.PropertyName == nameof(DeviceItem.ShowAccessCard))
            UpdateViewOptions();
    }

    /// <summary>Points the resolution/codec/fps choices at the selected device's viewer plugin.</summary>
    private void UpdateViewOptions()
    {
        var plugin = Selected?.Device.Plugins.OfType<RemoteDesktopClientPlugin>().FirstOrDefault();
        // Always a local value, even null, so the pref bindings never resolve against the
        // DeviceItem the panel would otherwise inherit. The same plugin again changes nothing.
        ViewOptions.DataContext = plugin;
        ViewOptions.IsEnabled = plugin is not null;
    }

    private DeviceItem? Selected => _devices?.Selected;

    private void UpdateRelayStatus()
    {
        if (RelayBox.IsChecked != true)
            RelayStatus.Text = "";
        else
            RelayStatus.Text = _relay.IsOnline() ? "Online" : "Offline";
    }

    private void OnRelayClick(object sender, RoutedEventArgs e)
    {
        _relay.SetEnabled(RelayBox.IsChecked == true);
        UpdateRelayStatus();
    }

    private void OnRefreshClick(object sender, RoutedEventArgs e) => _refreshDevices();

    private void OnInstallUpdateClick(object sender, RoutedEventArgs e) => _installUpdate?.Invoke();

    private void OnPairClick(object sender, RoutedEventArgs e) => Selected?.Device.RequestPairing();

    private void OnAcceptClick(object sender, RoutedEventArgs e) => Selected?.Device.AcceptPairing();

    // Rejects an incoming request and cancels our own outgoing one alike.
    private void OnRejectClick(object sender, RoutedEventArgs e) => Selected?.Device.CancelPairing();

    private void OnUnpairClick(object sender, RoutedEventArgs e) => Selected?.Device.Unpair();

    private void OnPingClick(object sender, RoutedEventArgs e) => Selected?.SendPing();

    private void OnRingClick(object sender, RoutedEventArgs e) => Selected?.RingDevice();

    private void OnSendClipboardClick(object sender, RoutedEventArgs e) => Selected?.SendClipboard();

    private void OnViewDeviceClick(object sender, RoutedEventArgs e) => Selected?.ViewDevice();

    private void OnUseAsDisplayClick(object sender, RoutedEventArgs e) => Selected?.ToggleUseAsDisplay();

    private void OnWebcamClick(object sender, RoutedEventArgs e) => Selected?.ToggleWebcam();

    private void OnSendFilesClick(object sender, RoutedEventArgs e)
    {
        var item = Selected;
        if (item is null)
            return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = "Send files to " + item.Name };
        if (dialog.ShowDialog(this) == true)
            item.SendFiles(dialog.FileNames);
    }

    private void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        var item = Selected;
        if (item is null)
            return;
        // The endpoint arrives on any thread; the session and pane are built on the UI thread.
        item.StartBrowsing((error, endpoint) => Dispatcher.BeginInvoke(() =>
        {
            if (error is not null || endpoint is null)
            {
                ActivityLog.Record($"Cannot browse {item.Name}: {error?.Message ?? "no answer"}", ActivityKind.Error);
                return;
            }
            // The user may have moved on to another device while the phone answered.
            if (!ReferenceEquals(Selected, item))
                return;
            OpenBrowser(item, endpoint);
        }));
    }

    private void OpenBrowser(DeviceItem item, SftpPlugin.SftpEndpoint endpoint)
    {
        CloseBrowser();
        try
        {
            var session = new SftpSession(endpoint.Host, endpoint.Port, endpoint.User, endpoint.Password, endpoint.RootPath);
            var model = new BrowserViewModel(Dispatcher, item.Name, session);
            BrowserPane? pane = null;
            pane = new BrowserPane(model, () =>
            {
                // A pane that was already replaced or left must not hide the current view.
                if (ReferenceEquals(_browser, pane))
                    ShowDevicePage();
            });
            _browser = pane;
            _browserDevice = item;
            BrowserHost.Content = pane;
            BrowserHost.Visibility = Visibility.Visible;
            DeviceHost.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            Log.E("ControlCenter", "Opening the file browser failed: " + ex.Message);
            ActivityLog.Record($"Cannot browse {item.Name}: {ex.Message}", ActivityKind.Error);
        }
    }

    /// <summary>Leaves the file browser, closing its session.</summary>
    private void CloseBrowser()
    {
        var pane = _browser;
        if (pane is null)
            return;
        ShowDevicePage();
        pane.Shutdown();
    }

    private void ShowDevicePage()
    {
        _browser = null;
        _browserDevice = null;
        BrowserHost.Content = null;
        BrowserHost.Visibility = Visibility.Collapsed;
        DeviceHost.Visibility = Visibility.Visible;
    }
}
