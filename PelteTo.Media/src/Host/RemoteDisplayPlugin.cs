using System.Collections.Concurrent;
using System.Net;
using PelteTo.Core.Config;
using PelteTo.Core.Devices;
using PelteTo.Core.Logging;
using PelteTo.Core.Network;
using PelteTo.Core.Plugins;
using PelteTo.Core.Protocol;
using PelteTo.Core.Win32;
using PelteTo.Media.Desktop;
using PelteTo.Media.Encode;
using PelteTo.Media.Plugins;
using PelteTo.Media.Transport;
using PelteTo.Media.Win32;

namespace PelteTo.Media.Host;

/// <summary>
/// This PC as the host of a device's view (Desktop Access), or its screen extended onto the device (use as display).
/// It gets every kdeconnect.remotedisplay and .remotedisplay.input packet, so it also serves the viewer side: the host's
/// cursor packets go to RemoteDesktopClientPlugin, and a host's end notice stops our view of it.
///
/// kdeconnect.remotedisplay, viewer → host:
///   {ready:true, mode, width, height, fps, maxBitrate, exactSize, codec, port, addresses, clientCursor[, token]}
///       stream to address:port (or to the DirectVideoListener connection that claims token).
///   {keyframeRequest:true}   the viewer's decoder lost sync.
///   {ready:false, reason}    the viewer stopped.
/// kdeconnect.remotedisplay, host → viewer:
///   {cursor:true, png (base64), hotX, hotY, visible}   the pointer's picture, while clientCursor was asked for.
///   {ready:false, reason}    the host ended the session.
/// kdeconnect.remotedisplay.request, host → device: {mode:"display", width, height, deviceName}: show this PC's new
///   virtual display; the device answers with a ready packet, which streams that display.
/// </summary>
public sealed class RemoteDisplayPlugin : DevicePlugin
{
    private const string Tag = "RemoteDisplay";
    public const string TypeDisplay = "kdeconnect.remotedisplay", TypeInput = "kdeconnect.remotedisplay.input",
        TypeRequest = "kdeconnect.remotedisplay.request";
    private const string CursorKey = "cursor";
    private const long KeyframeRestartIntervalMs = 1000;

    /// <summary>Sessions this PC hosts, by the id of the device that views it.</summary>
    private static readonly ConcurrentDictionary<string, HostSession> Sessions = new();

    private static (bool Value, long At) _driverInstalled = (false, long.MinValue / 2);
    private VirtualDisplayDriver.VirtualDisplay? _display;
    private int _displayStarting;

    static RemoteDisplayPlugin() =>
        RelayPolicy.HasActiveDisplaySession = id => Sessions.ContainsKey(id) || RemoteDesktopClientPlugin.IsViewing(id);

    public RemoteDisplayPlugin(Device device, DeviceManager manager) : base(device, manager) { }

    private sealed class HostSession(DesktopCaptureOptions options)
    {
        public DesktopCaptureOptions Options { get; } = options;
        public IDisplayStreamer? Streamer;
        public EncoderPipeline? Pipeline;
        public bool Ended;
        public int Restarting;
        public long LastRestart;
    }

    /// <summary>True while any device views this PC or shows its screen.</summary>
    public static bool AnySessionActive => !Sessions.IsEmpty;

    /// <summary>A session with this device runs, or its virtual display is up.</summary>
    public bool IsActive => Sessions.ContainsKey(Device.Id) || _display != null;

    /// <summary>The device can show this PC's screen; one that lists no capabilities is assumed to.</summary>
    public bool CanStart => Device.IsReachable && (Device.DeviceInfo.IncomingCapabilities?.Contains(TypeRequest) ?? true);

    /// <summary>Use as display installs a virtual display driver first. Asked on every list refresh, so kept a while.</summary>
    public bool NeedsDriver
    {
        get
        {
            var (installed, at) = _driverInstalled;
            if (Environment.TickCount64 - at > 10_000)
            {
                installed = SunshineVdd.IsUsable() || SudoVda.IsDriverPresent();
                _driverInstalled = (installed, Environment.TickCount64);
            }
            return !installed;
        }
    }

    public override bool OnPacketReceived(NetworkPacket packet)
    {
        if (packet.Type == TypeInput)
        {
            OnInput(packet);
            return true;
        }
        if (packet.Type != TypeDisplay) return false;
        if (packet.Has(CursorKey))
            RemoteDesktopClientPlugin.ApplyCursorUpdate(Device.Id, Convert.FromBase64String(packet.GetString("png")),
                packet.GetInt("hotX", 0), packet.GetInt("hotY", 0), packet.GetBoolean("visible", true));
        else if (packet.GetBoolean("keyframeRequest"))
            RestartForKeyframe();
        else if (packet.GetBoolean("ready"))
            StartSession(packet);
        else if (Sessions.TryGetValue(Device.Id, out var session))
            EndSession(session, "the viewer stopped (" + packet.GetString("reason", "stopped") + ")", tellViewer: false);
        else if (RemoteDesktopClientPlugin.IsViewing(Device.Id))
            Device.Plugins.OfType<RemoteDesktopClientPlugin>().FirstOrDefault()?.Stop(packet.GetString("reason", "the device ended the session"));
        return true;
    }

    private void StartSession(NetworkPacket ready)
    {
        // A new request replaces the session but keeps the virtual display it may show.
        if (Sessions.TryGetValue(Device.Id, out var previous)) EndSession(previous, "replaced by a new request", tellViewer: false, removeDisplay: false);
        var display = _display;
        var (sourceWidth, sourceHeight) = display is null ? NativeScreen.PrimaryScreenSize() : (display.Width, display.Height);
        int maxWidth = ready.GetInt("width", 0), maxHeight = ready.GetInt("height", 0);
        var (scaleWidth, scaleHeight) = ready.GetBoolean("exactSize") ? (maxWidth & ~1, maxHeight & ~1)
            : Fit(sourceWidth, sourceHeight, maxWidth, maxHeight);
        var session = new HostSession(new DesktopCaptureOptions(display?.DeviceName ?? "", Math.Clamp(ready.GetInt("fps", 60), 1, 240),
            Math.Max(1_000_000, ready.GetInt("maxBitrate", 25_000_000)), ready.GetString("codec", "h264"), scaleWidth, scaleHeight,
            DrawMouse: !ready.GetBoolean("clientCursor")));
        Sessions[Device.Id] = session;
        Log.I(Tag, $"{Device.Name} views this PC ({session.Options})");
        ActivityLog.Record(Device.Name + (display is null ? " is viewing this PC" : " shows this PC's second screen"), ActivityKind.Neutral);
        Manager.OnDeviceChanged(Device);
        // Starting the capture probes encoders and may wait on the desktop host service: not on the link's thread.
        new Thread(() =>
        {
            try
            {
                session.Streamer = OpenStreamer(ready);
                StartPipeline(session);
                if (!session.Options.DrawMouse) new Thread(() => SendCursor(session)) { IsBackground = true, Name = "rd-cursor" }.Start();
            }
            catch (Exception e)
            {
                EndSession(session, "could not start the capture: " + (e.InnerException ?? e).Message, tellViewer: true);
            }
        }) { IsBackground = true, Name = "rd-host-start" }.Start();
    }

    /// <summary>Scales the screen down to fit the viewer's bounds; (0, 0) keeps its size.</summary>
    private static (int Width, int Height) Fit(int width, int height, int maxWidth, int maxHeight)
    {
        if (width <= 0 || height <= 0 || maxWidth <= 0 || maxHeight <= 0) return (0, 0);
        double factor = Math.Min((double)maxWidth / width, (double)maxHeight / height);
        return factor >= 1 ? (0, 0) : ((int)(width * factor) & ~1, (int)(height * factor) & ~1);
    }

    /// <summary>The viewer's claimed direct connection, else a dial to the address it can be reached at (over UDP).</summary>
    private IDisplayStreamer OpenStreamer(NetworkPacket ready)
    {
        string token = ready.GetString("token");
        if (token.Length > 0 && DirectVideoListener.Claim(token) is { } socket) return new StreamDisplayStreamer(socket);
        var addresses = ready.GetStringSet("addresses") ?? new HashSet<string>();
        string? peer = Device.Link?.PeerAddress;
        string? address = peer != null && addresses.Contains(peer) ? peer : addresses.FirstOrDefault() ?? peer;
        if (!IPAddress.TryParse(address, out var ip)) throw new IOException("the viewer gave no address to stream to");
        return new UdpDisplayStreamer(ip.MapToIPv4().ToString(), ready.GetInt("port"));
    }

    private void StartPipeline(HostSession session)
    {
        var o = session.Options;
        int adapter = 0, output = 0;
        try
        {
            var target = DesktopCaptureTarget.Resolve(o, InputDesktop.IsSecure(out _)).Output;
            (adapter, output) = (target.AdapterIndex, target.OutputIndex);
        }
        catch (Exception e) { Log.W(Tag, "Screen not resolved (" + e.Message + "); capturing the first output"); }
        var pipeline = new EncoderPipeline(adapter, output, o.Fps, o.Bitrate, o.Codec,
            (accessUnit, keyframe) => session.Streamer?.SendAccessUnit(accessUnit, keyframe),
            reason => EndSession(session, reason, tellViewer: true),
            o.ScaleWidth, o.ScaleHeight, o.DrawMouse, desktopOptions: o);
        lock (session)
        {
            if (session.Ended) return;
            session.Pipeline = pipeline;
        }
        // A failed start has already reported through onEnded.
        if (!pipeline.Start()) return;
        // Keys reach the SYSTEM desktop host with the pointer; without it MousepadPlugin types them here.
        if (pipeline.UsesDesktopHost) MousepadPlugin.DesktopRoutes[Device.Id] = pipeline.SendInput;
    }

    /// <summary>EncoderPipeline has no call for a keyframe; a fresh encoder starts with one.</summary>
    private void RestartForKeyframe()
    {
        if (!Sessions.TryGetValue(Device.Id, out var session) || session.Pipeline == null
            || Environment.TickCount64 - Interlocked.Read(ref session.LastRestart) < KeyframeRestartIntervalMs
            || Interlocked.Exchange(ref session.Restarting, 1) == 1) return;
        new Thread(() =>
        {
            try
            {
                EncoderPipeline? old;
                lock (session) (old, session.Pipeline) = (session.Pipeline, null);
                MousepadPlugin.DesktopRoutes.TryRemove(Device.Id, out _);
                old?.Stop();
                StartPipeline(session);
            }
            catch (Exception e) { EndSession(session, "could not restart the capture: " + (e.InnerException ?? e).Message, tellViewer: true); }
            finally
            {
                Interlocked.Exchange(ref session.LastRestart, Environment.TickCount64);
                session.Restarting = 0;
            }
        }) { IsBackground = true, Name = "rd-keyframe" }.Start();
    }

    private void OnInput(NetworkPacket packet)
    {
        if (!Sessions.TryGetValue(Device.Id, out var session)) return;
        var pipeline = session.Pipeline;
        if (pipeline?.UsesDesktopHost == true) pipeline.SendInput(packet);
        else NativeInput.Pointer(packet, session.Options.Monitor);
    }

    /// <summary>Sends the pointer's picture whenever it changes, for a viewer that draws the cursor itself.</summary>
    private void SendCursor(HostSession session)
    {
        (nint Handle, bool Visible) shown = (-1, false);
        while (!session.Ended)
        {
            try
            {
                var current = CursorCapture.Current();
                if (current != shown)
                {
                    var packet = new NetworkPacket(TypeDisplay);
                    packet.Set(CursorKey, true);
                    packet.Set("visible", current.Visible);
                    if (current.Handle != 0 && CursorCapture.Picture(current.Handle) is var (png, hotX, hotY))
                    {
                        packet.Set("png", Convert.ToBase64String(png));
                        packet.Set("hotX", hotX);
                        packet.Set("hotY", hotY);
                    }
                    Device.SendPacket(packet);
                    shown = current;
                }
            }
            catch (Exception e)
            {
                Log.W(Tag, "Cursor not readable: " + e.Message);
                return;
            }
            Thread.Sleep(50);
        }
    }

    /// <summary>Ends a session once, whoever asks first: the viewer, the encoder, the device going or the user.</summary>
    private void EndSession(HostSession session, string reason, bool tellViewer, bool removeDisplay = true)
    {
        EncoderPipeline? pipeline;
        lock (session)
        {
            if (session.Ended) return;
            session.Ended = true;
            pipeline = session.Pipeline;
        }
        Sessions.TryRemove(new KeyValuePair<string, HostSession>(Device.Id, session));
        MousepadPlugin.DesktopRoutes.TryRemove(Device.Id, out _);
        try { pipeline?.Stop(); } catch (Exception e) { Log.W(Tag, "Encoder stop: " + e.Message); }
        try { session.Streamer?.Dispose(); } catch { }
        if (tellViewer) TellEnded(reason);
        if (removeDisplay) RemoveDisplay();
        Log.I(Tag, $"Session with {Device.Name} ended: {reason}");
        ActivityLog.Record($"{Device.Name} stopped viewing this PC: {reason}", ActivityKind.Neutral);
        Manager.OnDeviceChanged(Device);
    }

    /// <summary>Tells the device that this PC ended what it showed.</summary>
    private void TellEnded(string reason)
    {
        var packet = new NetworkPacket(TypeDisplay);
        packet.Set("ready", false);
        packet.Set("reason", reason);
        Device.SendPacket(packet);
    }

    /// <summary>Adds a virtual display (installing the driver first when needed) and asks the device to show it.</summary>
    public void StartUseAsDisplay()
    {
        if (IsActive || Interlocked.Exchange(ref _displayStarting, 1) == 1) return;
        new Thread(() =>
        {
            try
            {
                if (NeedsDriver && !DriverInstaller.Install(ReportInstall)) return;
                _driverInstalled = (true, Environment.TickCount64);
                var display = VirtualDisplayDriver.Add(1920, 1080, 60);
                _display = display;
                var request = new NetworkPacket(TypeRequest);
                request.Set("mode", "display");
                request.Set("width", display.Width);
                request.Set("height", display.Height);
                request.Set("deviceName", AppConfig.DeviceName);
                Device.SendPacket(request);
                ActivityLog.Record($"Asked {Device.Name} to show a second screen", ActivityKind.Neutral);
                Manager.OnDeviceChanged(Device);
            }
            catch (Exception e)
            {
                Log.E(Tag, "Use as display failed: " + e.Message);
                ActivityLog.Record("Second screen on " + Device.Name + ": " + e.Message, ActivityKind.Error);
            }
            finally { _displayStarting = 0; }
        }) { IsBackground = true, Name = "rd-display" }.Start();
    }

    private static void ReportInstall(DriverInstaller.Progress progress)
    {
        if (progress is DriverInstaller.Progress.Step step) ActivityLog.Record(step.Message);
        else if (progress is DriverInstaller.Progress.Failed failed) ActivityLog.Record(failed.Message, ActivityKind.Error);
        else ActivityLog.Record("Display driver installed", ActivityKind.Success);
    }

    /// <summary>Ends whatever this device shows of this PC and removes the virtual display.</summary>
    public void StopUseAsDisplay()
    {
        if (Sessions.TryGetValue(Device.Id, out var session)) EndSession(session, "stopped", tellViewer: true);
        else if (_display != null)
        {
            TellEnded("stopped");
            RemoveDisplay();
            Manager.OnDeviceChanged(Device);
        }
    }

    private void RemoveDisplay()
    {
        if (Interlocked.Exchange(ref _display, null) is { } display) VirtualDisplayDriver.Remove(display);
    }

    public override void OnDestroy()
    {
        if (Sessions.TryGetValue(Device.Id, out var session)) EndSession(session, "the device went away", tellViewer: false);
        RemoveDisplay();
    }
}
