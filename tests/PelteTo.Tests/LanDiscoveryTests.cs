/*
 * Exercises LAN discovery in both directions: a TestPeer either answers this PC's announcement or
 * connects to the TCP port an AnnouncementListener hears announced, and Pc.WaitForDevice waits for
 * the peer to appear in the manager's list. Later tests check that a second connection from the
 * same peer replaces only the channel, and that disposing the Pc closes links and stops listening.
 */
using System.Net.Sockets;
using PelteTo.Core.Config;
using PelteTo.Core.Devices;
using PelteTo.Core.Network;
using PelteTo.Core.Protocol;
using PelteTo.Tests.Support;

namespace PelteTo.Tests;

public class LanDiscoveryTests
{
    [Fact]
    public void AnnouncedDeviceIsConnectedOverTlsAndListed()
    {
        using var pc = new Pc();
        var peer = new TestPeer("Pixel");
        using PeerLink link = peer.LinkByAnnouncement();

        Device device = pc.WaitForDevice(peer.Id);
        Assert.Equal("Pixel", device.Name);
        Assert.Equal(DeviceType.Phone, device.Type);
        // The identity exchange carries protocol version 8 and exactly the certificate bytes the
        // peer holds.
        Assert.Equal(8, device.ProtocolVersion);
        Assert.Equal(peer.Certificates.OwnCertificate.RawData, device.Certificate!.RawData);
        Assert.True(pc.Listener.ListChanges > 0);
        // Our identity, as the peer received it, names our device id and advertises ping among its
        // incoming capabilities.
        Assert.Equal(AppConfig.DeviceId, link.OurIdentity.GetString("deviceId"));
        Assert.Contains(NetworkPacket.TypePing, link.OurIdentity.GetStringSet("incomingCapabilities")!);
        Assert.False(device.IsPaired);
        // An unpaired device gets no plugins.
        Assert.Empty(device.Plugins);
    }

    [Fact]
    public void DeviceConnectingToOurPortIsAccepted_AndRefreshAnnouncesAgain()
    {
        using var announcements = new AnnouncementListener();
        using var pc = new Pc();
        int port = announcements.Next().GetInt("tcpPort");
        // The announced TCP port must lie in 1716 to 1763 inclusive.
        Assert.InRange(port, 1716, 1763);

        var peer = new TestPeer();
        using PeerLink link = peer.LinkByConnecting(port);
        Assert.Equal(peer.Id, pc.WaitForDevice(peer.Id).Id);

        pc.Manager.Refresh();
        // Refresh has to produce a new announcement, which is the next one the listener reads.
        Assert.Equal(AppConfig.DeviceId, announcements.Next().GetString("deviceId"));
    }

    [Fact]
    public void NewConnectionResetsTheLink_AndAnUnpairedDeviceThatDropsLeavesTheList()
    {
        using var pc = new Pc();
        var peer = new TestPeer();
        PeerLink first = peer.LinkByAnnouncement();
        Device device = pc.WaitForDevice(peer.Id);
        LanLink link = device.Link!;

        using PeerLink second = peer.LinkByAnnouncement();
        // The old channel closes, but the Device keeps the same LanLink object and stays the one
        // in the manager's list.
        TestEnvironment.Until(() => first.IsClosed, "the old channel to close");
        Assert.Same(link, device.Link);
        Assert.Same(device, pc.Manager.Devices[peer.Id]);

        // When the only channel of an unpaired device drops, the device leaves the list.
        second.Dispose();
        TestEnvironment.Until(() => !pc.Manager.Devices.ContainsKey(peer.Id), "the device to leave the list");
    }

    [Fact]
    public void StopEndsTheLinksAndTheListening()
    {
        // A Pc that was never started must still dispose cleanly.
        new Pc(start: false).Dispose();

        using var announcements = new AnnouncementListener();
        var pc = new Pc();
        int port = announcements.Next().GetInt("tcpPort");
        var peer = new TestPeer();
        using PeerLink link = peer.LinkByAnnouncement();
        Device device = pc.WaitForDevice(peer.Id);

        pc.Dispose();
        TestEnvironment.Until(() => link.IsClosed, "the link to close");
        Assert.False(device.IsReachable);
        // After dispose the port no longer accepts, so connecting throws SocketException.
        Assert.Throws<SocketException>(() => peer.LinkByConnecting(port));
    }
}
