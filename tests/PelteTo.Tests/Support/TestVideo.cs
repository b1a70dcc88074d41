using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using PelteTo.Core.Devices;
using PelteTo.Core.Protocol;
using PelteTo.Media.Encode;
using PelteTo.Media.Plugins;
using PelteTo.Media.Viewer;
using PelteTo.Media.Webcam;

namespace PelteTo.Tests.Support;

/// <summary>What a device streams: ffmpeg's test pattern, encoded and split into access units by the project's own parser.</summary>
internal static class TestVideo
{
    public const int Width = 320, Height = 240;
    private static readonly ConcurrentDictionary<string, List<(byte[] Data, bool Keyframe)>> Encoded = new();

    /// <summary>30 frames at 30 fps with a keyframe every 10; sliced, each h264 picture comes as several slices, as the host's x264 sends it.</summary>
    public static List<(byte[] Data, bool Keyframe)> Frames(string codec, bool sliced = false) => Encoded.GetOrAdd(sliced ? codec + " sliced" : codec, key =>
    {
        var startInfo = new ProcessStartInfo("ffmpeg") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in (codec == "hevc"
            ? "-f lavfi -i testsrc=size=320x240:rate=30 -frames:v 30 -pix_fmt yuv420p -c:v libx265 -x265-params log-level=error:keyint=10:min-keyint=10:bframes=0:scenecut=0 -f hevc pipe:1"
            : "-f lavfi -i testsrc=size=320x240:rate=30 -frames:v 30 -pix_fmt yuv420p -c:v libx264 -g 10 -bf 0 -sc_threshold 0 " + (sliced ? "-tune zerolatency -x264-params sliced-threads=1 -threads 4 " : "") + "-f h264 pipe:1").Split(' '))
            startInfo.ArgumentList.Add(arg);
        using var ffmpeg = Process.Start(startInfo)!;
        _ = ffmpeg.StandardError.ReadToEndAsync();
        var annexB = new MemoryStream();
        ffmpeg.StandardOutput.BaseStream.CopyTo(annexB);
        ffmpeg.WaitForExit();
        var frames = new List<(byte[], bool)>();
        var parser = new AnnexBParser(codec == "hevc", (data, keyframe) => frames.Add((data, keyframe)));
        // A trailing start code lets the parser emit the last picture too.
        byte[] bytes = [.. annexB.ToArray(), 0, 0, 0, 1];
        parser.Feed(bytes, bytes.Length);
        Assert.True(sliced ? frames.Count > 30 : frames.Count == 30, $"{frames.Count} access units");
        return frames;
    });

    /// <summary>Sends frames at about the frame rate, as a device would.</summary>
    public static void Send(Action<byte[], bool> send, IEnumerable<(byte[] Data, bool Keyframe)> frames)
    {
        foreach (var (data, keyframe) in frames)
        {
            send(data, keyframe);
            Thread.Sleep(33);
        }
    }
}

/// <summary>Forwards UDP datagrams to the PC's port, losing the ones the test names.</summary>
internal sealed class LossyUdpPath : IDisposable
{
    private readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private int _forwarded;

    public LossyUdpPath(int targetPort)
    {
        _socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        var target = new IPEndPoint(IPAddress.Loopback, targetPort);
        new Thread(() =>
        {
            var buffer = new byte[65536];
            try
            {
                while (true)
                {
                    int n = _socket.Receive(buffer);
                    if (Interlocked.Increment(ref _forwarded) != LoseDatagram) _socket.SendTo(buffer.AsSpan(0, n), target);
                }
            }
            catch { }
        }) { IsBackground = true }.Start();
    }

    public int Port => ((IPEndPoint)_socket.LocalEndPoint!).Port;
    public int Forwarded => Volatile.Read(ref _forwarded);
    /// <summary>The 1-based number of the datagram to lose.</summary>
    public volatile int LoseDatagram;

    public void Dispose() => _socket.Dispose();
}

/// <summary>Stands in for the viewer window only.</summary>
internal sealed class TestViewer : IRemoteDesktopViewer
{
    /// <summary>Starts viewing the device through its plugin, as the control center does; returns the request it sent.</summary>
    public static (RemoteDesktopClientPlugin Plugin, TestViewer Viewer, NetworkPacket Ask) View(Device device, PeerLink link, string codec = "h264")
    {
        var viewer = new TestViewer();
        RemoteDesktopClientPlugin.ViewerFactory = _ => viewer;
        var plugin = device.Plugins.OfType<RemoteDesktopClientPlugin>().Single();
        plugin.CodecPref = codec;
        plugin.Start();
        return (plugin, viewer, link.Expect("kdeconnect.remotedisplay"));
    }

    public ConcurrentQueue<(int Width, int Height)> Frames { get; } = new();
    public ConcurrentQueue<(byte[] Png, int HotX, int HotY, bool Visible)> Cursors { get; } = new();
    public volatile bool Closed;

    public void Open(int width, int height) { }
    public void OpenConnecting() { }
    public void Render(byte[] bgra, int width, int height)
    {
        Assert.Equal(width * height * 4, bgra.Length);
        Frames.Enqueue((width, height));
    }
    public void ShowStatus(string text) { }
    public void SetRemoteCursor(byte[] png, int hotX, int hotY, bool visible) => Cursors.Enqueue((png, hotX, hotY, visible));
    public void Close() => Closed = true;
}

/// <summary>Stands in for the webcam window only.</summary>
internal sealed class TestPreview : IWebcamPreview
{
    public ConcurrentQueue<(int Width, int Height)> Frames { get; } = new();
    public ConcurrentQueue<int> Peaks { get; } = new();
    public volatile string Status = "";
    public volatile bool Closed;

    public event Action<int>? OutputDeviceChosen { add { } remove { } }
    public void SubmitFrame(byte[] bgra, int width, int height) => Frames.Enqueue((width, height));
    public void SetStatus(string text) => Status = text;
    public void SetDeviceStatus(string text) { }
    public void NoteAudioPeak(int peak) => Peaks.Enqueue(peak);
    public void Close() => Closed = true;
}
