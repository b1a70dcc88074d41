/*
 * Runs a RelayServer on a loopback port for each test and points AppConfig at it, undoing that in
 * Dispose. Each device is first paired over the LAN and that link dropped, then reconnected
 * through the relay in one of two ways: our Pc dials a peer that registered, or the peer dials us
 * with a proof built by TestRelay.PairAuth from its identity and our certificate. The tests check
 * that only the right proof is taken, that shares use relay channels instead of a port, and that
 * the relay policy settings filter clipboard, notifications and input. They also check that keys
 * pass only during a display session and that turning the relay off makes it report us offline.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using PelteTo.Core.Config;
using PelteTo.Core.Devices;
using PelteTo.Core.Plugins;
using PelteTo.Core.Protocol;
using PelteTo.Core.Win32;
using PelteTo.Stubs.Relay;
using PelteTo.Tests.Support;

namespace PelteTo.Tests;

/// <summary>The relay stand-in runs on loopback; the test device is paired over the LAN first, then leaves it.</summary>
public sealed class RelayTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, which is read back through _relay.Port.
    /// </summary>
    private readonly RelayServer _relay = new(IPAddress.Loopback, 0);

    /// <summary>
    /// xUnit builds a new instance per test, so every test gets its own relay and these settings,
    /// and Dispose reverses both.
    /// </summary>
    public RelayTests()
    {
        AppConfig.RelayHost = "127.0.0.1:" + _relay.Port;
        AppConfig.RelayEnabled = true;
    }

    public void Dispose()
    {
        AppConfig.RelayEnabled = false;
        AppConfig.RelayHost = "";
        _relay.Dispose();
    }

    private static Pc Online()
    {
        var pc = new Pc();
        // Returns only once the Manager reports it has registered with the relay.
        TestEnvironment.Until(() => pc.Manager.IsRelayOnline, "registration with the relay");
        return pc;
    }

    /// <summary>Pairs over the LAN, then drops that link; returns our record of the device and our certificate.</summary>
    private static Device PairedOffLan(Pc pc, TestPeer peer)
    {
        var (device, link) = pc.Pair(peer);
        link.Dispose();
        // Waits until our side has noticed the drop, so any later reachability comes from the
        // relay.
        TestEnvironment.Until(() => !device.IsReachable, "the LAN link to drop");
        return device;
    }

    /// <summary>
    /// Our own id, which dials to us must name as deviceId.
    /// </summary>
    private static string PcId => AppConfig.DeviceId;

    /// <summary>The device dials us through the relay with the right proof.</summary>
    private static PeerLink DialIn(Pc pc, TestPeer peer, Device device)
    {
        // The relay answers the dial with "ok" on the same socket, which then becomes the pipe the
        // peer's link runs on.
        Socket pipe = TestRelay.Command("dial", ("deviceId", PcId), ("from", peer.Id),
            ("auth", TestRelay.PairAuth(peer, pc.Manager.Certificates.OwnCertificate)));
        Assert.Equal("ok", TestRelay.Read(pipe)["cmd"]?.GetValue<string>());
        PeerLink link = peer.Connected(pipe);
        TestEnvironment.Until(() => device.IsReachable && device.Plugins.Count > 0, "the relayed link");
        return link;
    }

    /// <summary>True once a connection to the relay that the relay closed first has been closed by us too: the relay's
    /// end is in TIME_WAIT, and none of ours waits in CLOSE_WAIT (/proc/net/tcp gives states and ports in hex).</summary>
    private bool RefusedDialClosed()
    {
        // Formats the relay port as four hex digits after a colon: port 40000 becomes ":9C40".
        string port = ":" + _relay.Port.ToString("X4");
        // The header row is skipped; each row splits into fields where index 1 is the local
        // address, 2 the remote address and 3 the state.
        var rows = File.ReadLines("/proc/net/tcp").Skip(1).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToList();
        // The first test matches sockets whose local port is the relay's; the second matches
        // sockets whose remote port is the relay's, that is, our side.
        return rows.Any(f => f[1].EndsWith(port) && f[3] == "06") && !rows.Any(f => f[2].EndsWith(port) && f[3] == "08");
    }

    [Fact]
    public void WeRegisterAndDialAPairedDeviceWhoseIdSortsAbove_AndCloseADialThatFindsItOffline()
    {
        using Pc pc = Online();
        // Both peers get ids starting with "zz", because the test expects our side to dial them
        // rather than wait for them.
        var peer = new TestPeer(id: "zz" + Guid.NewGuid().ToString("N"));
        Device device = PairedOffLan(pc, peer);
        // A second paired device that never registers; our dial to it is refused, which is checked
        // at the end.
        PairedOffLan(pc, new TestPeer(id: "zz" + Guid.NewGuid().ToString("N")));
        using Socket control = TestRelay.Command("register", ("deviceId", peer.Id));
        // The peer registers on a control socket; our Pc's dial then arrives there as "incoming"
        // with our id, the proof and a token.
        Assert.Equal("registered", TestRelay.Read(control)["cmd"]?.GetValue<string>());

        // Waits up to 40,000 ms, since our side dials only on its next round.
        JsonObject incoming = TestRelay.Read(control, 40_000);
        Assert.Equal("incoming", incoming["cmd"]?.GetValue<string>());
        Assert.Equal(PcId, incoming["from"]?.GetValue<string>());
        Assert.Equal(TestRelay.PairAuth(peer, pc.Manager.Certificates.OwnCertificate), incoming["auth"]?.GetValue<string>());
        // Accepting the token on a new socket yields the pipe that carries the relayed link.
        Socket pipe = TestRelay.Command("accept", ("token", incoming["token"]!.GetValue<string>()));
        Assert.Equal("ok", TestRelay.Read(pipe)["cmd"]?.GetValue<string>());
        using PeerLink link = peer.Accept(pipe);

        TestEnvironment.Until(() => device.IsReachable && device.Plugins.Count > 0, "the relayed link");
        // IsRelayed confirms the link came through the relay and not over the LAN.
        Assert.True(pc.Manager.IsRelayed(peer.Id));
        device.Plugins.OfType<PingPlugin>().Single().SendPing();
        link.Expect(NetworkPacket.TypePing);
        // The same round dialed the other device, which never registered, and the relay refused it.
        TestEnvironment.Until(RefusedDialClosed, "the refused dial's socket to close");
    }

    [Fact]
    public void AnIncomingDialIsTakenOnlyWithTheRightPairingProof()
    {
        using Pc pc = Online();
        var peer = new TestPeer();
        Device device = PairedOffLan(pc, peer);

        using Socket forged = TestRelay.Command("dial", ("deviceId", PcId), ("from", peer.Id), ("auth", new string('0', 64)));
        // A dial with a forged proof gets no answer; the read fails within 2000 ms and the device
        // stays unreachable.
        Assert.ThrowsAny<IOException>(() => TestRelay.Read(forged, 2000));
        Assert.False(device.IsReachable);

        using PeerLink link = DialIn(pc, peer, device);
        // With the right proof the device becomes reachable and the link is marked as relayed.
        Assert.True(pc.Manager.IsRelayed(peer.Id));
        link.Send(NetworkPacket.TypePing, p => p.Set("message", "over the relay"));
        TestEnvironment.Until(() => pc.Listener.Notifications.Any(n => n.Text == "over the relay"), "the ping");
    }

    [Fact]
    public void FilesTravelThroughRelayChannelsBothWays()
    {
        using Pc pc = Online();
        var peer = new TestPeer("Pixel");
        Device device = PairedOffLan(pc, peer);
        using PeerLink link = DialIn(pc, peer, device);

        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "out.bin");
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(150_000));
        device.Plugins.OfType<SharePlugin>().Single().SendFiles([path]);
        NetworkPacket offered = link.Expect(NetworkPacket.TypeShareRequest);
        // Over the relay the offer carries no "port" in its transfer info, so the payload is
        // fetched through a relay channel.
        Assert.False(offered.PayloadTransferInfo.ContainsKey("port"));
        Assert.Equal(File.ReadAllBytes(path), link.FetchPayload(offered));

        string name = Guid.NewGuid().ToString("N") + ".bin";
        byte[] data = RandomNumberGenerator.GetBytes(120_000);
        var share = new NetworkPacket(NetworkPacket.TypeShareRequest);
        share.Set("filename", name);
        // The peer sends the payload through the relay as well, and the file must land in
        // Downloads byte for byte.
        link.SendWithPayload(share, data, viaRelay: true);
        TestEnvironment.Until(() => pc.Listener.Notifications.Contains(("Pixel", "File received", name)), "the file");
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(NativeShell.DownloadsDirectory(), name)));
    }

    [Fact]
    public void RelayPolicyDropsClipboardNotificationsAndInputUnlessAllowed()
    {
        using Pc pc = Online();
        var lanPeer = new TestPeer();
        // A device kept linked over the LAN shows that the policy applies only to relayed links:
        // the same mousepad request still goes out over the LAN.
        var (lanDevice, lanLink) = pc.Pair(lanPeer);
        var peer = new TestPeer("Pixel");
        Device device = PairedOffLan(pc, peer);
        using PeerLink link = DialIn(pc, peer, device);
        var mousepad = new NetworkPacket("kdeconnect.mousepad.request");
        // A ping is never filtered, so once it is seen, everything sent before it has been handled.
        void Barrier(string id)
        {
            link.Send(NetworkPacket.TypePing, p => p.Set("message", id));
            TestEnvironment.Until(() => pc.Listener.Notifications.Any(n => n.Text == id), "the barrier ping");
        }
        using (lanLink)
        {
            try
            {
                // With the policy at its defaults the relayed notification and clipboard packets
                // must have no effect.
                link.Send(NetworkPacket.TypeNotification, p => p.Set("title", "Blocked"));
                link.Send(NetworkPacket.TypeClipboard, p => p.Set("content", "blocked clip"));
                Barrier("first");
                Assert.DoesNotContain(pc.Listener.Notifications, n => n.Title == "Blocked");
                Assert.NotEqual("blocked clip", TestClipboard.Instance.GetText());
                // SendPacket reports false when the relay policy blocks an outgoing input packet.
                Assert.False(device.SendPacket(mousepad));
                Assert.True(lanDevice.SendPacket(mousepad));
                lanLink.Expect(mousepad.Type);

                // Allowing all three kinds lets the same packets through in both directions.
                AppConfig.RelayAllowNotifications = true;
                AppConfig.RelayAllowClipboard = true;
                AppConfig.RelayAllowRemoteInput = true;
                link.Send(NetworkPacket.TypeNotification, p => p.Set("title", "Allowed"));
                link.Send(NetworkPacket.TypeClipboard, p => p.Set("content", "allowed clip"));
                Barrier("second");
                Assert.Contains(pc.Listener.Notifications, n => n.Title == "Allowed");
                Assert.Equal("allowed clip", TestClipboard.Instance.GetText());
                Assert.True(device.SendPacket(mousepad));
                link.Expect(mousepad.Type);
            }
            finally
            {
                // These settings are static, so they are reset even if an assertion failed.
                AppConfig.RelayAllowNotifications = false;
                AppConfig.RelayAllowClipboard = false;
                AppConfig.RelayAllowRemoteInput = false;
            }
        }
    }

    [Fact]
    public void OverTheRelay_KeysPassOnlyWhileADisplaySessionWithTheDeviceRuns()
    {
        using Pc pc = Online();
        var peer = new TestPeer("Pixel");
        Device device = PairedOffLan(pc, peer);
        using PeerLink link = DialIn(pc, peer, device);
        var keys = new System.Collections.Concurrent.BlockingCollection<NetworkPacket>();
        // Routes desktop key packets for this device into the collection, so the test can see
        // which keys got through.
        MousepadPlugin.DesktopRoutes[device.Id] = keys.Add;
        try
        {
            link.Send(MousepadPlugin.TypeRequest, p => p.Set("key", "x"));
            // Without a display session the key must not reach the route within 1000 ms.
            Assert.False(keys.TryTake(out _, 1000));

            // Once TestViewer.View has started a session with the device, a key must arrive within
            // 5000 ms.
            var (viewing, _, _) = TestViewer.View(device, link);
            link.Send(MousepadPlugin.TypeRequest, p => p.Set("key", "y"));
            Assert.True(keys.TryTake(out NetworkPacket? key, 5000));
            Assert.Equal("y", key.GetString("key"));
            // The session is stopped, and the finally block removes the route so later tests start
            // with none.
            viewing.Stop();
        }
        finally { MousepadPlugin.DesktopRoutes.TryRemove(device.Id, out _); }
    }

    [Fact]
    public void TurningTheRelayOffLeavesIt()
    {
        using Pc pc = Online();
        AppConfig.RelayEnabled = false;
        // After RestartRelay we are offline at once, but the relay may take longer to drop us, so
        // dials are retried until it replies "offline".
        pc.Manager.RestartRelay();
        Assert.False(pc.Manager.IsRelayOnline);
        TestEnvironment.Until(() =>
        {
            using Socket dial = TestRelay.Command("dial", ("deviceId", PcId), ("from", "someone"), ("auth", "x"));
            return TestRelay.Read(dial)["reason"]?.GetValue<string>() == "offline";
        }, "the relay to forget us");
    }
}
