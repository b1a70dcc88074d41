using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PelteTo.Core.Devices;
using PelteTo.Core.Logging;
using PelteTo.Core.Plugins;
using PelteTo.Core.Protocol;
using PelteTo.Media.Decode;

namespace PelteTo.Media.Webcam;

/// <summary>
/// Uses the device's camera and microphone as a webcam on this PC.
///
/// kdeconnect.webcam:
///
/// PC → phone
///   {"start":true, "videoPort":N, "audioPort":M, "camera":"...", "addresses":"..."}
///       open the camera and send to the given sockets.
///   {"keyframe":true}
///       the decoder is lost; send a keyframe now.
///   {"stop":true}
///       close the camera.
///
/// Phone → PC
///   {"started":true, "width":W, "height":H, "sampleRate":S}
///       the camera is open at that format; the microphone is built to match.
///   {"stopped":true}
///       the device called it off; tear down.
///   {"error":"..."}
///       could not start.
///
/// Video:  UDP, H.264.
/// Audio:  UDP, raw 16-bit PCM at the announced rate.
/// </summary>
public sealed class WebcamPlugin : DevicePlugin
{
    public const string PacketType = "kdeconnect.webcam";

    private DisplayStreamClient? _client;
    private Socket? _audioSocket;
    private MicRenderer? _mic;
    private VirtualCamera? _vcam;
    private IWebcamPreview? _preview;
    private volatile bool _active;
    private volatile int _sampleRate = 48000;

    /// <summary>Device ids that are currently streaming.</summary>
    private static readonly ConcurrentDictionary<string, byte> ActiveIds = new();

    public WebcamPlugin(
        Device device,
        DeviceManager manager)
        : base(device, manager)
    {
    }

    /// <summary>
    /// The app registers a preview-window factory, the same shape as the remote desktop
    /// plugin's viewer factory. Without one, the stream is not started.
    /// </summary>
    public static Func<WebcamPreviewRequest, IWebcamPreview>? PreviewFactory { get; set; }

    public bool IsActive => _active;

    public static bool IsActiveFor(string deviceId) => ActiveIds.ContainsKey(deviceId);

    /// <summary>True while any device is streaming.</summary>
    public static bool AnyActive => !ActiveIds.IsEmpty;

    /// <summary>Asks the device to stream its camera and microphone to this PC.</summary>
    public void Start(string camera = "back")
    {
        // A second Start while streaming, or with no preview factory registered, does nothing and
        // sends no packet.
        if (_active || PreviewFactory is null) return;

        var vcam = new VirtualCamera();
        _vcam = vcam;
        if (!VirtualCamera.IsInstalled)
        {
            // Installing can block or prompt for elevation, so it runs off the caller's thread;
            // the result is reported to whatever preview exists when it finishes, or dropped if
            // none.
            new Thread(() =>
            {
                bool ok = VirtualCamera.Install();
                _preview?.SetDeviceStatus(ok
                        ? "Also available as the “PelteTo Virtual Camera” device"
                        : "Preview only — run PelteTo as administrator once to add the camera device");
            }) { IsBackground = true, Name = "vcam-install" }.Start();
        }
        vcam.StartPublishing();

        var client = new DisplayStreamClient("h264", (bgra, w, h) =>
        {
            // Runs on the decoder's thread; _preview may still be null before the window is
            // created, or again after teardown.
            _preview?.SubmitFrame(bgra, w, h);
            vcam.PublishFrame(bgra, w, h);
        }, reason =>
        {
            Core.Logging.Log.I("Webcam", "Video ended: " + reason);
            _preview?.SetStatus("Video ended: " + reason);
        }, () =>
        {
            // Called when the decoder loses sync; it asks the phone for a keyframe over the
            // control channel.
            var keyframe = new NetworkPacket(PacketType);
            keyframe.Set("keyframe", true);
            Device.SendPacket(keyframe);
        });

        // If the video receiver cannot start, nothing is marked active, no start packet is sent,
        // and the virtual camera is closed again.
        if (!client.Start())
        {
            try { vcam.Dispose(); } catch { }
            _vcam = null;
            return;
        }
        _client = client;

        // A 1 MiB receive buffer absorbs bursts of PCM datagrams while the audio thread is busy
        // writing to the output.
        var audioSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
        {
            ReceiveBufferSize = 1 << 20,
        };
        // Port 0 lets the system pick a free port; the chosen one is read back and sent to the
        // phone.
        audioSocket.Bind(new IPEndPoint(IPAddress.Any, 0));
        _audioSocket = audioSocket;

        // Built at the last known rate, 48000 until a "started" reply announces the phone's real
        // rate.
        _mic = new MicRenderer(_sampleRate);

        // Marked active before the audio thread starts, since AudioLoop exits at once while
        // _active is false.
        _active = true;
        ActiveIds[Device.Id] = 1;
        var preview = PreviewFactory(new WebcamPreviewRequest
        {
            DeviceName = Device.Name,
            OnClose = Stop,
        });
        _preview = preview;
        preview.OutputDeviceChosen += n => _mic?.SetOutputDevice(n);

        // Route the microphone to a virtual audio cable when one is present.
        int cable = MicRenderer.AutoSelectCableInput();
        // A negative index means no virtual audio cable was found, so the default output is kept.
        if (cable >= 0)
            _mic.SetOutputDevice(cable);

        new Thread(() => AudioLoop(audioSocket))
        {
            IsBackground = true,
            Name = "webcam-audio-recv",
        }.Start();

        var packet = new NetworkPacket(PacketType);
        packet.Set("start", true);
        packet.Set("videoPort", client.Port);
        // Read after Bind, when LocalEndPoint carries the system-assigned port.
        packet.Set("audioPort", ((IPEndPoint)audioSocket.LocalEndPoint!).Port);
        packet.Set("camera", camera);
        packet.Set("addresses", string.Join(",", DisplayStreamClient.Addresses()));
        Device.SendPacket(packet);

        preview.SetStatus("Waiting for the device to allow camera and mic…");
    }

    /// <summary>Ends the session and tells the device to close the camera.</summary>
    public void Stop()
    {
        if (!_active) return;
        var packet = new NetworkPacket(PacketType);
        packet.Set("stop", true);
        Device.SendPacket(packet);
        Teardown("stopped");
    }

    private void Teardown(string reason)
    {
        // Cleared first so the audio loop sees the session as over and does not log the socket
        // error caused by disposing the socket below.
        _active = false;
        ActiveIds.TryRemove(Device.Id, out _);
        try { _vcam?.Dispose(); } catch { }
        _vcam = null;
        try { _client?.Stop(); } catch { }
        _client = null;
        // Disposing the socket unblocks the ReceiveFrom in AudioLoop, which then ends.
        try { _audioSocket?.Dispose(); } catch { }
        _audioSocket = null;
        try { _mic?.Dispose(); } catch { }
        _mic = null;
        // The field is cleared before Close so callbacks that arrive during closing find no
        // preview.
        var preview = _preview;
        _preview = null;
        preview?.Close();
        Core.Logging.Log.I("Webcam", "Webcam session ended: " + reason);
    }

    public override bool OnPacketReceived(NetworkPacket packet)
    {
        if (packet.Type != PacketType) return false;

        if (packet.GetBoolean("started", false))
        {
            // The rate defaults to 48000 when the phone leaves it out; the microphone is rebuilt
            // to match.
            _sampleRate = packet.GetInt("sampleRate", 48000);
            int width = packet.GetInt("width", 0), height = packet.GetInt("height", 0);
            _mic?.SetSampleRate(_sampleRate);
            _preview?.SetStatus($"Live — {width}×{height}");
        }
        else if (packet.GetBoolean("stopped", false))
        {
            // The guard keeps a late "stopped" reply from tearing down a session already ended on
            // this side.
            if (_active) Teardown("device stopped");
        }
        else if (packet.Has("error"))
            _preview?.SetStatus("Device reports: " + packet.GetString("error", ""));

        // Every webcam packet counts as handled, including ones with none of the known keys.
        return true;
    }

    private void AudioLoop(Socket socket)
    {
        var buffer = new byte[4096];
        EndPoint anywhere = new IPEndPoint(IPAddress.Any, 0);
        while (_active)
        {
            int n;
            // Blocks until a datagram arrives; the sender's address is not checked.
            try { n = socket.ReceiveFrom(buffer, ref anywhere); }
            catch (Exception ex)
            {
                if (_active) Core.Logging.Log.I("Webcam", "audio recv ended: " + ex.Message);
                break;
            }
            _mic?.Write(buffer, n);
            _preview?.NoteAudioPeak(PeakOf(buffer, n));
        }
    }

    /// <summary>
    /// Reads little-endian signed 16-bit samples; an odd trailing byte is ignored. Bytes 0x00 0x80
    /// give -32768, reported as 32768.
    /// </summary>
    private static int PeakOf(byte[] data, int length)
    {
        int peak = 0;
        for (int i = 0; i + 1 < length; i += 2)
        {
            int s = Math.Abs((int)(short)(data[i + 1] << 8 | data[i]));
            if (s > peak) peak = s;
        }
        return peak;
    }

    public override void OnDestroy()
    {
        if (_active) Teardown("device gone");
    }
}
