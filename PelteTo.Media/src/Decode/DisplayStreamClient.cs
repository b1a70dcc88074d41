using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using PelteTo.Core.Logging;
using PelteTo.Media.Win32;

namespace PelteTo.Media.Decode;

/// <summary>
/// Receives a device's video on one port, over TCP ("HDSU" frames, as StreamDisplayStreamer writes them) or UDP
/// ("HDSP" chunks, as UdpDisplayStreamer writes them), and decodes it to packed BGRA with an ffmpeg child process:
/// Annex-B in on stdin, PAM images out on stdout, each of which carries its own size.
/// </summary>
public sealed class DisplayStreamClient
{
    private const string Tag = "DisplayStream";
    private const int TcpHeaderSize = 12, UdpHeaderSize = 16;
    private const int MaxFrameBytes = 32 * 1024 * 1024;
    private const long KeyframeRequestIntervalMs = 500;
    private static readonly byte[] StartCode = [0, 0, 0, 1];

    private readonly string _codec;
    private readonly Action<byte[], int, int> _onFrame;
    private readonly Action<string> _onEnded;
    private readonly Action _requestKeyframe;
    private readonly object _feedLock = new();
    private Socket? _tcp, _udp, _connection;
    private Process? _decoder;
    private volatile bool _stopped;
    private long _packetsReceived, _framesDecoded;
    // Guarded by _feedLock: a decoder fed from anything but a keyframe only produces errors.
    private bool _needKeyframe = true;
    private long _lastKeyframeRequest = long.MinValue / 2;
    // Only the UDP thread touches the frame being put back together.
    private uint _frameIndex;
    private byte[]?[]? _chunks;
    private int _chunksMissing;
    private bool _frameIsKeyframe;

    public DisplayStreamClient(string codec, Action<byte[], int, int> onFrame, Action<string> onEnded, Action requestKeyframe)
    {
        _codec = codec.Equals("hevc", StringComparison.OrdinalIgnoreCase) ? "hevc" : "h264";
        _onFrame = onFrame;
        _onEnded = onEnded;
        _requestKeyframe = requestKeyframe;
    }

    /// <summary>The TCP and UDP port the device sends to.</summary>
    public int Port { get; private set; }

    public long PacketsReceived => Interlocked.Read(ref _packetsReceived);

    public long FramesDecoded => Interlocked.Read(ref _framesDecoded);

    /// <summary>Opens the port and starts the decoder; false on failure, with the reason logged.</summary>
    public bool Start()
    {
        string? ffmpeg = FfmpegLocator.Find();
        if (ffmpeg == null)
        {
            Log.E(Tag, "ffmpeg not found; the stream cannot be decoded");
            return false;
        }
        try
        {
            OpenPort();
            StartDecoder(ffmpeg);
        }
        catch (Exception e)
        {
            Log.E(Tag, "Cannot receive the stream: " + e.Message);
            Stop();
            return false;
        }
        new Thread(AcceptLoop) { IsBackground = true, Name = "stream-accept" }.Start();
        new Thread(UdpLoop) { IsBackground = true, Name = "stream-udp" }.Start();
        Log.I(Tag, $"Receiving {_codec} on port {Port}");
        return true;
    }

    /// <summary>A TCP port whose number is also free for UDP, so one number serves both transports.</summary>
    private void OpenPort()
    {
        for (int attempt = 0; ; attempt++)
        {
            var tcp = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            tcp.Bind(new IPEndPoint(IPAddress.Any, 0));
            tcp.Listen(4);
            int port = ((IPEndPoint)tcp.LocalEndPoint!).Port;
            var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveBufferSize = 4 << 20 };
            try { udp.Bind(new IPEndPoint(IPAddress.Any, port)); }
            catch (SocketException) when (attempt < 10)
            {
                tcp.Dispose();
                udp.Dispose();
                continue;
            }
            (_tcp, _udp, Port) = (tcp, udp, port);
            return;
        }
    }

    private void StartDecoder(string ffmpeg)
    {
        var startInfo = new ProcessStartInfo(ffmpeg)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        // low_delay also turns off frame threading, which would hold each picture back by several frames.
        foreach (var arg in new[] { "-hide_banner", "-loglevel", "error", "-probesize", "32", "-analyzeduration", "0",
            "-flags", "low_delay", "-f", _codec, "-i", "pipe:0",
            "-fps_mode", "passthrough", "-pix_fmt", "rgba", "-c:v", "pam", "-f", "image2pipe", "pipe:1" })
            startInfo.ArgumentList.Add(arg);
        var decoder = Process.Start(startInfo) ?? throw new IOException("ffmpeg did not start");
        _decoder = decoder;
        new Thread(() => ReadFrames(decoder)) { IsBackground = true, Name = "stream-decode" }.Start();
        new Thread(() =>
        {
            try
            {
                while (decoder.StandardError.ReadLine() is { } line)
                    if (line.Length > 0) Log.W("ffmpeg", line);
            }
            catch { }
        }) { IsBackground = true, Name = "stream-decode-log" }.Start();
    }

    private void AcceptLoop()
    {
        while (!_stopped)
        {
            Socket connection;
            try { connection = _tcp!.Accept(); }
            catch { return; }
            // The newest connection is the stream; an older one is a host that went away.
            Interlocked.Exchange(ref _connection, connection)?.Dispose();
            new Thread(() => ReadTcp(connection)) { IsBackground = true, Name = "stream-tcp" }.Start();
        }
    }

    private void ReadTcp(Socket connection)
    {
        bool delivered = false;
        try
        {
            using var stream = new NetworkStream(connection, ownsSocket: true);
            var header = new byte[TcpHeaderSize];
            while (!_stopped)
            {
                if (stream.ReadAtLeast(header, TcpHeaderSize, throwOnEndOfStream: false) < TcpHeaderSize) break;
                int length = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4)), int.MaxValue);
                if (!header.AsSpan(0, 4).SequenceEqual("HDSU"u8) || length > MaxFrameBytes)
                {
                    Log.W(Tag, "Dropped a connection that does not carry a display stream");
                    return;
                }
                var accessUnit = new byte[length];
                stream.ReadExactly(accessUnit);
                Interlocked.Increment(ref _packetsReceived);
                delivered = true;
                Feed(accessUnit, header[8] == 1);
            }
        }
        catch (Exception e) { if (!_stopped) Log.W(Tag, "Stream connection failed: " + e.Message); }
        // A stream that ends after carrying video means the device stopped sending; a newer connection is still live.
        if (delivered && !_stopped && Volatile.Read(ref _connection) == connection) _onEnded("the device closed the stream");
    }

    private void UdpLoop()
    {
        var buffer = new byte[64 * 1024];
        while (!_stopped)
        {
            int n;
            try { n = _udp!.Receive(buffer); }
            catch (SocketException) when (!_stopped) { continue; }
            catch { return; }
            if (n <= UdpHeaderSize || !buffer.AsSpan(0, 4).SequenceEqual("HDSP"u8)) continue;
            Interlocked.Increment(ref _packetsReceived);
            OnChunk(BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(4)), BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(8)),
                BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(10)), buffer[12] == 1, buffer.AsSpan(UdpHeaderSize, n - UdpHeaderSize));
        }
    }

    /// <summary>Puts a frame back together from its chunks. A chunk of a newer frame ends the current one: if it is
    /// still incomplete it is dropped, as is a frame whose chunks never came, and the decoder waits for a keyframe.</summary>
    private void OnChunk(uint frameIndex, int chunkIndex, int chunkCount, bool keyframe, ReadOnlySpan<byte> data)
    {
        if (chunkCount == 0 || chunkIndex >= chunkCount) return;
        if (_chunks == null || frameIndex != _frameIndex)
        {
            int ahead = (int)(frameIndex - _frameIndex);
            // A late chunk of a frame already given up on; a long way back is a device that restarted its count.
            if (_chunks != null && ahead is < 0 and > -64) return;
            if (_chunks != null && (_chunksMissing > 0 || ahead is > 1 or < 0)) LostSync("a frame arrived incomplete");
            (_frameIndex, _chunks, _chunksMissing, _frameIsKeyframe) = (frameIndex, new byte[chunkCount][], chunkCount, keyframe);
        }
        if (chunkCount != _chunks.Length || _chunks[chunkIndex] != null || _chunksMissing == 0) return;
        _chunks[chunkIndex] = data.ToArray();
        if (--_chunksMissing > 0) return;
        Feed(_chunks.SelectMany(c => c!).ToArray(), _frameIsKeyframe);
    }

    private void LostSync(string why)
    {
        lock (_feedLock)
        {
            if (!_needKeyframe) Log.W(Tag, "Lost sync: " + why + "; waiting for a keyframe");
            _needKeyframe = true;
        }
        RequestKeyframe();
    }

    private void RequestKeyframe()
    {
        long now = Environment.TickCount64;
        if (now - Interlocked.Read(ref _lastKeyframeRequest) < KeyframeRequestIntervalMs) return;
        Interlocked.Exchange(ref _lastKeyframeRequest, now);
        try { _requestKeyframe(); }
        catch (Exception e) { Log.W(Tag, "Keyframe request failed: " + e.Message); }
    }

    /// <summary>Turns an access unit ([BE u32 length][NAL]…) into Annex-B for the decoder.</summary>
    private void Feed(byte[] accessUnit, bool keyframe)
    {
        var annexB = new MemoryStream(accessUnit.Length + 16);
        for (int offset = 0; offset < accessUnit.Length;)
        {
            int length = offset + 4 <= accessUnit.Length ? (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(accessUnit.AsSpan(offset)), int.MaxValue) : -1;
            if (length <= 0 || length > accessUnit.Length - offset - 4)
            {
                Log.W(Tag, "Dropped a frame that is not length-prefixed NAL units");
                LostSync("a malformed frame");
                return;
            }
            annexB.Write(StartCode);
            annexB.Write(accessUnit, offset + 4, length);
            offset += 4 + length;
        }
        bool requestKeyframe = false;
        lock (_feedLock)
        {
            if (_needKeyframe && !keyframe) requestKeyframe = true;
            else
            {
                _needKeyframe = false;
                try
                {
                    var input = _decoder!.StandardInput.BaseStream;
                    annexB.WriteTo(input);
                    input.Flush();
                }
                catch (Exception e) { if (!_stopped) Log.W(Tag, "Decoder input failed: " + e.Message); }
            }
        }
        if (requestKeyframe) RequestKeyframe();
    }

    private void ReadFrames(Process decoder)
    {
        var output = decoder.StandardOutput.BaseStream;
        try
        {
            while (!_stopped && ReadPamHeader(output) is var (width, height, depth))
            {
                if (depth != 4 || width <= 0 || height <= 0) throw new InvalidDataException($"Unexpected image {width}x{height}x{depth}");
                var pixels = new byte[width * height * 4];
                output.ReadExactly(pixels);
                // PAM carries RGBA; the viewers draw BGRA.
                for (int i = 0; i < pixels.Length; i += 4) (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
                Interlocked.Increment(ref _framesDecoded);
                try { _onFrame(pixels, width, height); }
                catch (Exception e) { Log.W(Tag, "Frame consumer failed: " + e.Message); }
            }
        }
        catch (Exception e) { if (!_stopped) Log.W(Tag, "Decoder output failed: " + e.Message); }
        if (!_stopped) _onEnded("the decoder stopped");
    }

    /// <summary>Reads "P7 … ENDHDR"; null at the end of the output.</summary>
    private static (int Width, int Height, int Depth)? ReadPamHeader(Stream output)
    {
        int width = 0, height = 0, depth = 0;
        var line = new StringBuilder();
        while (true)
        {
            int b = output.ReadByte();
            if (b < 0) return null;
            if (b != '\n')
            {
                line.Append((char)b);
                continue;
            }
            string[] field = line.ToString().Split(' ', 2);
            line.Clear();
            if (field[0] == "ENDHDR") return (width, height, depth);
            if (field.Length < 2) continue;
            if (field[0] == "WIDTH") width = int.Parse(field[1]);
            else if (field[0] == "HEIGHT") height = int.Parse(field[1]);
            else if (field[0] == "DEPTH") depth = int.Parse(field[1]);
        }
    }

    /// <summary>Closes the port and the decoder; safe from any thread, more than once, and from within onEnded.</summary>
    public void Stop()
    {
        _stopped = true;
        try { _tcp?.Dispose(); } catch { }
        try { _udp?.Dispose(); } catch { }
        try { Interlocked.Exchange(ref _connection, null)?.Dispose(); } catch { }
        var decoder = Interlocked.Exchange(ref _decoder, null);
        if (decoder == null) return;
        try { decoder.Kill(true); } catch { }
        decoder.Dispose();
    }

    /// <summary>This PC's IPv4 LAN addresses, for the device to send to.</summary>
    public static IReadOnlyList<string> Addresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
            .Select(a => a.Address.ToString())
            .Distinct()
            .ToList();
}
