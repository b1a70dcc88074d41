using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using PelteTo.Core.Config;
using PelteTo.Core.Devices;
using PelteTo.Core.Logging;
using PelteTo.Core.Protocol;
using PelteTo.Core.Security;

namespace PelteTo.Core.Network;

/// <summary>
/// KDE Connect on the LAN. We announce ourselves with an identity packet on UDP 1716 and listen there for the
/// announcements of others, and we listen for TCP connections on the first free port from 1716. Either way the two
/// sides swap identities, then talk TLS: the side that opened the TCP connection is the TLS server. Each device has
/// one <see cref="LanLink"/>; a new connection replaces the channel of the old one.
/// </summary>
public sealed class LanLinkProvider
{
    private const int UdpPort = 1716;
    private const int MinTcpPort = 1716;
    /// <summary>1764 is the direct-video listener's.</summary>
    private const int MaxTcpPort = 1763;
    private const int ProtocolVersion = 8;
    // Device ids name files in the settings folder, so only plain ids are taken.
    private static readonly Regex ValidDeviceId = new("^[A-Za-z0-9_-]{1,64}$");

    private readonly DeviceManager _manager;
    private readonly ISecureChannelFactory _channels;
    private readonly ICertificateStore _certificates;
    private readonly Dictionary<string, LanLink> _links = new();
    /// <summary>Devices whose current link came through the internet relay.</summary>
    private readonly HashSet<string> _relayed = new();
    private readonly string _ownId = AppConfig.DeviceId;
    private volatile bool _running;
    private Socket? _udp;
    private Socket? _tcp;
    private int _tcpPort;

    public LanLinkProvider(DeviceManager manager, ISecureChannelFactory channels, ICertificateStore certificates)
    {
        _manager = manager;
        _channels = channels;
        _certificates = certificates;
    }

    public void Start()
    {
        _running = true;
        _tcp = OpenServerSocketOnFreePort(MinTcpPort);
        _tcpPort = ((IPEndPoint)_tcp.LocalEndPoint!).Port;
        _udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { EnableBroadcast = true };
        // Shared, as other KDE Connect hosts share it, so another program on this PC may listen for devices too.
        _udp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _udp.Bind(new IPEndPoint(IPAddress.Any, UdpPort));
        new Thread(AcceptLoop) { IsBackground = true, Name = "lan-accept" }.Start();
        new Thread(DiscoveryLoop) { IsBackground = true, Name = "lan-discovery" }.Start();
        Log.I("LanLinkProvider", $"Listening on TCP {_tcpPort} and UDP {UdpPort}");
        Announce();
    }

    public void Stop()
    {
        LanLink[] links;
        lock (_links)
        {
            _running = false;
            links = _links.Values.ToArray();
            _links.Clear();
            _relayed.Clear();
        }
        try { _udp?.Dispose(); } catch { }
        try { _tcp?.Dispose(); } catch { }
        foreach (LanLink link in links) link.Disconnect();
    }

    /// <summary>Announces us again and drops links whose socket died without the reader noticing.</summary>
    public void Refresh()
    {
        Announce();
        LanLink[] links;
        lock (_links) links = _links.Values.ToArray();
        foreach (LanLink link in links)
        {
            if (!link.IsHealthy) link.Disconnect();
        }
    }

    /// <summary>Called by the link's reader when its current channel ends.</summary>
    public void OnConnectionLost(LanLink link)
    {
        lock (_links)
        {
            // After Stop the manager reports the devices itself.
            if (!_running) return;
            if (_links.TryGetValue(link.DeviceId, out LanLink? current) && current == link)
            {
                _links.Remove(link.DeviceId);
                _relayed.Remove(link.DeviceId);
            }
        }
        _manager.OnLinkLost(link);
    }

    public bool IsRelayed(string deviceId)
    {
        lock (_links) return _relayed.Contains(deviceId);
    }

    /// <summary>A relay pipe we dialled to a paired device: we act as the side that connected.</summary>
    public void RelayDial(Socket socket, string targetDeviceId) =>
        // Only the id is known before TLS; the device's identity arrives inside it.
        Opened(socket, targetDeviceId, null, relayed: true);

    /// <summary>A relay pipe a device dialled to us: we act as the side that accepted.</summary>
    public void RelayAccept(Socket socket) => Accepted(socket, relayed: true);

    /// <summary>A listening TCP socket on the first free port from <paramref name="minPort"/> up to 1763.</summary>
    public static Socket OpenServerSocketOnFreePort(int minPort)
    {
        for (int port = minPort; port <= MaxTcpPort; port++)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Bind(new IPEndPoint(IPAddress.Any, port));
                socket.Listen();
                return socket;
            }
            catch (SocketException)
            {
                socket.Dispose();
            }
        }
        throw new IOException($"No free TCP port from {minPort} to {MaxTcpPort}");
    }

    private void Announce()
    {
        try
        {
            _udp?.SendTo(OwnIdentity().SerializeToUtf8(), new IPEndPoint(IPAddress.Parse(AppConfig.DiscoveryAddress), UdpPort));
        }
        catch (Exception e)
        {
            Log.W("LanLinkProvider", "Announcing failed: " + e.Message);
        }
    }

    private NetworkPacket OwnIdentity()
    {
        var identity = new NetworkPacket(NetworkPacket.PacketTypeIdentity);
        identity.Set("deviceId", _ownId);
        identity.Set("deviceName", AppConfig.DeviceName);
        identity.Set("deviceType", DeviceType.Desktop.ToProtocolString());
        identity.Set("protocolVersion", ProtocolVersion);
        identity.Set("incomingCapabilities", _manager.PluginFactory.AllIncomingCapabilities);
        identity.Set("outgoingCapabilities", _manager.PluginFactory.AllOutgoingCapabilities);
        identity.Set("tcpPort", _tcpPort);
        return identity;
    }

    /// <summary>The id in another device's identity packet; null for anything else, our own echo included.</summary>
    private string? OtherDeviceId(NetworkPacket? identity)
    {
        if (identity?.Type != NetworkPacket.PacketTypeIdentity) return null;
        string id = identity.GetString("deviceId");
        return id != _ownId && ValidDeviceId.IsMatch(id) ? id : null;
    }

    private void DiscoveryLoop()
    {
        var buffer = new byte[64 * 1024];
        while (_running)
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int length;
            try { length = _udp!.ReceiveFrom(buffer, ref from); }
            catch (ObjectDisposedException) { return; }
            // Windows reports an earlier send that found no listener here; that is no reason to stop listening.
            catch (SocketException) { continue; }
            NetworkPacket? identity = NetworkPacket.TryUnserialize(Encoding.UTF8.GetString(buffer, 0, length));
            string? id = OtherDeviceId(identity);
            int port = identity?.GetInt("tcpPort", -1) ?? -1;
            if (id == null || port is < 1 or > 65535) continue;
            IPAddress address = ((IPEndPoint)from).Address;
            new Thread(() => Connect(address, port, identity!)) { IsBackground = true, Name = "lan-connect" }.Start();
        }
    }

    /// <summary>We connect to a device that announced itself.</summary>
    private void Connect(IPAddress address, int port, NetworkPacket identity)
    {
        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            socket.ConnectAsync(new IPEndPoint(address, port)).WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();
            socket.NoDelay = true;
        }
        catch (Exception e)
        {
            Log.W("LanLinkProvider", $"Connecting to {address}:{port} failed: {e.Message}");
            socket.Dispose();
            return;
        }
        Opened(socket, identity.GetString("deviceId"), identity, relayed: false);
    }

    /// <summary>This side opened the connection (or relay pipe): it sends its identity and takes the TLS server role.</summary>
    private void Opened(Socket socket, string id, NetworkPacket? identity, bool relayed)
    {
        try
        {
            using (var plain = new NetworkStream(socket, ownsSocket: false))
                plain.Write(OwnIdentity().SerializeToUtf8());
            Secure(socket, id, identity, TlsRole.Server, relayed);
        }
        catch (Exception e)
        {
            Log.W("LanLinkProvider", $"Linking with {id} failed: {e.Message}");
            socket.Dispose();
        }
    }

    private void AcceptLoop()
    {
        while (_running)
        {
            Socket socket;
            try { socket = _tcp!.Accept(); }
            catch (Exception) when (!_running) { return; }
            catch (SocketException) { continue; }
            new Thread(() => Accepted(socket, relayed: false)) { IsBackground = true, Name = "lan-accepted" }.Start();
        }
    }

    /// <summary>A device connected to us: its identity comes first, in plain text, and we take the TLS client role.</summary>
    private void Accepted(Socket socket, bool relayed)
    {
        try
        {
            socket.NoDelay = true;
            NetworkPacket? identity;
            using (var plain = new NetworkStream(socket, ownsSocket: false))
                identity = NetworkPacket.TryUnserialize(LineIo.ReadSingleLine(socket, plain));
            if (OtherDeviceId(identity) == null) throw new IOException("the first line is not another device's identity");
            Secure(socket, identity!.GetString("deviceId"), identity, TlsRole.Client, relayed);
        }
        catch (Exception e)
        {
            Log.W("LanLinkProvider", $"Incoming connection from {socket.RemoteEndPoint} refused: {e.Message}");
            socket.Dispose();
        }
    }

    /// <summary>TLS, pinned to the stored certificate when the device is paired; protocol 8 then repeats the identities
    /// inside TLS, and only that copy is believed; so does a device we know only by id. Over the relay only paired
    /// devices are taken.</summary>
    private void Secure(Socket socket, string id, NetworkPacket? identity, TlsRole role, bool relayed)
    {
        SecureChannel channel = _channels.Upgrade(socket, id, isDeviceTrusted: relayed || _certificates.IsCertificateStored(id), role);
        try
        {
            if (identity == null || identity.GetInt("protocolVersion", 7) >= 8)
            {
                channel.Stream.Write(OwnIdentity().SerializeToUtf8());
                channel.Stream.Flush();
                identity = NetworkPacket.TryUnserialize(LineIo.ReadSingleLine(socket, channel.Stream))!;
                if (OtherDeviceId(identity) != id) throw new IOException("the identity inside TLS names another device");
            }
            AddLink(channel, DeviceInfo.FromIdentity(identity, channel.Peer.Certificate), relayed);
        }
        catch
        {
            channel.Dispose();
            throw;
        }
    }

    private void AddLink(SecureChannel channel, DeviceInfo info, bool relayed)
    {
        LanLink link;
        lock (_links)
        {
            if (!_running)
            {
                channel.Dispose();
                return;
            }
            if (_links.TryGetValue(info.Id, out LanLink? existing))
            {
                existing.Reset(channel, info);
                link = existing;
            }
            else
            {
                link = new LanLink(info, this, _channels, channel);
                _links[info.Id] = link;
            }
            if (relayed) _relayed.Add(info.Id);
            else _relayed.Remove(info.Id);
        }
        Log.I("LanLinkProvider", $"Linked with {info.Name} ({info.Id}), protocol {info.ProtocolVersion}{(relayed ? ", relayed" : "")}");
        _manager.OnLinkConnected(link);
    }
}
