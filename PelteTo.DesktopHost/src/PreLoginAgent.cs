/*
 * Runs an unattended network host before Windows logon and supervises it from the service.
 * PreLoginAgent.Run builds a DeviceManager whose plugin factory yields only a filtered remote
 * display wrapper and a keyboard router. It cancels incoming pairing, then polls its stop and
 * handoff events every 500 ms. PreLoginCoordinator, inside the service, starts that agent in the
 * active console session when no installed app is running there, and signals its handoff event
 * once the app appears. The app can also ask over the PelteTo.Unattended.v1 pipe, and it gets an
 * Offer reply only after the agent process is gone.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using PelteTo.Core.Config;
using PelteTo.Core.Devices;
using PelteTo.Core.Logging;
using PelteTo.Core.Plugins;
using PelteTo.Core.Protocol;
using PelteTo.Media.Desktop;
using PelteTo.Media.Host;
using PelteTo.Media.Transport;
using PelteTo.Security;

internal static class PreLoginAgent
{
    /// <summary>
    /// Device plugins available before Windows logon.
    /// </summary>
    private sealed class RestrictedFactory : IPluginFactory
    {
        private readonly Func<Device, RemoteDisplayPlugin> _create;
        public RestrictedFactory(Func<Device, RemoteDisplayPlugin> create) => _create = create;
        public IReadOnlySet<string> AllIncomingCapabilities => PreLoginAccessPolicy.Incoming;
        public IReadOnlySet<string> AllOutgoingCapabilities => PreLoginAccessPolicy.Outgoing;
        /// <summary>
        /// Returns nothing when the device has remotedisplay disabled, so the keyboard router is
        /// withheld too. Otherwise the display is built through the callback and OnCreate runs
        /// before it is wrapped. The caller receives the filtering wrapper rather than the display
        /// itself.
        /// </summary>
        public IEnumerable<IDevicePlugin> CreatePlugins(Device device)
        {
            if (AppConfig.DisabledPlugins(device.Id).Contains("remotedisplay"))
                return Array.Empty<IDevicePlugin>();
            var display = _create(device);
            display.OnCreate();
            var keyboard = new SessionKeyboard(device.Id);
            return [new DesktopOnly(display), keyboard];
        }
    }

    /// <summary>
    /// Passes to the wrapped display only the packets that PreLoginAccessPolicy allows; Stop and
    /// OnDestroy forward to it.
    /// </summary>
    private sealed class DesktopOnly : IDevicePlugin
    {
        private readonly RemoteDisplayPlugin _display;
        public DesktopOnly(RemoteDisplayPlugin display) => _display = display;
        public bool OnPacketReceived(NetworkPacket packet)
        {
            // A disallowed packet of the remote display type returns true without ever reaching
            // the display; any other disallowed type returns false.
            if (!PreLoginAccessPolicy.AllowsDisplayPacket(packet))
                return packet.Type == "kdeconnect.remotedisplay";
            return _display.OnPacketReceived(packet);
        }
        public void Stop() => _display.StopUseAsDisplay();
        public void OnDestroy() => _display.OnDestroy();
    }

    /// <summary>
    /// Forwards mousepad requests to whatever route MousepadPlugin.DesktopRoutes holds for this
    /// device id at the moment the packet arrives.
    /// </summary>
    private sealed class SessionKeyboard : IDevicePlugin
    {
        private readonly string _deviceId;
        public SessionKeyboard(string id) => _deviceId = id;
        public bool OnPacketReceived(NetworkPacket packet)
        {
            if (packet.Type != "kdeconnect.mousepad.request")
                return false;
            // Returns true even when no route is registered, so the packet is claimed but simply
            // not forwarded.
            if (MousepadPlugin.DesktopRoutes.TryGetValue(_deviceId, out var route))
                route(packet);
            return true;
        }
        public void OnDestroy() { }
    }

    private sealed class NoPairingListener : DeviceManager.IListener
    {
        public void OnDeviceListChanged() { }
        /// <summary>
        /// Every incoming pair request is cancelled, so no new pairing is accepted while this host
        /// runs.
        /// </summary>
        public void OnIncomingPairRequest(Device device) => device.CancelPairing();
        public void OnPairingFailed(Device device, string error) { }
        public void OnNotification(string deviceName, string title, string text) { }
    }

    public static async Task Run(string name)
    {
        // Only names with the unattended prefix are accepted, and without a configuration
        // directory the agent returns at once.
        if (!name.StartsWith("PelteTo.Unattended.", StringComparison.Ordinal)
            || PreLoginConfiguration.ConfigurationDirectory is not { } directory)
            return;
        PreLoginConfiguration.ReconcileServiceRevocations();
        // Set before the certificate store and manager are constructed, so anything they read
        // through PELTETO_CONFIG_DIR points at the pre-login directory.
        Environment.SetEnvironmentVariable("PELTETO_CONFIG_DIR", directory);
        // OpenExisting throws when an event does not exist, ending the run before any listener or
        // manager starts.
        using var shutdown = EventWaitHandle.OpenExisting(@"Global\" + name + ".stop");
        using var handoff = EventWaitHandle.OpenExisting(@"Global\" + name + ".handoff");
        var certificates = new CertificateStore();
        DeviceManager? manager = null;
        // The factory is needed by the manager it constructs. Resolve after
        // assignment so every displayed client uses this session's plugin.
        var factory = new RestrictedFactory(device => new RemoteDisplayPlugin(device, manager!));
        manager = new DeviceManager(new SslChannelFactory(certificates), certificates,
            new PairingService(certificates), factory, new RelayAuthProvider(certificates));
        manager.Listener = new NoPairingListener();
        try
        {
            // The direct video listener and its UPnP port mapping are set up only when relay is
            // enabled.
            if (AppConfig.RelayEnabled)
            {
                DirectVideoListener.Start();
                UpnpPortMapper.MaintainMapping(DirectVideoListener.Port, "PelteTo direct video");
            }
            manager.Start();
            PreLoginConfiguration.RecordNetworkReady(Process.GetCurrentProcess().SessionId);
            // && binds tighter than ||, so the loop ends on stop, on the preference being off, or
            // on a handoff with no display session active. WaitOne(0) on the handoff event is
            // reached only while the preference is on.
            while (!shutdown.WaitOne(0))
            {
                // Disabling the preference withdraws the host. A handoff waits
                // until no display session is active.
                if (!PreLoginConfiguration.Enabled || handoff.WaitOne(0) && !RemoteDisplayPlugin.AnySessionActive)
                    break;
                await Task.Delay(500);
            }
        }
        finally
        {
            // Runs whether the loop ended normally or threw, stopping each device's display
            // wrapper before the manager itself stops.
            foreach (var device in manager.Devices.Values)
                foreach (var restricted in device.Plugins.OfType<DesktopOnly>())
                    restricted.Stop();
            manager.Stop();
        }
    }
}

/// <summary>
/// Service-level supervision of the unattended network host in the console
/// session. Only the installed app in the console session can take over from it.
/// </summary>
internal sealed class PreLoginCoordinator : IDisposable
{
    private readonly CancellationToken _stop;
    private readonly object _gate = new();
    /// <summary>
    /// _agent, _handoff and _userApp are read and replaced only under _gate, by Monitor,
    /// Coordinate, IsAgent and Dispose.
    /// </summary>
    private DesktopNative.WorkerProcess? _agent;
    private EventWaitHandle? _handoff;
    private Process? _userApp;

    /// <summary>
    /// The installed app executable, one directory above this host's base directory; both the app
    /// search and pipe requester checks compare image paths to it case-insensitively.
    /// </summary>
    private static string AppPath => Path.GetFullPath(Path.Combine(
        AppContext.BaseDirectory, "..", "PelteTo.exe"));

    public PreLoginCoordinator(CancellationToken stop) => _stop = stop;
    public void Start()
    {
        // Both loops run unawaited until the token passed to the constructor is cancelled.
        _ = Monitor();
        _ = Coordinate();
    }

    /// <summary>Network admission is restricted to this exact surviving worker.</summary>
    public bool IsAgent(int pid)
    {
        // The pid must match the current agent and that process must still be running, so the pid
        // of an agent that has exited fails.
        lock (_gate)
            return _agent is { } agent && agent.Process.Id == pid
                && !agent.Process.HasExited;
    }

    /// <summary>
    /// This API returns 0xFFFFFFFF when no session is attached; the int cast in Monitor turns that
    /// into -1, which the session &gt; 0 test skips along with session 0.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    /// <summary>
    /// Returns the first PelteTo process in the given session whose image path equals AppPath, and
    /// the caller then owns it. Candidates that do not match, or throw while being inspected, are
    /// disposed.
    /// </summary>
    private Process? FindApp(int session)
    {
        foreach (var candidate in Process.GetProcessesByName("PelteTo"))
        {
            try
            {
                if (candidate.SessionId == session
                    && DesktopNative.ImagePath(candidate.Id).Equals(
                        AppPath, StringComparison.OrdinalIgnoreCase))
                {
                    // Reading SafeHandle opens a handle, so later HasExited and SessionId reads
                    // refer to this process instance.
                    _ = candidate.SafeHandle;
                    return candidate;
                }
            }
            catch { }
            candidate.Dispose();
        }
        return null;
    }

    /// <summary>
    /// Once a second, reconciles the agent with the console session and the installed app, with
    /// each pass running entirely under _gate.
    /// </summary>
    private async Task Monitor()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                var session = (int)WTSGetActiveConsoleSessionId();
                if (session > 0)
                {
                    lock (_gate)
                    {
                        // && binds tighter than ||, so the recorded app is dropped when it has
                        // exited or now sits in another session, then searched for again on the
                        // next line.
                        if (_userApp?.HasExited == true || _userApp is not null
                            && _userApp.SessionId != session)
                        {
                            _userApp.Dispose();
                            _userApp = null;
                        }
                        _userApp ??= FindApp(session);
                        // An exited agent is released together with its handoff event, so a later
                        // pass can start a fresh one.
                        if (_agent?.Process.HasExited == true)
                        {
                            _agent.Dispose();
                            _agent = null;
                            _handoff?.Dispose();
                            _handoff = null;
                            Log.I("PreLogin", "Unattended network host exited");
                        }
                        // Stop the host when the preference is disabled or it
                        // no longer runs in the console session.
                        if (_agent is not null && (!PreLoginConfiguration.Enabled
                            || _agent.Process.SessionId != session))
                            _agent.Shutdown.Set();
                        // A running user app takes over from the host.
                        if (_agent is not null && _userApp is not null)
                            _handoff?.Set();
                        // A new agent starts only when there is neither agent nor app and a
                        // configuration directory exists. After a handoff the recorded app
                        // therefore keeps the host down until that app is gone.
                        if (_agent is null && _userApp is null
                            && PreLoginConfiguration.ConfigurationDirectory is not null)
                        {
                            // Each start gets a fresh GUID name, so the events of an earlier agent
                            // are never reused.
                            var name = "PelteTo.Unattended."
                                + Guid.NewGuid().ToString("N");
                            _handoff?.Dispose();
                            // Created before the worker starts because the agent opens
                            // Global\<name>.handoff with OpenExisting.
                            _handoff = DesktopProtocol.PrivateEvent(
                                @"Global\" + name + ".handoff");
                            _agent = DesktopNative.StartWorker(name, 0, session, true);
                            Log.I("PreLogin",
                                $"Started unattended network host in console session {session}");
                        }
                    }
                }
                await Task.Delay(1000, _stop);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                Log.W("PreLogin", "Host supervision: " + ex.Message);
                // After an error the delay ignores the token, so repeated failures still pause a
                // second between passes.
                await Task.Delay(1000);
            }
        }
    }

    /// <summary>
    /// Serves one app request at a time on PelteTo.Unattended.v1, and the pipe is disposed after
    /// each request.
    /// </summary>
    private async Task Coordinate()
    {
        while (!_stop.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                server = DesktopProtocol.Server("PelteTo.Unattended.v1");
                await server.WaitForConnectionAsync(_stop);
                var pid = checked((int)DesktopProtocol.ClientPid(server));
                Process? requester = Process.GetProcessById(pid);
                try
                {
                    _ = requester.SafeHandle;
                    // The requester must be the installed app in the active console session;
                    // otherwise continue runs both finally blocks, disposing the process and the
                    // pipe without a reply.
                    if (!DesktopNative.ImagePath(pid).Equals(
                            AppPath, StringComparison.OrdinalIgnoreCase)
                        || requester.SessionId != (int)WTSGetActiveConsoleSessionId())
                        continue;
                    // Record the verified app as the replacement and ask the
                    // host to hand off.
                    lock (_gate)
                    {
                        // The requester's handle now belongs to _userApp, and nulling the local
                        // keeps the inner finally from disposing it.
                        _userApp?.Dispose();
                        _userApp = requester;
                        requester = null;
                        _handoff?.Set();
                    }
                    var observed = false;
                    // Polls every 200 ms and gives up without answering if _userApp is replaced,
                    // exits or no longer has this pid, as happens when Monitor drops it.
                    while (!_stop.IsCancellationRequested)
                    {
                        lock (_gate)
                        {
                            if (_userApp is null || _userApp.Id != pid
                                || _userApp.HasExited)
                                break;
                            // The agent counts as gone when Monitor has already cleared it or its
                            // process has exited.
                            observed = _agent is null || _agent.Process.HasExited;
                        }
                        if (observed) break;
                        await Task.Delay(200, _stop);
                    }
                    // Answer only once the host has gone.
                    if (observed)
                        await DesktopProtocol.Write(server, DesktopProtocol.Offer, Array.Empty<byte>(),
                            _stop);
                }
                finally { requester?.Dispose(); }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                Log.W("PreLogin", "App handoff: " + ex.Message);
            }
            finally { server?.Dispose(); }
        }
    }

    /// <summary>
    /// Signals the agent and waits up to 5 seconds for it, ignoring errors, then releases every
    /// handle under _gate.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_agent is not null)
            {
                try
                {
                    _agent.Shutdown.Set();
                    _ = _agent.Process.WaitForExit(5000);
                }
                catch { }
                _agent.Dispose();
                _agent = null;
            }
            _handoff?.Dispose();
            _handoff = null;
            _userApp?.Dispose();
            _userApp = null;
        }
    }
}
