/*
 * Pairs a TestPeer with an in-process Pc and drives this PC's host-side plugins over the PeerLink.
 * Keys go through MousepadPlugin.DesktopRoutes, cursor packets go to a TestViewer, and display and
 * audio-sharing sessions are started by the peer's requests. DesktopRoutes, the plugin-disabled
 * setting and RemoteDisplayPlugin.AnySessionActive are static, so tests restore what they change
 * in finally blocks or wait for sessions to end before returning.
 */
using System.Collections.Concurrent;
using PelteTo.Core.Config;
using PelteTo.Core.Plugins;
using PelteTo.Core.Protocol;
using PelteTo.Media.Audio;
using PelteTo.Media.Host;
using PelteTo.Tests.Support;

namespace PelteTo.Tests;

/// <summary>This PC as the host: the device views it, types into it or takes its sound. Here there is no screen to
/// capture and no sound to take, so the sessions end through their failure paths.</summary>
public class HostTests
{
    /// <summary>
    /// The packet a viewing device sends to ask this PC to host: desktop mode, 1280x720 h264, a
    /// port and a loopback address, and a cursor drawn by the client. Each call asks for a new
    /// session.
    /// </summary>
    private static void Ready(PeerLink link) => link.Send(RemoteDisplayPlugin.TypeDisplay, p =>
    {
        p.Set("ready", true);
        p.Set("mode", "desktop");
        p.Set("width", 1280);
        p.Set("height", 720);
        p.Set("codec", "h264");
        p.Set("port", 40000);
        p.Set("addresses", ["127.0.0.1"]);
        p.Set("clientCursor", true);
    });

    [Fact]
    public void TheDevicesKeysReachItsDesktopRoute_AndNothingTakesThemWithTheToggleOff()
    {
        using var pc = new Pc();
        var (device, link) = pc.Pair(new TestPeer());
        var keys = new BlockingCollection<NetworkPacket>();
        // The route for this device id makes keys reaching the mousepad plugin land in the
        // collection instead of on a desktop.
        MousepadPlugin.DesktopRoutes[device.Id] = keys.Add;
        using (link)
        {
            try
            {
                link.Send(MousepadPlugin.TypeRequest, p => { p.Set("key", "c"); p.Set("ctrl", true); });
                Assert.True(keys.TryTake(out NetworkPacket? key, 5000));
                // Ctrl+C arrives within 5 s; super reads as false because it was never set.
                Assert.Equal(("c", true, false), (key.GetString("key"), key.GetBoolean("ctrl"), key.GetBoolean("super")));

                // Disabling mousepad for this device and reloading removes the plugin, so the
                // special key sent next must not reach the route within a second.
                AppConfig.SetPluginDisabled(device.Id, "mousepad", true);
                device.ReloadPluginsFromSettings();
                link.Send(MousepadPlugin.TypeRequest, p => p.Set("specialKey", 12));
                Assert.False(keys.TryTake(out _, 1000));
            }
            finally
            {
                // Re-enables the plugin and drops the route even if an assert failed, since both
                // are shared with later tests.
                AppConfig.SetPluginDisabled(device.Id, "mousepad", false);
                MousepadPlugin.DesktopRoutes.TryRemove(device.Id, out _);
            }
        }
    }

    [Fact]
    public void WhileWeViewTheDevice_ItsCursorReachesTheViewer()
    {
        using var pc = new Pc();
        var (device, link) = pc.Pair(new TestPeer());
        using (link)
        {
            var (client, viewer, _) = TestViewer.View(device, link);
            // Only the passage of the bytes through base64 is checked, so any content serves.
            byte[] picture = [137, 80, 78, 71, 1, 2, 3];
            link.Send(RemoteDisplayPlugin.TypeDisplay, p =>
            {
                p.Set("cursor", true);
                p.Set("png", Convert.ToBase64String(picture));
                p.Set("hotX", 3);
                p.Set("hotY", 5);
                p.Set("visible", true);
            });
            // The cursor arrives asynchronously; once the queue is non-empty, Single also checks
            // that exactly one cursor came.
            TestEnvironment.Until(() => !viewer.Cursors.IsEmpty, "the cursor");
            var cursor = viewer.Cursors.Single();
            Assert.Equal(picture, cursor.Png);
            Assert.Equal((3, 5, true), (cursor.HotX, cursor.HotY, cursor.Visible));
            client.Stop();
        }
    }

    [Fact]
    public void HostingHere_EndsWithReadyFalseAndItsReason_AndTheViewerOrTheDeviceGoingEndsASession()
    {
        using var pc = new Pc();
        var (_, link) = pc.Pair(new TestPeer());
        using (link)
        {
            // Without a screen the capture fails, so the host answers within 15 s with ready false
            // and a reason, and the session ends.
            Ready(link);
            NetworkPacket end = link.Expect(RemoteDisplayPlugin.TypeDisplay, 15_000);
            Assert.False(end.GetBoolean("ready", true));
            Assert.StartsWith("could not start the capture", end.GetString("reason"));
            TestEnvironment.Until(() => !RemoteDisplayPlugin.AnySessionActive, "the session to end");

            // The capture first waits a second for the desktop host service, so the session is still starting.
            Ready(link);
            TestEnvironment.Until(() => RemoteDisplayPlugin.AnySessionActive, "a session");
            // The viewer's own ready false ends the session; the quiet check then requires that
            // the host does not answer that stop with a display packet of its own.
            link.Send(RemoteDisplayPlugin.TypeDisplay, p => { p.Set("ready", false); p.Set("reason", "stopped"); });
            TestEnvironment.Until(() => !RemoteDisplayPlugin.AnySessionActive, "the viewer's stop");
            Assert.True(link.Quiet(RemoteDisplayPlugin.TypeDisplay, 2500));

            // This third session is left running, so leaving the using block and disposing the
            // link is what has to end it.
            Ready(link);
            TestEnvironment.Until(() => RemoteDisplayPlugin.AnySessionActive, "a session");
        }
        TestEnvironment.Until(() => !RemoteDisplayPlugin.AnySessionActive, "the device going away");
    }

    [Fact]
    public void AudioSharingHereAnswersWithAnError_AndLeavesNothingRunning()
    {
        using var pc = new Pc();
        var (_, link) = pc.Pair(new TestPeer());
        using (link)
        {
            // With no sound to take, the start request is answered by an audio packet that carries
            // an error.
            link.Send(AudioSharingPlugin.TypeRequest, p => { p.Set("start", true); p.Set("port", 40001); });
            Assert.True(link.Expect(AudioSharingPlugin.TypeAudio).Has("error"));
            // A stop finds nothing to stop, so nothing answers it.
            link.Send(AudioSharingPlugin.TypeRequest, p => p.Set("stop", true));
            Assert.True(link.Quiet(AudioSharingPlugin.TypeAudio));
        }
    }
}
