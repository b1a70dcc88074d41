using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PelteTo.App.Lifecycle;
using PelteTo.App.ViewModels;
using PelteTo.App.Windows;
using PelteTo.Core.Config;
using PelteTo.Core.Devices;
using PelteTo.Core.Logging;
using PelteTo.Core.Update;
using PelteTo.Core.Plugins;
using PelteTo.Core.Security;
using PelteTo.Media.Host;
using PelteTo.Media.Audio;
using PelteTo.Media.Desktop;
using PelteTo.Media.Plugins;
using PelteTo.Media.Transport;
using PelteTo.Media.Webcam;
using PelteTo.Media.Win32;
using PelteTo.Security;
using H.NotifyIcon;

namespace PelteTo.App;

/// <summary>
/// Tray-resident PelteTo application (no main window). The shared core
/// exposes the extension points (PluginFactory) used to register the extra plugins.
/// </summary>
public partial class App : Application
{
    private PelteTo.App.Lifecycle.SingleInstance? _instance;
    private TrayController? _tray;
    private ControlCenterWindow? _controlCenter;
    private DeviceManager? _deviceManager;
    private DeviceListViewModel? _devices;
    private PairRequestWindow? _pairRequest;
    /// <summary>True while waiting for pre-login (unattended) access to be handed
    /// over; device connections start once the service's connection is released.</summary>
    private bool _connectionPending;

    // Background update checks.
    private PelteTo.Core.Update.UpdateManager.Update? _availableUpdate;
    private bool _updateNotified;
    private readonly CancellationTokenSource _startupStop = new();
    private bool _updateBusy;

    // True when this instance is the post-update run.
    private bool _afterUpdate;

    // --desktop-host-check: runs the check on a background thread and exits
    // with the check's exit code.
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _afterUpdate = e.Args.Contains("--after-update");

        // The check runs off the UI thread so the dispatcher keeps pumping; Shutdown is marshalled
        // back because it must run on the dispatcher thread. No tray, single-instance lock or
        // handlers are set up on this path.
        if (e.Args.Contains("--desktop-host-check"))
        {
            new Thread(() =>
            {
                int code = DesktopHostCheck.Run();
                Dispatcher.BeginInvoke(() => Shutdown(code));
            }) { IsBackground = true, Name = "desktop-host-check" }.Start();
            return;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, args) => Log.E("Fatal", $"Uncaught: {args.ExceptionObject}");
        DispatcherUnhandledException += (_, args) =>
        {
            Log.E("Fatal", $"Uncaught on dispatcher: {args.Exception}");
            // Marking the exception handled keeps a tray app alive after a UI-thread fault instead
            // of terminating the process.
            args.Handled = true;
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.E("Fatal", $"Unobserved task exception: {args.Exception}");
            args.SetObserved();
        };

        // Environment escape hatch for GPU-less / RDP sessions. Must be set before
        // the renderer initializes — i.e. before the first window is created.
        if (Environment.GetEnvironmentVariable("PELTETO_SOFTWARE_RENDER") == "1")
            System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

        // Self-elevate so the remote-desktop path (SendInput into elevated targets,
        // UIPI) works. The pre-login service runs as LocalSystem directly and
        // skips this; the elevated process it launches has the variable cleared,
        // so this never loops.
        if (Environment.GetEnvironmentVariable("PELTETO_NO_ELEVATE") == null
            && !PelteTo.App.Lifecycle.Elevation.IsElevated())
        {
            // When the elevated copy was launched, this unelevated copy exits before taking the
            // single-instance lock, so the two never contend for it.
            if (PelteTo.App.Lifecycle.Elevation.RelaunchElevated()) { Shutdown(); return; }
            Log.W("Main", "Running UNELEVATED; input into elevated windows will be ignored");
        }

        // A null result means another instance already holds the lock; that instance keeps running
        // and this one exits without side effects.
        _instance = PelteTo.App.Lifecycle.SingleInstance.Acquire();
        if (_instance == null)
        {
            Shutdown();
            return;
        }

        // Pre-login first. Taking over the connection only after the handoff is
        // released means no two processes contend for it.
        var preLogin = PelteTo.Media.Desktop.PreLoginHandoff.Wait(_startupStop.Token);
        // The handoff task is started before anything else touches the connection; while it has
        // not completed successfully, refresh and relay restarts are suppressed and the control
        // center shows the pending state.
        _connectionPending = !preLogin.IsCompletedSuccessfully;
        // Installed before any device code starts, so core callbacks can reach the dispatcher from
        // the first connection onward.
        PelteTo.Core.UiThread.Install(a => Dispatcher.BeginInvoke(a));
        Log.I("Main", $"PelteTo starting (v{BuildInfo.Version}, build {BuildInfo.Sha}, .NET {Environment.Version})");
        ActivityLog.Record("PelteTo started");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Log.I("Main", "Process exiting");

        // Factories and extra plugin descriptors are registered before the device manager is
        // built, so every device's plugin set includes them.
        PelteTo.Media.Plugins.RemoteDesktopClientPlugin.ViewerFactory =
            request => new PelteTo.App.Windows.RemoteDesktopWindow(request);
        PelteTo.Core.Plugins.PluginFactory.RegisterExtra(
            new PluginDescriptor("remotedisplay",
                new[] { "kdeconnect.remotedisplay", "kdeconnect.remotedisplay.input" },
                new[] { "kdeconnect.remotedisplay.request" },
                (d, m) => new RemoteDisplayPlugin(d, m)));
        PelteTo.Core.Plugins.PluginFactory.RegisterExtra(
            new PluginDescriptor("remotedesktopclient",
                Array.Empty<string>(),
                new[] { "kdeconnect.remotedisplay", "kdeconnect.remotedisplay.input", "kdeconnect.mousepad.request" },
                (d, m) => new RemoteDesktopClientPlugin(d, m)));
        PelteTo.Media.Webcam.WebcamPlugin.PreviewFactory = request => new PelteTo.App.Windows.WebcamWindow(request);
        PelteTo.Core.Plugins.PluginFactory.RegisterExtra(
            new PluginDescriptor("webcam",
                new[] { "kdeconnect.webcam" },
                new[] { "kdeconnect.webcam" },
                (d, m) => new WebcamPlugin(d, m)));
        PelteTo.Core.Plugins.PluginFactory.RegisterExtra(
            new PluginDescriptor("audiosharing",
                new[] { "kdeconnect.audiosharing", "kdeconnect.audiosharing.request" },
                new[] { "kdeconnect.audiosharing", "kdeconnect.audiosharing.request" },
                (d, m) => new AudioSharingPlugin(d, m)));

        var store = new CertificateStore();
        _deviceManager = new DeviceManager(new SslChannelFactory(store), store, new PairingService(store),
            new PluginFactory(), new RelayAuthProvider(store));
        _devices = new DeviceListViewModel(Dispatcher, _deviceManager);
        // The view model is the listener before Start, so no device event is raised without a
        // receiver.
        _deviceManager.Listener = _devices;
        _devices.IncomingPairRequest += ShowPairRequest;
        _devices.PairingFailed += (device, error) =>
        {
            ActivityLog.Record($"Pairing with {device.Name}: {error}", ActivityKind.Error);
            _tray?.Notify("Pairing failed", device.Name + ": " + error, TraySeverity.Warning);
        };
        _devices.Notification += (deviceName, title, text) =>
            _tray?.Notify(title, text.Length == 0 ? deviceName : text, TraySeverity.Info);
        _tray = new TrayController(
            () => Dispatcher.BeginInvoke(ShowControlCenter),
            RefreshDevices,
            Quit);
        // A second launch signals this instance instead, which opens the control center on the UI
        // thread.
        _instance.ListenForShowRequests(() => Dispatcher.BeginInvoke(ShowControlCenter));
        SessionEnding += (_, _) => Quit();
        // After an update or with --background the app starts silently in the tray.
        if (!_afterUpdate && !e.Args.Contains("--background"))
            ShowControlCenter();

        try
        {
            // Awaiting here, after the tray and control center exist, keeps the UI responsive
            // while the handoff runs. Quit cancels _startupStop, so a cancellation seen here means
            // the user already quit and nothing more should start.
            await preLogin;
            if (_startupStop.IsCancellationRequested) return;
        }
        catch (OperationCanceledException) when (_startupStop.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            Log.E("Main", "Cannot hand over unattended access: " + ex.Message);
            MessageBox.Show("PelteTo could not take over its background connection. Please restart the PelteTo Desktop Access service.", "PelteTo");
            // Exit code 1 marks the failed handoff; the device manager was never started, so Quit
            // only tears down the tray and the instance lock.
            Quit(1);
            return;
        }

        // Connections start only now: the pre-login phase is over and this
        // session owns the desktop. The handoff guarantees the service's
        // connection is already released, so this is an uncontended takeover.
        StartDeviceConnections();

        _connectionPending = false;
        _controlCenter?.SetConnectionPending(false);
        StartUpdatePolling();

        if (_afterUpdate)
        {
            Log.I("Main", $"Back after an unattended update (v{BuildInfo.Version}, {BuildInfo.Sha})");
            _tray?.Notify("PelteTo", $"Updated to version {BuildInfo.Version}.", TraySeverity.Info);
        }
    }

    /// <summary>
    /// Brings the device-facing side up: the unattended-access connection and
    /// the relay channel. Every failure is contained and logged rather than
    /// propagated into a user-visible crash.
    /// </summary>
    private void StartDeviceConnections()
    {
        // Settled before the device manager starts.
        try { PreLoginConfiguration.ReconcileRevocations(AppConfig.ConfigDir); }
        catch (Exception ex) { Log.W("Main", "Unattended trust reconciliation: " + ex.Message); }
        new Thread(() =>
        {
            // The orphan sweep runs on its own background thread and swallows every error, so it
            // can neither delay nor break startup.
            try { VirtualDisplayDriver.RemoveOrphanedDisplays(); } catch { }
        }) { IsBackground = true, Name = "vda-orphan-sweep" }.Start();
        if (AppConfig.RelayEnabled)
        {
            // Direct-video server, on together with the relay control.
            DirectVideoListener.Start();
            // The direct-video port is mapped only while the relay is enabled, matching the
            // listener started above.
            UpnpPortMapper.MaintainMapping(DirectVideoListener.Port, "PelteTo direct video");
        }

        // The device manager starts last, after revocations are reconciled, so it never loads
        // trust that has just been revoked.
        try { _deviceManager!.Start(); }
        catch (Exception ex) { Log.E("Main", "Device manager failed to start: " + ex.Message); }
    }

    private void RefreshDevices()
    {
        if (_connectionPending) return; // nothing running to refresh against yet
        ActivityLog.Record("Refreshing devices");
        _deviceManager?.Refresh();
    }

    private void ShowControlCenter()
    {
        // The window is created once and reused; later calls only refresh the pending state and
        // bring it forward.
        bool created = _controlCenter is null;
        _controlCenter ??= new ControlCenterWindow(
            () => _tray?.ShowHiddenNoticeOnce(),
            RefreshDevices,
            _devices,
            new ControlCenterWindow.RelayControl(
                () => AppConfig.RelayEnabled,
                enabled =>
                {
                    AppConfig.RelayEnabled = enabled;
                    // While the handoff is pending the setting is only stored;
                    // StartDeviceConnections picks it up later.
                    if (!_connectionPending) _deviceManager?.RestartRelay();
                    ActivityLog.Record(enabled ? "Internet relay enabled" : "Internet relay disabled");
                },
                () => _deviceManager?.IsRelayOnline ?? false));
        // An update found before the window existed gets its banner now, as the poll would have shown it.
        if (created && _availableUpdate is { } update && !AppConfig.AutoUpdate)
            _controlCenter.ShowUpdateAvailable(update.Sha, InstallUpdate);
        _controlCenter.SetConnectionPending(_connectionPending);
        _controlCenter.ShowAndActivate();
    }

    private void ShowPairRequest(DeviceItem device)
    {
        ShowControlCenter();
        // Select the device whose request this is — a background window must not
        // apply this user's accept to whatever device happened to be highlighted.
        _controlCenter!.Select(device);
        if (_pairRequest != null)
        {
            // Only one pair request window is shown at a time; a newer request replaces the older
            // one, and any failure closing it is ignored.
            try { _pairRequest.Close(); }
            catch { }
        }

        _pairRequest = new PairRequestWindow(_controlCenter, device);
        _pairRequest.Closed += (_, _) =>
        {
            _pairRequest = null;
            // Sync runs on every close, whether the request was accepted, rejected or replaced.
            _devices?.Sync();
        };
        _pairRequest.Show();
    }

    // --- Remote updates ------------------------------------------------------------
    // Check shortly after startup, then poll every 3 h; install when idle if
    // automatic updates are on, otherwise offer the update.

    private void StartUpdatePolling()
    {
        // The loop runs on the thread pool, so UI work inside it goes through the dispatcher.
        _ = Task.Run(async () =>
        {
            // Give startup a head start: network may not be up yet.
            await Task.Delay(TimeSpan.FromSeconds(10));
            while (true)
            {
                try
                {
                    var update = await UpdateManager.CheckAsync();
                    // Every check is logged, the result "current" included.
                    Log.I("Main", update == null ? "Update check: current" : $"Update check: {update.Sha} is published");
                    if (update != null)
                    {
                        _availableUpdate = update;
                        if (AppConfig.AutoUpdate)
                            await InstallWhenIdle(update);
                        else
                            Dispatcher.BeginInvoke(() =>
                            {
                                _controlCenter?.ShowUpdateAvailable(update.Sha, InstallUpdate);
                                // The tray balloon is shown once per process even though the
                                // update banner is refreshed on every 3-hour poll.
                                if (!_updateNotified)
                                {
                                    _updateNotified = true;
                                    _tray?.Notify("PelteTo", $"Update {update.Sha} is available — open PelteTo to install.", TraySeverity.Info);
                                }
                            });
                    }
                }
                catch (Exception ex) { Log.W("Main", $"Update poll failed: {ex.Message}"); }
                // A failed check waits the full 3 hours before retrying, the same as a successful
                // one.
                await Task.Delay(TimeSpan.FromHours(3));
            }
        });
    }

    /// <summary>Anything that would mean yanking the process from under a user now.</summary>
    private static bool SessionsBusy() =>
        RemoteDisplayPlugin.AnySessionActive || RemoteDesktopClientPlugin.IsViewingAny
        || WebcamPlugin.AnyActive;

    /// <summary>
    /// Applies a pending update during idle time, polling until the sessions end.
    /// </summary>
    private async Task InstallWhenIdle(PelteTo.Core.Update.UpdateManager.Update update)
    {
        // _updateBusy keeps the automatic and the manual install from running at the same time; it
        // is reset in finally, so a failed download lets the next poll try again.
        if (_updateBusy) return;
        _updateBusy = true;
        try
        {
            bool logged = false;
            while (SessionsBusy())
            {
                if (!logged)
                {
                    logged = true;
                    Log.I("Main", $"Update {update.Sha} waits for the running session to end");
                }

                // Sessions are polled once a minute; the "waits" log line is written only once per
                // attempt.
                await Task.Delay(TimeSpan.FromMinutes(1));
            }

            ActivityLog.Record($"Installing update {update.Sha}…");
            var msi = await UpdateManager.DownloadAsync(update);
            // A failed download returns quietly; the next 3-hour poll retries.
            if (msi == null) return;

            // A session may have started during the download.
            if (SessionsBusy())
            {
                Log.I("Main", "A session started during the download; deferring the update");
                return;
            }

            // The installer is launched and Quit called on the UI thread, because Quit disposes
            // the tray and shuts down the application.
            await Dispatcher.InvokeAsync(() =>
            {
                // When the installer fails to launch, the app keeps running and the flag is
                // cleared by finally.
                if (!UpdateManager.LaunchSilentInstall(msi, AppConfig.ConfigDir)) return;
                _tray?.Notify("PelteTo", $"Updating to {update.Sha} — PelteTo restarts in a moment.", TraySeverity.Info);
                Quit();
            });
        }
        finally
        {
            _updateBusy = false;
        }
    }

    private async void InstallUpdate()
    {
        var update = _availableUpdate;
        // The manual path shares _updateBusy with the automatic one, so a click during an
        // idle-wait or download is ignored.
        if (update == null || _updateBusy) return;
        _updateBusy = true;
        ActivityLog.Record($"Downloading update {update.Sha}…");
        var msi = await UpdateManager.DownloadAsync(update);
        if (msi != null && UpdateManager.LaunchSilentInstall(msi, AppConfig.ConfigDir))
        {
            _tray?.Notify("PelteTo", $"Updating to {update.Sha} — PelteTo restarts in a moment.", TraySeverity.Info);
            Quit();
        }
        else
        {
            // On a successful launch the flag stays set, because the process is quitting.
            _updateBusy = false;
            _tray?.Notify("PelteTo", "Update download failed — will retry later.", TraySeverity.Warning);
        }
    }

    private void Quit() => Quit(0);

    private void Quit(int exitCode)
    {
        Log.I("Main", "Quit from the tray");
        // Cancelling first stops the pending handoff await in OnStartup from starting connections
        // after the user quit.
        _startupStop.Cancel();
        _deviceManager?.Stop();
        _tray?.Dispose();
        _instance?.Dispose();
        Shutdown(exitCode);
    }
}
