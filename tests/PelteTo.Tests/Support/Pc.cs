/*
 * Builds the PC side for tests. One certificate store feeds the TLS factory, the device manager,
 * pairing and relay auth, and a RecordingListener captures the manager's callbacks. Pair takes a
 * TestPeer from its announcement to a paired device with plugins. Dispose stops the manager.
 */
using PelteTo.Core.Config;
using PelteTo.Core.Devices;
using PelteTo.Core.Plugins;
using PelteTo.Core.Protocol;
using PelteTo.Security;

namespace PelteTo.Tests.Support;

/// <summary>The PC side, built the way the tray app builds it.</summary>
internal sealed class Pc : IDisposable
{
    public Pc(bool start = true)
    {
        var store = new CertificateStore();
        // Listener's property initializer runs before this body, so the manager receives the
        // recording listener. With start false the manager is built but not started.
        Manager = new DeviceManager(new SslChannelFactory(store), store, new PairingService(store),
            new PluginFactory(), new RelayAuthProvider(store)) { Listener = Listener };
        if (start) Manager.Start();
    }

    public DeviceManager Manager { get; }
    public RecordingListener Listener { get; } = new();

    public Device WaitForDevice(string id, Func<Device, bool>? condition = null)
    {
        Device? device = null;
        // Without a condition, the device counts once it is known and reachable.
        TestEnvironment.Until(() => Manager.Devices.TryGetValue(id, out device) && (condition?.Invoke(device) ?? device.IsReachable),
            "device " + id);
        return device!;
    }

    /// <summary>Links the peer and pairs it at our request; the peer pins our certificate as a real device would.</summary>
    public (Device Device, PeerLink Link) Pair(TestPeer peer)
    {
        PeerLink link = peer.LinkByAnnouncement();
        Device device = WaitForDevice(peer.Id);
        device.RequestPairing();
        link.Expect(NetworkPacket.PacketTypePair);
        link.Send(NetworkPacket.PacketTypePair, p => p.Set("pair", true));
        TestEnvironment.Until(() => device.IsPaired && device.Plugins.Count > 0, "pairing");
        peer.Certificates.StoreDeviceCertificate(AppConfig.DeviceId, link.Channel.Peer.Certificate);
        return (device, link);
    }

    public void Dispose() => Manager.Stop();
}
