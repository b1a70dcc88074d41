/*
 * Exercises the pairing handshake between a Pc and a TestPeer, acting as the device by sending and
 * expecting pair packets on the PeerLink. Each test links the peer by announcement and waits for
 * our side to list it as a Device. It then requests, accepts, cancels or unpairs from one side and
 * checks the other side's packet, the Device's PairState, the stored config record and the stored
 * certificate. Verification keys are checked against a key computed from both certificates and the
 * pair packet's timestamp, so both sides must derive the same key.
 */
using PelteTo.Core.Config;
using PelteTo.Core.Devices;
using PelteTo.Core.Plugins;
using PelteTo.Core.Protocol;
using PelteTo.Core.Security;
using PelteTo.Security;
using PelteTo.Tests.Support;

namespace PelteTo.Tests;

public class PairingTests
{
    /// <summary>
    /// Links a fresh peer to a fresh Pc and blocks until our side has a Device for it; the caller
    /// owns the Pc and the link, which is why each test disposes both with using.
    /// </summary>
    private static (Pc Pc, TestPeer Peer, PeerLink Link, Device Device) Linked()
    {
        var pc = new Pc();
        var peer = new TestPeer();
        PeerLink link = peer.LinkByAnnouncement();
        return (pc, peer, link, pc.WaitForDevice(peer.Id));
    }

    /// <summary>
    /// Computes the key as the peer would, from its own certificate, the certificate its channel
    /// received from us and the timestamp; for the same timestamp device.VerificationKey() must
    /// equal it.
    /// </summary>
    private static string DeviceSideKey(TestPeer peer, PeerLink link, long timestamp) =>
        PairingHandler.GetVerificationKey(peer.Certificates.OwnCertificate, link.Channel.Peer.Certificate, timestamp);

    [Fact]
    public void WeRequestAndTheDeviceAccepts()
    {
        var (pc, peer, link, device) = Linked();
        using (pc) using (link)
        {
            device.RequestPairing();
            // Our request goes out as a pair packet with pair=true and a timestamp, and that
            // timestamp is what the expected key is built from.
            NetworkPacket request = link.Expect(NetworkPacket.PacketTypePair);
            Assert.True(request.GetBoolean("pair"));
            Assert.Equal(PairState.Requested, device.PairState);
            Assert.Equal(DeviceSideKey(peer, link, request.GetLong("timestamp")), device.VerificationKey());

            // The device accepts with pair=true; completion is asynchronous, so the test polls
            // until the device is paired and its plugins have loaded.
            link.Send(NetworkPacket.PacketTypePair, p => p.Set("pair", true));
            TestEnvironment.Until(() => device.IsPaired && device.Plugins.Count > 0, "pairing");
            // Pairing persists "paired"="true" in the device's properties and stores the peer's
            // certificate byte for byte.
            JavaProperties record = AppConfig.DeviceProps(peer.Id);
            Assert.Equal("true", record.Get("paired"));
            Assert.Equal(peer.Certificates.OwnCertificate.RawData, pc.Manager.Certificates.GetDeviceCertificate(peer.Id)!.RawData);
            Assert.Contains(device.Plugins, p => p is PingPlugin);
        }
    }

    [Fact]
    public void TheDeviceRequestsAndWeAccept()
    {
        var (pc, peer, link, device) = Linked();
        using (pc) using (link)
        {
            // A device-initiated request carries its own Unix-seconds timestamp, which our side
            // must use when deriving the key.
            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            link.Send(NetworkPacket.PacketTypePair, p => { p.Set("pair", true); p.Set("timestamp", timestamp); });
            TestEnvironment.Until(() => pc.Listener.PairRequests.Contains(device), "the pair request");
            Assert.Equal(PairState.RequestedByPeer, device.PairState);
            Assert.Equal(DeviceSideKey(peer, link, timestamp), device.VerificationKey());

            // Accepting sends pair=true back and marks the device paired at once; IsPaired is
            // asserted without waiting.
            device.AcceptPairing();
            Assert.True(link.Expect(NetworkPacket.PacketTypePair).GetBoolean("pair"));
            Assert.True(device.IsPaired);
        }
    }

    [Fact]
    public void EitherSideCancels()
    {
        var (pc, peer, link, device) = Linked();
        using (pc) using (link)
        {
            link.Send(NetworkPacket.PacketTypePair, p => { p.Set("pair", true); p.Set("timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds()); });
            TestEnvironment.Until(() => pc.Listener.PairRequests.Contains(device), "the pair request");
            device.CancelPairing();
            // The default of true makes a missing pair field fail the assertion, so the cancel
            // must send pair=false explicitly.
            Assert.False(link.Expect(NetworkPacket.PacketTypePair).GetBoolean("pair", true));
            Assert.Contains(pc.Listener.PairingFailures, f => f.Error == "Cancelled");

            device.RequestPairing();
            link.Expect(NetworkPacket.PacketTypePair);
            // The device refuses our request: it is reported as "Cancelled by the other device",
            // the state returns to NotPaired and no certificate is stored.
            link.Send(NetworkPacket.PacketTypePair, p => p.Set("pair", false));
            TestEnvironment.Until(() => pc.Listener.PairingFailures.Any(f => f.Error == "Cancelled by the other device"), "the refusal");
            Assert.Equal(PairState.NotPaired, device.PairState);
            Assert.False(pc.Manager.Certificates.IsCertificateStored(peer.Id));
        }
    }

    [Fact]
    public void UnpairFromEitherSide()
    {
        using var pc = new Pc();
        var peer = new TestPeer();
        var (device, link) = pc.Pair(peer);
        using (link)
        {
            // Unpairing from our side sends pair=false, removes the "paired" key and unloads every
            // plugin.
            device.Unpair();
            Assert.False(link.Expect(NetworkPacket.PacketTypePair).GetBoolean("pair", true));
            Assert.Null(AppConfig.DeviceProps(peer.Id).Get("paired"));
            Assert.Empty(device.Plugins);
        }

        (device, link) = pc.Pair(peer);
        using (link)
        {
            // Unpairing from the device's side is a pair=false packet on a paired link; it clears
            // IsPaired and deletes the stored certificate.
            link.Send(NetworkPacket.PacketTypePair, p => p.Set("pair", false));
            TestEnvironment.Until(() => !device.IsPaired, "the unpair");
            Assert.False(pc.Manager.Certificates.IsCertificateStored(peer.Id));
        }
    }

    [Fact]
    public void PairedDeviceIsRememberedAcrossARestart_AndAnotherCertificateIsRefused()
    {
        var peer = new TestPeer("Tablet");
        // The first Pc pairs and is disposed; the second one reads the same config, so it must
        // know the device as paired, unreachable and named "Tablet".
        using (var first = new Pc())
            first.Pair(peer).Link.Dispose();

        using var pc = new Pc();
        Device device = pc.Manager.Devices[peer.Id];
        Assert.True(device.IsPaired);
        Assert.False(device.IsReachable);
        Assert.Equal("Tablet", device.Name);

        // A peer with the same id but its own certificate must fail to link, and the stored device
        // stays unreachable.
        var impostor = new TestPeer("Tablet", peer.Id);
        Assert.ThrowsAny<Exception>(() => impostor.LinkByAnnouncement().Dispose());
        Assert.False(device.IsReachable);

        using PeerLink link = peer.LinkByAnnouncement();
        // The genuine peer relinks and is trusted from the stored certificate without pairing
        // again, so its plugins load.
        TestEnvironment.Until(() => device.IsReachable && device.Plugins.Count > 0, "the trusted link");
        Assert.True(device.IsPaired);
    }
}
