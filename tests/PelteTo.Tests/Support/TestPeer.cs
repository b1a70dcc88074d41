using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using PelteTo.Core.Config;
using PelteTo.Core.Protocol;
using PelteTo.Core.Security;
using PelteTo.Security;

namespace PelteTo.Tests.Support;

/// <summary>Plays a KDE Connect device (protocol 8) at the socket level, with its own certificate.</summary>
internal sealed class TestPeer
{
    public TestPeer(string name = "Test phone", string? id = null)
    {
        Id = id ?? Guid.NewGuid().ToString("N");
        Name = name;
        Certificates = new TestCertificates(Id);
        Tls = new SslChannelFactory(Certificates);
    }

    public string Id { get; }
    public string Name { get; }
    public TestCertificates Certificates { get; }
    public SslChannelFactory Tls { get; }

    public NetworkPacket Identity(int tcpPort = 0)
    {
        var identity = new NetworkPacket(NetworkPacket.PacketTypeIdentity);
        identity.Set("deviceId", Id);
        identity.Set("deviceName", Name);
        identity.Set("deviceType", "phone");
        identity.Set("protocolVersion", 8);
        identity.Set("incomingCapabilities", new[] { "kdeconnect.ping", "kdeconnect.mousepad.request", "kdeconnect.sftp.request" });
        identity.Set("outgoingCapabilities", new[] { "kdeconnect.ping" });
        if (tcpPort > 0) identity.Set("tcpPort", tcpPort);
        return identity;
    }

    /// <summary>Announces itself over UDP (to the PC's wildcard listener) and takes the connection the PC makes.</summary>
    public PeerLink LinkByAnnouncement()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using (var udp = new UdpClient())
            udp.Send(Identity(((IPEndPoint)listener.LocalEndpoint).Port).SerializeToUtf8(), new IPEndPoint(IPAddress.Parse("127.0.0.2"), 1716));
        return Accept(listener.AcceptSocketAsync().WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult());
    }

    /// <summary>The PC opened this connection (or relay pipe): its identity comes first, and it is the TLS server.</summary>
    public PeerLink Accept(Socket socket)
    {
        NetworkPacket? plain = NetworkPacket.TryUnserialize(LineIo.ReadSingleLine(socket, new NetworkStream(socket, false)));
        Assert.Equal(NetworkPacket.PacketTypeIdentity, plain?.Type);
        return Secure(socket, TlsRole.Client);
    }

    /// <summary>Connects to the PC's TCP port, sends its identity in plain text and acts as the TLS server.</summary>
    public PeerLink LinkByConnecting(int port)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Connect(IPAddress.Loopback, port);
        return Connected(socket);
    }

    /// <summary>This side opened the connection (or relay pipe): it sends its identity and is the TLS server.</summary>
    public PeerLink Connected(Socket socket)
    {
        socket.Send(Identity().SerializeToUtf8());
        return Secure(socket, TlsRole.Server);
    }

    private PeerLink Secure(Socket socket, TlsRole role)
    {
        string pcId = AppConfig.DeviceId;
        SecureChannel channel = Tls.Upgrade(socket, pcId, isDeviceTrusted: Certificates.IsCertificateStored(pcId), role);
        channel.Stream.Write(Identity().SerializeToUtf8());
        NetworkPacket ours = NetworkPacket.TryUnserialize(LineIo.ReadSingleLine(socket, channel.Stream))!;
        return new PeerLink(channel, ours, Tls);
    }
}

/// <summary>The device's end of a link: what it receives is queued for the test to expect.</summary>
internal sealed class PeerLink : IDisposable
{
    private readonly BlockingCollection<NetworkPacket> _received = new();
    private readonly object _sendLock = new();
    private readonly SslChannelFactory _tls;

    public PeerLink(SecureChannel channel, NetworkPacket ourIdentity, SslChannelFactory tls)
    {
        Channel = channel;
        OurIdentity = ourIdentity;
        _tls = tls;
        new Thread(Read) { IsBackground = true, Name = "test-peer-read" }.Start();
    }

    public SecureChannel Channel { get; }
    /// <summary>The identity the PC sent inside TLS.</summary>
    public NetworkPacket OurIdentity { get; }
    public bool IsClosed => _received.IsAddingCompleted;

    private void Read()
    {
        try
        {
            using var reader = new StreamReader(Channel.Stream, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            while (reader.ReadLine() is { } line)
            {
                if (NetworkPacket.TryUnserialize(line) is { } packet) _received.Add(packet);
            }
        }
        catch { }
        finally { _received.CompleteAdding(); }
    }

    public void Send(NetworkPacket packet)
    {
        lock (_sendLock)
        {
            Channel.Stream.Write(packet.SerializeToUtf8());
            Channel.Stream.Flush();
        }
    }

    public void Send(string type, Action<NetworkPacket>? fill = null)
    {
        var packet = new NetworkPacket(type);
        fill?.Invoke(packet);
        Send(packet);
    }

    /// <summary>Sends the packet with its payload served over TLS as a device does: from a port of its own, or
    /// through a relay channel. With <paramref name="sentBytes"/> it closes after that many, short of the size it announced.</summary>
    public void SendWithPayload(NetworkPacket packet, byte[] data, bool viaRelay = false, int? sentBytes = null)
    {
        packet.Payload = new Payload(data);
        Func<Socket> open;
        if (viaRelay)
        {
            string token = Guid.NewGuid().ToString("N");
            packet.PayloadTransferInfo = new System.Text.Json.Nodes.JsonObject { ["relayChannel"] = token };
            open = () => TestRelay.Channel(token);
        }
        else
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            packet.PayloadTransferInfo = new System.Text.Json.Nodes.JsonObject { ["port"] = ((IPEndPoint)listener.LocalEndpoint).Port };
            open = () => { using (listener.Server) return listener.AcceptSocket(); };
        }
        Task.Run(() =>
        {
            using Socket socket = open();
            using SecureChannel channel = _tls.Upgrade(socket, AppConfig.DeviceId, isDeviceTrusted: true, TlsRole.Server);
            channel.Stream.Write(data, 0, sentBytes ?? data.Length);
        });
        Send(packet);
    }

    /// <summary>Fetches the payload the PC offers with this packet, from its port or its relay channel, as the TLS client.</summary>
    public byte[] FetchPayload(NetworkPacket packet)
    {
        Socket socket;
        if (packet.PayloadTransferInfo["relayChannel"]?.GetValue<string>() is { } token)
            socket = TestRelay.Channel(token);
        else
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Loopback, packet.PayloadTransferInfo["port"]!.GetValue<int>());
        }
        using SecureChannel channel = _tls.Upgrade(socket, AppConfig.DeviceId, isDeviceTrusted: true, TlsRole.Client);
        var data = new byte[packet.PayloadSize];
        channel.Stream.ReadExactly(data);
        return data;
    }

    /// <summary>The next packet of that type; others that come first are skipped.</summary>
    public NetworkPacket Expect(string type, int timeoutMs = 10_000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            int left = (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds);
            if (!_received.TryTake(out NetworkPacket? packet, left))
                throw new TimeoutException($"No {type} within {timeoutMs} ms" + (IsClosed ? " (link closed)" : ""));
            if (packet.Type == type) return packet;
        }
    }

    /// <summary>True when no packet of that type comes within the time.</summary>
    public bool Quiet(string type, int timeoutMs = 1500)
    {
        try { Expect(type, timeoutMs); return false; }
        catch (TimeoutException) { return true; }
    }

    public void Dispose() => Channel.Dispose();
}

/// <summary>Binds 127.0.0.1:1716 beside the PC's wildcard socket, so the PC's announcements to loopback land here.</summary>
internal sealed class AnnouncementListener : IDisposable
{
    private readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

    public AnnouncementListener()
    {
        _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _socket.Bind(new IPEndPoint(IPAddress.Loopback, 1716));
        _socket.ReceiveTimeout = 10_000;
    }

    public NetworkPacket Next()
    {
        var buffer = new byte[64 * 1024];
        int length = _socket.Receive(buffer);
        return NetworkPacket.TryUnserialize(Encoding.UTF8.GetString(buffer, 0, length))!;
    }

    public void Dispose() => _socket.Dispose();
}
