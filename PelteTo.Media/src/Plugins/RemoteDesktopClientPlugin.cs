using System.Collections.Concurrent;
using PelteTo.Core.Config;
using PelteTo.Core.Devices;
using PelteTo.Core.Logging;
using PelteTo.Core.Plugins;
using PelteTo.Core.Protocol;
using PelteTo.Media.Decode;
using PelteTo.Media.Viewer;
using PelteTo.Media.Win32;

namespace PelteTo.Media.Plugins;

/// <summary>
/// Client side of the desktop stream: ask the device for its screen, then decode what
/// comes back.
/// </summary>
public sealed class RemoteDesktopClientPlugin : DevicePlugin
{
    /// <summary>Active sessions keyed by device id.</summary>
    private static readonly ConcurrentDictionary<string, Session> Sessions = new();

    /// <summary>
    /// One session per device id, holding the receiver and its window so both are stopped together.
    /// </summary>
    private sealed record Session(DisplayStreamClient Client, IRemoteDesktopViewer Viewer);

    public RemoteDesktopClientPlugin(
        Device device,
        DeviceManager manager)
        : base(device, manager)
    {
    }

    /// <summary>The app registers how a viewer window is created.</summary>
    public static Func<ViewerRequest, IRemoteDesktopViewer>? ViewerFactory { get; set; }

    public override bool OnPacketReceived(NetworkPacket packet) => false;

    /// <summary>
    /// Whether this device offers its screen. A device that lists no capabilities is
    /// assumed to.
    /// </summary>
    public bool CanView => Device.DeviceInfo.IncomingCapabilities?.Contains("kdeconnect.remotedisplay") ?? true;

    public bool IsActive => Sessions.ContainsKey(Device.Id);

    /// <summary>
    /// "native", "80", or a fixed "WIDTHxHEIGHT" such as 1920x1080.
    /// </summary>
    public string ResolutionPref
    {
        get => AppConfig.DeviceProps(Device.Id).Get("remoteDesktopResolution", "native");
        set
        {
            AppConfig.MutateDeviceProps(Device.Id, p => p.Set("remoteDesktopResolution", value));
            Manager.OnDeviceChanged(Device);
        }
    }

    /// <summary>The codec asked of the device; "h264" by default.</summary>
    public string CodecPref
    {
        get => AppConfig.DeviceProps(Device.Id).Get("remoteDesktopCodec", "h264");
        set
        {
            AppConfig.MutateDeviceProps(Device.Id, p => p.Set("remoteDesktopCodec", value));
            Manager.OnDeviceChanged(Device);
        }
    }

    /// <summary>The frame rate asked of the device's capture; "60" by default.</summary>
    public string FpsPref
    {
        get => AppConfig.DeviceProps(Device.Id).Get("remoteDesktopFps", "60");
        set
        {
            AppConfig.MutateDeviceProps(Device.Id, p => p.Set("remoteDesktopFps", value));
            Manager.OnDeviceChanged(Device);
        }
    }

    /// <summary>
    /// Teardown runs on a fresh thread so a stream's end callback never stops the client from
    /// inside its own thread.
    /// </summary>
    private void EndSession(string reason) =>
        new Thread(() => Stop(reason)) { IsBackground = true, Name = "rd-teardown" }.Start();

    public void Start()
    {
        if (ViewerFactory is null)
        {
            Log.E("RemoteDesktop", "No viewer factory installed");
            return;
        }
        if (IsActive)
        {
            Log.W("RemoteDesktop", "Already viewing " + Device.Name);
            return;
        }

        var (width, height) = ResolutionFor(ResolutionPref);

        // Ask for no more than this PC's screen shows, but never less than the minimum size.
        var (primaryW, primaryH) = NativeScreen.PrimaryScreenSize();
        // On a 2560×1440 screen with "native" (8192×4320) this asks for 2560×1440; on a 1024×768
        // screen the floor gives 1280×720.
        int fitW = Math.Min(width, Math.Max(MinWidth, primaryW));
        int fitH = Math.Min(height, Math.Max(MinHeight, primaryH));

        string codec = CodecPref;
        var client = new DisplayStreamClient(codec, (bgra, fw, fh) =>
        {
            // Frames decoded after the session is removed are dropped rather than drawn into a
            // closed viewer.
            if (Sessions.TryGetValue(Device.Id, out var s))
                s.Viewer.Render(bgra, fw, fh);
        }, EndSession, RequestKeyframe);

        if (!client.Start())
            return; // Reason is in the log.

        // Anything not a desktop or laptop is treated as a touch device and opens in a connecting
        // state sized by the stream.
        bool touch = Device.Type is not (DeviceType.Desktop or DeviceType.Laptop);
        var viewer = ViewerFactory(new ViewerRequest
        {
            DeviceName = Device.Name,
            TouchMode = touch,
            Transport = Manager.IsRelayed(Device.Id) ? "link: Internet relay" : "link: Wi-Fi",
            OnPointer = SendPointer,
            OnScroll = SendScroll,
            OnText = text => SendKey(text, null, false, false, false, false),
            OnSpecialKey = (code, ctrl, alt, shift, meta) => SendKey(null, code, ctrl, alt, shift, meta),
            OnModifiedKey = (key, ctrl, alt, shift, meta) => SendKey(key, null, ctrl, alt, shift, meta),
            OnClosed = () => new Thread(() => Stop("closed"))
            {
                IsBackground = true,
            }.Start(),
        });

        if (touch)
            viewer.OpenConnecting();
        else
            viewer.Open(fitW, fitH);

        // The session is recorded before StartSender, whose loop exits at once if no session
        // exists for this device.
        Sessions[Device.Id] = new Session(client, viewer);
        StartSender();
        Manager.OnDeviceChanged(Device);

        var packet = new NetworkPacket("kdeconnect.remotedisplay");
        packet.Set("ready", true);
        packet.Set("mode", "desktop");
        packet.Set("deviceName", AppConfig.DeviceName);
        packet.Set("width", fitW);
        packet.Set("height", fitH);
        packet.Set("scale", 1.0);
        // A preference that is not an integer falls back to 60.
        packet.Set("fps", int.TryParse(FpsPref, out var fps) ? fps : 60);
        packet.Set("clientCursor", true);
        packet.Set("maxBitrate", 25_000_000);
        // Only fixed WIDTHxHEIGHT choices ask the device for an exact size; "native" and "80" are
        // upper limits.
        packet.Set("exactSize", ResolutionPref is not ("native" or "80"));
        packet.Set("codec", codec);
        packet.Set("port", client.Port);
        packet.Set("addresses", DisplayStreamClient.Addresses());
        Device.SendPacket(packet);
        Log.I("RemoteDesktop", $"Asked {Device.Name} for its desktop at up to {fitW}x{fitH} ({codec}), listening on {client.Port}");
        ActivityLog.Record("Viewing " + Device.Name + "'s desktop", ActivityKind.Neutral);

        StartWatchdog();
    }

    public void Stop(string reason = "stopped")
    {
        // TryRemove makes Stop run once even when the watchdog, window close and stream end all
        // call it at the same time.
        if (!Sessions.TryRemove(Device.Id, out var session))
            return;
        // Stops the send loop; queued input that was not yet sent is dropped.
        _senderRunning = false;
        Log.I("RemoteDesktop", "Stopped viewing " + Device.Name + ": " + reason);
        try { session.Client.Stop(); } catch { }
        try { session.Viewer.Close(); } catch { }
        // Telling the device to stop is best effort; the link may already be gone.
        try
        {
            var packet = new NetworkPacket("kdeconnect.remotedisplay");
            packet.Set("ready", false);
            packet.Set("reason", "stopped");
            Device.SendPacket(packet);
        }
        catch { }
        Manager.OnDeviceChanged(Device);
    }

    // The smallest size asked for, even on a smaller screen.
    private const int MinWidth = 1280;
    private const int MinHeight = 720;

    // Keyframe requests sent for one stall before giving up on it.
    private const int MaxRecoveryRequests = 20;

    /// <summary>
    /// Watches the session: ends it when no video arrives or none can be decoded, and asks
    /// for keyframes when video stalls while input is still flowing.
    /// </summary>
    private void StartWatchdog()
    {
        // The watch ends with its own session; a session opened after it has a watch of its own.
        Sessions.TryGetValue(Device.Id, out var watched);
        new Thread(() =>
        {
            long startedAt = Environment.TickCount64;
            long lastPackets = 0;
            long lastProgressAt = Environment.TickCount64;
            int stallRequests = 0;
            while (true)
            {
                Thread.Sleep(1000);
                if (!Sessions.TryGetValue(Device.Id, out var s) || s != watched)
                    return;

                long elapsed = Environment.TickCount64 - startedAt;
                if (s.Client.FramesDecoded == 0)
                {
                    // With no decoded frame yet: no packets after 35 s ends the session as "no
                    // video", packets that still never decode end it after 45 s.
                    if (s.Client.PacketsReceived == 0 && elapsed > 35_000)
                    {
                        s.Viewer.ShowStatus("No video arrived from " + Device.Name);
                        ActivityLog.Record("No video arrived from " + Device.Name, ActivityKind.Neutral);
                        // The pause leaves the status visible for a moment before the window
                        // closes; a session opened again meanwhile is not this one.
                        Thread.Sleep(2500);
                        if (Sessions.TryGetValue(Device.Id, out var latest) && latest == watched) Stop("no video arrived");
                        return;
                    }
                    if (elapsed <= 45_000)
                        continue;
                    s.Viewer.ShowStatus("The video could not be decoded");
                    ActivityLog.Record(Device.Name + "'s video could not be decoded", ActivityKind.Neutral);
                    Thread.Sleep(2500);
                    if (Sessions.TryGetValue(Device.Id, out var current) && current == watched) Stop("could not decode");
                    return;
                }

                long packets = s.Client.PacketsReceived;
                if (packets != lastPackets)
                {
                    lastPackets = packets;
                    lastProgressAt = Environment.TickCount64;
                    stallRequests = 0;
                }
                else
                {
                    long stalledFor = Environment.TickCount64 - lastProgressAt;
                    // A stall is acted on only while input went out in the last 5 s, so an idle,
                    // unchanging screen is not treated as stalled.
                    bool inputFlowing = Environment.TickCount64 - Interlocked.Read(ref _lastInputSentMs) < 5000;
                    // After 2 s without new packets, one keyframe request per second, up to 20,
                    // until packets resume and the count resets.
                    if (stalledFor > 2000 && inputFlowing && stallRequests < MaxRecoveryRequests)
                    {
                        if (stallRequests == 0)
                            Log.W("RemoteDesktop", "Video from " + Device.Name + " stalled with input flowing; requesting keyframes");
                        RequestKeyframe();
                        stallRequests++;
                    }
                }
            }
        })
        {
            IsBackground = true,
            Name = "remotedesktop-watchdog",
        }.Start();
    }

    /// <summary>Asks the device for a keyframe.</summary>
    private void RequestKeyframe()
    {
        var packet = new NetworkPacket("kdeconnect.remotedisplay");
        packet.Set("keyframeRequest", true);
        Post(packet);
    }

    private void StartSender()
    {
        // One sender thread per plugin; the flag is cleared by Stop.
        if (_senderRunning) return;
        _senderRunning = true;
        new Thread(() =>
        {
            while (_senderRunning && Sessions.ContainsKey(Device.Id))
            {
                // Queued input first; the latest pointer move only when nothing else waits.
                if (_sendQueue.TryTake(out var input, 8))
                {
                    try { Device.SendPacket(input); } catch { }
                    Interlocked.Exchange(ref _lastInputSentMs, Environment.TickCount64);
                    continue;
                }
                var latest = Interlocked.Exchange(ref _pendingMove, null);
                if (latest != null)
                {
                    try { Device.SendPacket(latest); } catch { }
                    Interlocked.Exchange(ref _lastInputSentMs, Environment.TickCount64);
                }
            }
        })
        {
            IsBackground = true,
            Name = "rd-send",
        }.Start();
    }

    /// <summary>The resolution choices offered in the settings.</summary>
    public static readonly IReadOnlyList<(string Value, string Label)> Resolutions =
    [
        ("native", "Native"),
        ("80", "80%"),
        ("5120x2160", "5120 × 2160"),
        ("3440x1440", "3440 × 1440"),
        ("2560x1080", "2560 × 1080"),
        ("2560x1440", "2560 × 1440"),
        ("1920x1080", "1920 × 1080"),
        ("1600x900", "1600 × 900"),
        ("1280x720", "1280 × 720"),
    ];

    // When the queue is full, the oldest packet makes room for the new one.
    private void Post(NetworkPacket packet)
    {
        // The queue holds 64 packets; a full queue drops its oldest entry so recent input wins.
        if (_sendQueue.TryAdd(packet)) return;
        _sendQueue.TryTake(out _);
        _sendQueue.TryAdd(packet);
    }

    // Pointer moves replace each other; only the latest is sent.
    private void SendPointer(string phase, double nx, double ny)
    {
        var p = new NetworkPacket("kdeconnect.remotedisplay.input");
        p.Set("phase", phase);
        p.Set("x", nx);
        p.Set("y", ny);
        if (phase == "move")
            Interlocked.Exchange(ref _pendingMove, p);
        else
            Post(p);
    }

    private void SendScroll(double scrollX, double scrollY)
    {
        var p = new NetworkPacket("kdeconnect.remotedisplay.input");
        p.Set("scrollX", scrollX);
        p.Set("scrollY", scrollY);
        Post(p);
    }

    // The modifier flags are only present when set.
    private void SendKey(string? key, int? specialKey, bool ctrl, bool alt, bool shift, bool meta)
    {
        var p = new NetworkPacket("kdeconnect.mousepad.request");
        if (key != null) p.Set("key", key);
        if (specialKey is { } sk) p.Set("specialKey", sk);
        if (ctrl) p.Set("ctrl", true);
        if (alt) p.Set("alt", true);
        if (shift) p.Set("shift", true);
        // The meta flag is sent under the name "super".
        if (meta) p.Set("super", true);
        Post(p);
    }

    public override void OnDestroy()
    {
        if (IsActive)
            Stop("device disconnected");
    }

    /// <summary>Whether a stream from this device is being shown.</summary>
    public static bool IsViewing(string deviceId) => Sessions.ContainsKey(deviceId);

    public static bool IsViewingAny => !Sessions.IsEmpty;

    /// <summary>
    /// Applies a cursor update from a session belonging to <paramref name="deviceId"/>.
    /// </summary>
    public static void ApplyCursorUpdate(string deviceId, byte[] png, int hotX, int hotY, bool visible)
    {
        if (Sessions.TryGetValue(deviceId, out var s))
            s.Viewer.SetRemoteCursor(png, hotX, hotY, visible);
    }

    /// <summary>
    /// Width×Height for a resolution preference — "native", "80", or a fixed WIDTHxHEIGHT.
    /// A part that cannot be read falls back to 1920 or 1080.
    /// </summary>
    public static (int Width, int Height) ResolutionFor(string pref)
    {
        switch (pref)
        {
            case "native":
                return (8192, 4320); // A ceiling above any real monitor; fit-to-screen clamps it.
            case "80":
                return (4096, 1728);
        }
        // Any pref that is neither preset nor WIDTHxHEIGHT, such as "abc", becomes
        // 1920×1080.
        var parts = pref.Split('x');
        int width = parts.Length > 0 && int.TryParse(parts[0], out var w) ? w : 1920;
        int height = parts.Length > 1 && int.TryParse(parts[1], out var h) ? h : 1080;
        return (width, height);
    }

    private volatile bool _senderRunning;
    private NetworkPacket? _pendingMove;
    private long _lastInputSentMs;

    // Input waiting for the sender thread.
    private readonly BlockingCollection<NetworkPacket> _sendQueue = new(new ConcurrentQueue<NetworkPacket>(), 64);
}
