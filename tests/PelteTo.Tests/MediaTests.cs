/*
 * Plays the device's side of screen viewing and the webcam. TestViewer.View makes this PC ask the
 * paired TestPeer to share its screen and returns the plugin, a viewer that collects decoded
 * frames, and the ready answer. The test then feeds the answer's port with TestVideo access units,
 * through StreamDisplayStreamer over TCP or UdpDisplayStreamer over UDP. Other cases cover
 * datagram loss through a LossyUdpPath, random bytes, the timing of the no-video watch, and the
 * webcam plugin with a TestPreview.
 */
using System.Net;
using System.Net.Sockets;
using PelteTo.Core.Protocol;
using PelteTo.Media.Plugins;
using PelteTo.Media.Transport;
using PelteTo.Media.Webcam;
using PelteTo.Tests.Support;

namespace PelteTo.Tests;

/// <summary>A device's screen and camera, streamed by the test device with the project's own streamers and decoded here.</summary>
public class MediaTests
{
    /// <summary>
    /// The packet type on which the peer receives the viewer's answers and requests, read straight
    /// from the link.
    /// </summary>
    private const string RemoteDisplay = "kdeconnect.remotedisplay";

    /// <summary>
    /// A plain IPv4 TCP connection to loopback on the port named in the ready answer.
    /// </summary>
    private static Socket Dial(int port)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Connect(IPAddress.Loopback, port);
        return socket;
    }

    /// <summary>
    /// Waits for at least count decoded frames, then requires every collected frame to have
    /// TestVideo's width and height.
    /// </summary>
    private static void UntilFrames(System.Collections.Concurrent.ConcurrentQueue<(int Width, int Height)> frames, int count, string what)
    {
        TestEnvironment.Until(() => frames.Count >= count, what);
        Assert.All(frames, f => Assert.Equal((TestVideo.Width, TestVideo.Height), f));
    }

    [Theory]
    [InlineData("h264")]
    [InlineData("hevc")]
    public void TheDeviceScreenIsViewedOverTcp_AndStopTellsTheDevice(string codec)
    {
        using var pc = new Pc();
        var (device, link) = pc.Pair(new TestPeer());
        using (link)
        {
            var (plugin, viewer, ask) = TestViewer.View(device, link, codec);
            Assert.True(ask.GetBoolean("ready"));
            Assert.Equal(codec, ask.GetString("codec"));
            // No screen can be asked here, so the 1280x720 floor applies.
            Assert.Equal((1280, 720), (ask.GetInt("width"), ask.GetInt("height")));
            Assert.NotNull(ask.GetArray("addresses"));
            // All frames are sent and the stream is closed before waiting; only five decoded
            // frames are then required.
            using (var streamer = new StreamDisplayStreamer(Dial(ask.GetInt("port"))))
                TestVideo.Send(streamer.SendAccessUnit, TestVideo.Frames(codec));
            UntilFrames(viewer.Frames, 5, "decoded frames");

            // Stopping from this side has to tell the device ready false, close the viewer and
            // clear the viewing state for this device id.
            plugin.Stop();
            Assert.False(link.Expect(RemoteDisplay).GetBoolean("ready", true));
            Assert.True(viewer.Closed);
            Assert.False(RemoteDesktopClientPlugin.IsViewing(device.Id));
        }
    }

    [Fact]
    public void APictureCutIntoSlices_ReachesTheViewerAsOneFrame()
    {
        using var pc = new Pc();
        var (device, link) = pc.Pair(new TestPeer());
        using (link)
        {
            var (plugin, viewer, ask) = TestViewer.View(device, link);
            var slices = TestVideo.Frames("h264", sliced: true);
            // The decoder knows the 30th picture is whole only once the next one begins. The stream stays open, as its
            // end would end the session before the last pictures are drawn.
            using var streamer = new StreamDisplayStreamer(Dial(ask.GetInt("port")));
            // Appending the first slice again starts a new picture, which marks the 30th as
            // complete.
            TestVideo.Send(streamer.SendAccessUnit, [.. slices, slices[0]]);
            UntilFrames(viewer.Frames, 30, "decoded pictures");
            // After a further half second the count must still be exactly 30, so no picture was
            // drawn as more than one frame.
            Thread.Sleep(500);
            Assert.Equal(30, viewer.Frames.Count);
            plugin.Stop();
        }
    }

    [Fact]
    public void OverUdp_ALostChunkAsksForAKeyframe_AndTheNextKeyframeDecodes()
    {
        using var pc = new Pc();
        var (device, link) = pc.Pair(new TestPeer());
        using (link)
        {
            var (plugin, viewer, ask) = TestViewer.View(device, link, "h264");
            using var path = new LossyUdpPath(ask.GetInt("port"));
            using var streamer = new UdpDisplayStreamer("127.0.0.1", path.Port);
            var frames = TestVideo.Frames("h264");

            TestVideo.Send(streamer.SendAccessUnit, frames.Take(10));
            UntilFrames(viewer.Frames, 1, "decoded frames");
            // Undamaged frames must not cause a keyframe request within 300 ms.
            Assert.True(link.Quiet(RemoteDisplay, 300));

            // The second keyframe loses its second chunk.
            Assert.True(frames[10].Keyframe && frames[10].Data.Length > 1200);
            path.LoseDatagram = path.Forwarded + 2;
            TestVideo.Send(streamer.SendAccessUnit, frames.Skip(10).Take(10));
            // The loss has to reach the device as a keyframe request.
            Assert.True(link.Expect(RemoteDisplay).GetBoolean("keyframeRequest"));
            Thread.Sleep(500);
            // The count is taken after half a second of settling, so only frames decoded from
            // index 20 onwards can satisfy the next wait.
            int before = viewer.Frames.Count;

            TestVideo.Send(streamer.SendAccessUnit, frames.Skip(20));
            UntilFrames(viewer.Frames, before + 1, "frames after the next keyframe");
            plugin.Stop();
        }
    }

    [Fact]
    public void AViewOpenedAgain_IsNotEndedByTheWatchOfTheOneClosedBefore()
    {
        using var pc = new Pc();
        var (device, link) = pc.Pair(new TestPeer());
        using (link)
        {
            // The first view's watch, waking each second, ends a view that got no video in 35 s; this one is closed
            // half a second before, between two of its wakes.
            var (plugin, _, _) = TestViewer.View(device, link);
            // 34.5 s stays just under the 35 s limit, so the first watch has not yet fired when
            // this view is closed.
            Thread.Sleep(34_500);
            plugin.Stop();
            Assert.False(link.Expect(RemoteDisplay).GetBoolean("ready", true));
            var (_, second, _) = TestViewer.View(device, link);
            // Six seconds runs past the moment the first watch would reach 35 s, so the second
            // view only survives if the old watch no longer acts on it. This test takes over 40 s.
            Thread.Sleep(6_000);
            Assert.False(second.Closed);
            plugin.Stop();
        }
    }

    [Fact]
    public void BytesThatAreNoStreamFrameAreDropped_AndAGoodStreamStillDecodes()
    {
        using var pc = new Pc();
        var (device, link) = pc.Pair(new TestPeer());
        using (link)
        {
            var (plugin, viewer, ask) = TestViewer.View(device, link, "h264");
            int port = ask.GetInt("port");
            // The same random bytes go out as a lone datagram, inside a chunk with a valid header,
            // and over a TCP connection.
            var noise = new byte[4096];
            Random.Shared.NextBytes(noise);
            using (var udp = new UdpClient())
            {
                udp.Send(noise, noise.Length, "127.0.0.1", port);
                // A well-formed chunk whose frame is no length-prefixed NAL units.
                byte[] chunk = [.. "HDSP"u8, 0, 0, 0, 0, 0, 0, 0, 1, 1, 0, 0, 0, .. noise.AsSpan(0, 100)];
                udp.Send(chunk, chunk.Length, "127.0.0.1", port);
            }
            // A TCP connection that sends only random bytes and then closes must not end the
            // session, which the IsActive check confirms.
            using (var socket = Dial(port)) socket.Send(noise);
            // The good stream stays open: its own end would end the session.
            using var streamer = new StreamDisplayStreamer(Dial(port));
            TestVideo.Send(streamer.SendAccessUnit, TestVideo.Frames("h264"));
            UntilFrames(viewer.Frames, 5, "decoded frames");
            Assert.True(plugin.IsActive);
            plugin.Stop();
        }
    }

    [Fact]
    public void TheDeviceCameraAndMicServeAsAWebcam()
    {
        using var pc = new Pc();
        var (device, link) = pc.Pair(new TestPeer());
        using (link)
        {
            var preview = new TestPreview();
            // The static factory sends frames, peaks and status to the TestPreview; it is not
            // reset afterwards.
            WebcamPlugin.PreviewFactory = _ => preview;
            var plugin = device.Plugins.OfType<WebcamPlugin>().Single();
            plugin.Start();

            // Start has to send a start packet that carries the video and audio ports.
            NetworkPacket start = link.Expect(WebcamPlugin.PacketType);
            Assert.True(start.GetBoolean("start"));
            Assert.True(WebcamPlugin.IsActiveFor(device.Id));
            using (var streamer = new UdpDisplayStreamer("127.0.0.1", start.GetInt("videoPort")))
                TestVideo.Send(streamer.SendAccessUnit, TestVideo.Frames("h264"));
            UntilFrames(preview.Frames, 5, "webcam frames");
            short[] samples = [100, -12345, 3000, 0];
            using (var udp = new UdpClient())
                udp.Send(samples.SelectMany(BitConverter.GetBytes).ToArray(), 8, "127.0.0.1", start.GetInt("audioPort"));
            TestEnvironment.Until(() => preview.Peaks.Contains(12345), "the microphone's peak");

            // The device's started, error and stopped packets become the preview's status text,
            // and stopped closes the preview and deactivates the plugin.
            link.Send(WebcamPlugin.PacketType, p => { p.Set("started", true); p.Set("width", 320); p.Set("height", 240); p.Set("sampleRate", 16000); });
            TestEnvironment.Until(() => preview.Status == "Live — 320×240", "the live status");
            link.Send(WebcamPlugin.PacketType, p => p.Set("error", "camera busy"));
            TestEnvironment.Until(() => preview.Status == "Device reports: camera busy", "the device's error");
            link.Send(WebcamPlugin.PacketType, p => p.Set("stopped", true));
            TestEnvironment.Until(() => preview.Closed, "the preview to close");
            Assert.False(plugin.IsActive);

            // After the device has stopped, Start sends a new start packet; Stop from this side
            // sends stop and clears the active state for the device.
            plugin.Start();
            Assert.True(link.Expect(WebcamPlugin.PacketType).GetBoolean("start"));
            plugin.Stop();
            Assert.True(link.Expect(WebcamPlugin.PacketType).GetBoolean("stop"));
            Assert.False(WebcamPlugin.IsActiveFor(device.Id));
        }
    }
}
