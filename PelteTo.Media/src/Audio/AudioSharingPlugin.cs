using System.Net;
using System.Net.Sockets;
using NAudio.Wave;
using PelteTo.Core.Devices;
using PelteTo.Core.Logging;
using PelteTo.Core.Plugins;
using PelteTo.Core.Protocol;

namespace PelteTo.Media.Audio;

/// <summary>
/// Plays this PC's sound on the device: the webcam's audio path turned round.
///
/// kdeconnect.audiosharing.request, device → PC: {start:true, port} stream to that UDP port; {stop:true} stop.
/// kdeconnect.audiosharing, PC → device: {started:true, sampleRate, channels}; {stopped:true}; {error}.
/// Audio: what this PC plays (WASAPI loopback), as interleaved 16-bit little-endian PCM datagrams.
/// </summary>
public sealed class AudioSharingPlugin : DevicePlugin
{
    private const string Tag = "AudioSharing";
    public const string TypeAudio = "kdeconnect.audiosharing", TypeRequest = "kdeconnect.audiosharing.request";
    private const int MaxDatagram = 1400;

    private readonly object _lock = new();
    private WasapiLoopbackCapture? _capture;
    private Socket? _socket;

    public AudioSharingPlugin(Device device, DeviceManager manager) : base(device, manager) { }

    public override bool OnPacketReceived(NetworkPacket packet)
    {
        if (packet.Type != TypeRequest) return false;
        // Start wins when both flags are set. A start always answers, with "started" or an error,
        // but a stop answers only if something ran.
        if (packet.GetBoolean("start")) Start(packet.GetInt("port"));
        else if (packet.GetBoolean("stop") && Stop()) Reply(p => p.Set("stopped", true));
        return true;
    }

    private void Start(int port)
    {
        // A repeated start replaces the running stream without sending "stopped".
        Stop();
        try
        {
            if (!IPAddress.TryParse(Device.Link?.PeerAddress, out var address)) throw new IOException("the device has no address");
            // The socket is IPv4 only, so an IPv4-mapped peer address is converted.
            var target = new IPEndPoint(address.MapToIPv4(), port);
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            var capture = new WasapiLoopbackCapture();
            WaveFormat format = capture.WaveFormat;
            // ToPcm16 treats 32-bit samples as float; other depths are refused.
            if (format.BitsPerSample is not (16 or 32))
            {
                capture.Dispose();
                socket.Dispose();
                throw new NotSupportedException($"the sound output's format ({format}) cannot be shared");
            }
            // The callback holds the socket and format itself rather than the fields. After Stop
            // it meets a disposed socket, which Send ignores. Frame bytes after conversion: stereo
            // float with BlockAlign 8 gives 8 × 16 / 32 = 4.
            capture.DataAvailable += (_, e) => Send(socket, target, ToPcm16(e.Buffer, e.BytesRecorded, format.BitsPerSample), format.BlockAlign * 16 / format.BitsPerSample);
            // Raised on the capture's own thread, which disposing the capture would wait for.
            capture.RecordingStopped += (_, e) => Task.Run(() =>
            {
                // Only a stop with an error is reported here; Stop returning false means an
                // explicit stop already cleaned up.
                if (e.Exception != null && Stop())
                {
                    Log.W(Tag, "Capture stopped: " + e.Exception.Message);
                    Reply(p => p.Set("stopped", true));
                }
            });
            // Published before StartRecording so that a failure there is cleaned up by the Stop in
            // the catch.
            lock (_lock) (_capture, _socket) = (capture, socket);
            capture.StartRecording();
            Reply(p =>
            {
                p.Set("started", true);
                p.Set("sampleRate", format.SampleRate);
                p.Set("channels", format.Channels);
            });
            Log.I(Tag, $"Sharing this PC's sound with {Device.Name} at {target} ({format.SampleRate} Hz, {format.Channels} channels)");
            ActivityLog.Record("Sharing this PC's sound with " + Device.Name, ActivityKind.Neutral);
        }
        catch (Exception e)
        {
            Stop();
            Log.W(Tag, "Cannot share the sound: " + e.Message);
            Reply(p => p.Set("error", "Cannot capture this PC's sound: " + e.Message));
        }
    }

    /// <summary>The shared mix is 32-bit float (or already 16-bit); the device plays 16-bit PCM.</summary>
    private static byte[] ToPcm16(byte[] buffer, int count, int bitsPerSample)
    {
        if (bitsPerSample == 16) return buffer.AsSpan(0, count).ToArray();
        // Each 4-byte float becomes a 2-byte sample, halving the size.
        var pcm = new byte[count / 2];
        // A trailing partial sample is dropped.
        for (int i = 0; i + 3 < count; i += 4)
        {
            // Clamping saturates loud samples instead of wrapping; 0.5f gives 16383.
            short sample = (short)(Math.Clamp(BitConverter.ToSingle(buffer, i), -1f, 1f) * short.MaxValue);
            BitConverter.TryWriteBytes(pcm.AsSpan(i / 2), sample);
        }
        return pcm;
    }

    /// <summary>Splits into datagrams of whole sample frames, so a lost one never shifts the channels.</summary>
    private static void Send(Socket socket, IPEndPoint target, byte[] pcm, int frameBytes)
    {
        // Rounded down to whole frames: 4-byte frames give 1400, 6-byte frames 1398.
        int size = MaxDatagram / frameBytes * frameBytes;
        try
        {
            for (int offset = 0; offset < pcm.Length; offset += size)
                socket.SendTo(pcm.AsSpan(offset, Math.Min(size, pcm.Length - offset)), target);
        }
        catch (ObjectDisposedException) { }
        catch (SocketException e) { Log.W(Tag, "Send failed: " + e.Message); }
    }

    /// <summary>Stops capturing; false when nothing ran.</summary>
    private bool Stop()
    {
        WasapiLoopbackCapture? capture;
        Socket? socket;
        // Taking and clearing the fields under the lock means only one caller disposes a given
        // capture and socket.
        lock (_lock)
        {
            (capture, socket) = (_capture, _socket);
            (_capture, _socket) = (null, null);
        }
        if (capture == null && socket == null) return false;
        // Errors from stopping are ignored so that disposal still happens.
        try { capture?.StopRecording(); } catch { }
        capture?.Dispose();
        socket?.Dispose();
        Log.I(Tag, "Stopped sharing the sound with " + Device.Name);
        return true;
    }

    private void Reply(Action<NetworkPacket> fill)
    {
        var packet = new NetworkPacket(TypeAudio);
        fill(packet);
        Device.SendPacket(packet);
    }

    public override void OnDestroy()
    {
        // The device is told only if sharing was running.
        if (Stop()) Reply(p => p.Set("stopped", true));
    }
}
