/*
 * Pairs a fresh Pc with a TestPeer in each test and checks each plugin's effect: packets from the
 * peer must change the Device, the shared test clipboard, the Downloads folder or the listener's
 * notifications, and calls on our plugins must put the matching packets on the link. Settings in
 * AppConfig are static, so tests that switch them restore them in finally blocks before later
 * tests run. Arrival is awaited with TestEnvironment.Until; absence is checked with link.Quiet or
 * after a fixed 500 ms sleep, since there is nothing to wait for.
 */
using System.Security.Cryptography;
using PelteTo.Core.Config;
using PelteTo.Core;
using PelteTo.Core.Devices;
using PelteTo.Core.Logging;
using PelteTo.Core.Plugins;
using PelteTo.Core.Protocol;
using PelteTo.Core.Win32;
using PelteTo.Tests.Support;

namespace PelteTo.Tests;

/// <summary>Each plugin through a real paired link, from the device's side and from ours.</summary>
public class PluginTests
{
    /// <summary>
    /// All tests share this one clipboard instance, so a read sees whatever the last write, from
    /// any test, left there.
    /// </summary>
    private static readonly TestClipboard Clipboard = TestClipboard.Instance;

    [Fact]
    public void BatteryOfTheDeviceIsShown()
    {
        using var pc = new Pc();
        var (device, link) = pc.Pair(new TestPeer());
        using (link)
        {
            // Snapshots the listener's change count, so the battery update can be shown to raise
            // at least one more.
            int changes = pc.Listener.ListChanges;
            link.Send(NetworkPacket.TypeBattery, p => { p.Set("currentCharge", 42); p.Set("isCharging", true); });
            TestEnvironment.Until(() => device.BatteryLevel == 42, "the battery level");
            Assert.True(device.BatteryCharging);
            Assert.True(pc.Listener.ListChanges > changes);
        }
    }

    [Fact]
    public void ClipboardOfTheDeviceIsTaken_UnlessAutoReceiveIsOff_AndIsNotEchoedBack()
    {
        using var pc = new Pc();
        var (_, link) = pc.Pair(new TestPeer());
        using (link)
        {
            link.Send(NetworkPacket.TypeClipboard, p => p.Set("content", "from the phone"));
            TestEnvironment.Until(() => Clipboard.GetText() == "from the phone", "the clipboard");
            // Writing it raised Changed, and the plugin must not send the device its own text.
            Assert.True(link.Quiet(NetworkPacket.TypeClipboard));

            // With auto-receive off the packet is dropped; that cannot be awaited, so after a
            // fixed 500 ms the clipboard must still hold the earlier text.
            AppConfig.ClipboardAutoReceive = false;
            try
            {
                link.Send(NetworkPacket.TypeClipboard, p => p.Set("content", "ignored"));
                Thread.Sleep(500);
                Assert.Equal("from the phone", Clipboard.GetText());
            }
            finally { AppConfig.ClipboardAutoReceive = true; }
        }
    }

    [Fact]
    public void OurClipboardIsSentWhileAutoSendIsOn_AndSendNowSendsOnce()
    {
        using var pc = new Pc();
        var (device, link) = pc.Pair(new TestPeer());
        using (link)
        {
            // A Guid makes the text differ from anything earlier, so the change is seen and, with
            // auto-send on, sent to the device.
            Clipboard.SetText("copied here " + Guid.NewGuid());
            Assert.Equal(Clipboard.GetText(), link.Expect(NetworkPacket.TypeClipboard).GetString("content"));

            AppConfig.ClipboardAutoSend = false;
            try
            {
                Clipboard.SetText("kept here");
                // With auto-send off a local copy sends nothing, while SendNow sends the current
                // text once; the second Quiet check shows it is not repeated.
                Assert.True(link.Quiet(NetworkPacket.TypeClipboard));
                Assert.True(ClipboardPlugin.SendNow(device, Clipboard));
                Assert.Equal("kept here", link.Expect(NetworkPacket.TypeClipboard).GetString("content"));
                Assert.True(link.Quiet(NetworkPacket.TypeClipboard));
            }
            finally { AppConfig.ClipboardAutoSend = true; }
        }
    }

    [Fact]
    public void FindMyDeviceRingsBothWays()
    {
        using var pc = new Pc();
        var (device, link) = pc.Pair(new TestPeer("Pixel"));
        using (link)
        {
            device.Plugins.OfType<FindMyPhonePlugin>().Single().RingDevice();
            link.Expect(NetworkPacket.TypeFindMyPhone);

            // A find-my-phone packet with no body shows a "Find my PC" notification under the
            // device's name; its text is not checked.
            link.Send(NetworkPacket.TypeFindMyPhone);
            TestEnvironment.Until(() => pc.Listener.Notifications.Any(n => n is ("Pixel", "Find my PC", _)), "the notification");
        }
    }

    [Fact]
    public void NotificationsOfTheDeviceAreShown_ButNotCancelledOrSilentOnes()
    {
        using var pc = new Pc();
        var (_, link) = pc.Pair(new TestPeer("Pixel"));
        using (link)
        {
            // The cancelled and silent notifications go out before the mail one, so once the mail
            // notification appears the test treats the earlier two as already handled.
            link.Send(NetworkPacket.TypeNotification, p => { p.Set("title", "Cancelled"); p.Set("isCancel", true); });
            link.Send(NetworkPacket.TypeNotification, p => { p.Set("title", "Silent"); p.Set("silent", true); });
            link.Send(NetworkPacket.TypeNotification, p => { p.Set("title", "Mail"); p.Set("text", "You have mail"); });
            TestEnvironment.Until(() => pc.Listener.Notifications.Contains(("Pixel", "Mail", "You have mail")), "the notification");
            Assert.DoesNotContain(pc.Listener.Notifications, n => n.Title is "Cancelled" or "Silent");
        }
    }

    [Fact]
    public void FileFromTheDeviceLandsInDownloadsUnderAFreeName()
    {
        using var pc = new Pc();
        var (_, link) = pc.Pair(new TestPeer("Pixel"));
        using (link)
        {
            string downloads = NativeShell.DownloadsDirectory();
            Directory.CreateDirectory(downloads);
            string name = Guid.NewGuid().ToString("N") + ".jpg";
            // A file of the same name is created first, so the incoming one must take a free name:
            // with "abc.jpg" present it lands as "abc (1).jpg".
            File.WriteAllText(Path.Combine(downloads, name), "already here");
            // 300,000 random bytes, compared byte for byte with the saved file.
            byte[] data = new byte[300_000];
            Random.Shared.NextBytes(data);

            var share = new NetworkPacket(NetworkPacket.TypeShareRequest);
            share.Set("filename", name);
            link.SendWithPayload(share, data);

            string expected = Path.GetFileNameWithoutExtension(name) + " (1).jpg";
            TestEnvironment.Until(() => pc.Listener.Notifications.Contains(("Pixel", "File received", expected)), "the file");
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(downloads, expected)));

            // A sender that closes short of the size it announced leaves no file and no "received".
            string cut = Guid.NewGuid().ToString("N") + ".jpg";
            var shortShare = new NetworkPacket(NetworkPacket.TypeShareRequest);
            shortShare.Set("filename", cut);
            // Only 100,000 of the 300,000 announced bytes are sent before the sender closes.
            link.SendWithPayload(shortShare, data, sentBytes: 100_000);
            TestEnvironment.Until(() =>
            {
                bool failed = false;
                // The activity log is read by posting to the UI thread; the poll repeats until an
                // entry reports the failed receive.
                UiThread.Post(() => failed = ActivityLog.Entries.Any(e => e.Text == $"Receiving {cut} from Pixel failed"));
                return failed;
            }, "the failed receive");
            Assert.False(File.Exists(Path.Combine(downloads, cut)));
            Assert.DoesNotContain(("Pixel", "File received", cut), pc.Listener.Notifications);
        }
    }

    [Fact]
    public void SentFilesAreFetchedByTheDeviceByteForByte()
    {
        using var pc = new Pc();
        var (device, link) = pc.Pair(new TestPeer());
        using (link)
        {
            // Two files of 200,000 and 10 random bytes are written to a fresh temp directory and
            // shared together.
            string dir = Directory.CreateTempSubdirectory().FullName;
            var files = new[] { ("a.bin", 200_000), ("b.txt", 10) }
                .Select(f => { string path = Path.Combine(dir, f.Item1); File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(f.Item2)); return path; })
                .ToList();

            device.Plugins.OfType<SharePlugin>().Single().SendFiles(files);
            foreach (string path in files)
            {
                // The test expects one share request per file in list order, and FetchPayload
                // pulls the announced bytes so they can be compared with the file on disk.
                NetworkPacket packet = link.Expect(NetworkPacket.TypeShareRequest);
                Assert.Equal(Path.GetFileName(path), packet.GetString("filename"));
                Assert.Equal(File.ReadAllBytes(path), link.FetchPayload(packet));
            }
        }
    }

    [Fact]
    public void ATurnedOffPluginIsRemovedAndItsPacketsAreNotHandled()
    {
        using var pc = new Pc();
        var (device, link) = pc.Pair(new TestPeer("Pixel"));
        using (link)
        {
            // Disabling "ping" and reloading removes the plugin; a ping is then ignored, which is
            // checked after a fixed 500 ms.
            AppConfig.SetPluginDisabled(device.Id, "ping", true);
            device.ReloadPluginsFromSettings();
            Assert.DoesNotContain(device.Plugins, p => p is PingPlugin);
            link.Send(NetworkPacket.TypePing, p => p.Set("message", "unheard"));
            Thread.Sleep(500);
            Assert.DoesNotContain(pc.Listener.Notifications, n => n.Text == "unheard");

            // Re-enabling and reloading brings the plugin back, so the next ping shows.
            AppConfig.SetPluginDisabled(device.Id, "ping", false);
            device.ReloadPluginsFromSettings();
            link.Send(NetworkPacket.TypePing, p => p.Set("message", "heard"));
            TestEnvironment.Until(() => pc.Listener.Notifications.Any(n => n.Text == "heard"), "the ping");
        }
    }

    [Fact]
    public void AnUnpairedDeviceGetsNoPluginsAndOnlyPairingPackets()
    {
        using var pc = new Pc();
        var peer = new TestPeer();
        using PeerLink link = peer.LinkByAnnouncement();
        // The peer is linked but never paired: the ping must be dropped, the pair request is the
        // only thing the listener records, and no plugins load.
        Device device = pc.WaitForDevice(peer.Id);
        link.Send(NetworkPacket.TypePing, p => p.Set("message", "dropped"));
        // The pair request follows the ping, so once it is recorded the earlier ping has had its
        // chance to be handled.
        link.Send(NetworkPacket.PacketTypePair, p => { p.Set("pair", true); p.Set("timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds()); });
        TestEnvironment.Until(() => pc.Listener.PairRequests.Contains(device), "the pair request");
        Assert.Empty(device.Plugins);
        Assert.Empty(pc.Listener.Notifications);
    }
}
