/*
 * Keeps one secure control channel per paired device and reads newline-separated UTF-8 packets
 * from it on a background thread, giving each parsed packet to PacketReceiver. Reset swaps in a
 * new channel and starts a new reader for it. Each reader reports a lost connection to the
 * provider only if its channel is still the current one. SendPacket writes packets under a lock.
 * For a packet with a payload, it first puts a listening port or a relay token into
 * PayloadTransferInfo. After the header is written, it streams the payload over a separate
 * TLS-upgraded socket before releasing the lock. Received packets that carry transfer info get
 * their payload socket connected before they are dispatched.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PelteTo.Core.Devices;
using PelteTo.Core.Protocol;
using PelteTo.Core.Security;

namespace PelteTo.Core.Network;

/// <summary>
/// A live paired connection to a device over the (TLS) TCP socket. Reads packets on a background thread
/// and hands them to the <see cref="IPacketReceiver"/>; supports sending packets, including file payloads
/// over a second port or a relay channel (KDE Connect v6 multi-file).
/// </summary>
public sealed class LanLink
{
    /// <summary>
    /// Called on the channel's reader thread, once for each packet that parses, after any payload
    /// socket has been set up.
    /// </summary>
    public interface IPacketReceiver
    {
        void OnPacketReceived(LanLink link, NetworkPacket packet);
    }

    public enum ConnectionStarted
    {
        Locally,
        Remotely
    }

    private readonly LanLinkProvider _provider;
    private readonly ISecureChannelFactory _channelFactory;
    /// <summary>
    /// Volatile so that SendPacket and each reader thread's current-channel check see the channel
    /// most recently installed by Reset.
    /// </summary>
    private volatile SecureChannel? _channel;
    /// <summary>
    /// Serializes control-stream writes; because payloads are pumped while it is held, a large file
    /// send delays every other outgoing packet on this link.
    /// </summary>
    private readonly object _sendLock = new object();

    public DeviceInfo DeviceInfo { get; private set; }
    public string DeviceId => DeviceInfo.Id;
    public IPacketReceiver? PacketReceiver { get; set; }

    /// <summary>IP of the other end of the live channel, for internet pairing instructions.</summary>
    public string? PeerAddress => (_channel?.Socket.RemoteEndPoint as IPEndPoint)?.Address.ToString();

    /// <summary>Whether the socket is still alive; false means a reconnect is warranted.</summary>
    public bool IsHealthy => _channel is { Socket.Connected: true };

    public LanLink(DeviceInfo deviceInfo, LanLinkProvider provider, ISecureChannelFactory channelFactory, SecureChannel channel)
    {
        DeviceInfo = deviceInfo;
        _provider = provider;
        _channelFactory = channelFactory;
        // Starts the reader at once; packets that arrive before PacketReceiver is assigned are
        // dropped by the null-conditional dispatch.
        Reset(channel, deviceInfo);
    }

    public void Disconnect()
    {
        // Leaves _channel set, so the reader thread's read fails, finds its channel still current,
        // and reports the lost connection to the provider.
        try { _channel?.Dispose(); } catch { }
    }

    /// <summary>Adopt a new socket (after a fresh connection handshake), closing the old one.</summary>
    public void Reset(SecureChannel newChannel, DeviceInfo newDeviceInfo)
    {
        DeviceInfo = newDeviceInfo;
        SecureChannel? old = _channel;
        // The new channel is stored before the old one is disposed, so the old reader fails its
        // current-channel check and reports no loss.
        _channel = newChannel;
        try { old?.Dispose(); } catch { }

        var readerThread = new Thread(() =>
        {
            try
            {
                // Zero makes reads block indefinitely, so an idle link is not dropped by a receive
                // timeout.
                newChannel.Socket.ReceiveTimeout = 0;
                // leaveOpen keeps the channel stream alive when the reader is disposed; closing
                // the channel is left to Reset and Disconnect.
                using var reader = new StreamReader(newChannel.Stream, new UTF8Encoding(false),
                    detectEncodingFromByteOrderMarks: false, leaveOpen: true);
                while (true)
                {
                    string? line = reader.ReadLine();
                    // A null line means the peer closed the stream; throwing routes it through the
                    // same loss handling as socket errors.
                    if (line is null)
                        throw new IOException("End of stream");
                    if (line.Length == 0)
                        continue;
                    // Lines that do not parse are skipped, and the link stays up.
                    NetworkPacket? packet = NetworkPacket.TryUnserialize(line);
                    if (packet != null)
                        ReceivedNetworkPacket(packet);
                }
            }
            catch (Exception ex)
            {
                Logging.Log.I("LanLink", "Socket closed for " + DeviceInfo.Name + ": " + ex.Message);
                // If Reset installs another channel within this pause, the check below fails and
                // no loss is reported for the replaced channel.
                Thread.Sleep(300);
                if (ReferenceEquals(newChannel, _channel))
                    _provider.OnConnectionLost(this);
            }
        })
        {
            IsBackground = true,
            Name = "LanLink-read-" + newDeviceInfo.Id[..Math.Min(8, newDeviceInfo.Id.Length)]
        };
        readerThread.Start();
    }

    public bool SendPacket(NetworkPacket packet)
    {
        lock (_sendLock)
        {
            // Snapshot taken so that a concurrent Reset cannot switch channels partway through
            // this send.
            SecureChannel? channel = _channel;
            if (channel == null)
                return false;
            try
            {
                Socket? listener = null;
                string? relayToken = null;
                if (packet.HasPayload())
                {
                    // The peer has to reach the payload socket directly, which fails across the
                    // internet, so relayed links ride raw TCP channels on the relay instead.
                    if (_provider.IsRelayed(DeviceId))
                    {
                        // A 32-character hex token that the peer uses to open the matching relay
                        // channel.
                        relayToken = Guid.NewGuid().ToString("N");
                        packet.PayloadTransferInfo = new System.Text.Json.Nodes.JsonObject { ["relayChannel"] = relayToken };
                    }
                    else
                    {
                        listener = LanLinkProvider.OpenServerSocketOnFreePort(1739);
                        // The port actually bound is read back from the listener and advertised,
                        // since it may differ from the requested one.
                        packet.PayloadTransferInfo = new System.Text.Json.Nodes.JsonObject { ["port"] = ((IPEndPoint)listener.LocalEndPoint!).Port };
                    }
                }
                try
                {
                    // PayloadTransferInfo has to be set before serializing, so the header tells
                    // the peer where to fetch the payload.
                    channel.Stream.Write(packet.SerializeToUtf8());
                    channel.Stream.Flush();
                }
                catch
                {
                    // A failed write on the control stream ends the link, and the payload port is not served.
                    Disconnect();
                    listener?.Dispose();
                    throw;
                }
                // The payload is sent synchronously after the header is flushed, while the send
                // lock is still held.
                if (listener != null)
                    SendPayload(packet, listener);
                else if (relayToken != null)
                    SendPayloadViaRelay(packet, relayToken);
                // True only means the header was written; a payload failure is logged inside the
                // senders and does not change this result.
                return true;
            }
            catch (Exception ex)
            {
                Logging.Log.E("LanLink", "sendPacket failed: " + ex.Message);
                return false;
            }
            finally
            {
                // Releases the payload in every outcome, including when the header write failed
                // before any payload send began.
                if (packet.HasPayload())
                    packet.Payload?.Dispose();
            }
        }
    }

    /// <summary>
    /// Serves one peer connection for the payload. It waits up to 10 s for the peer to connect,
    /// then acts as TLS server.
    /// </summary>
    private void SendPayload(NetworkPacket packet, Socket listener)
    {
        Socket? accepted = null;
        SecureChannel? payloadChannel = null;
        try
        {
            // 10 s for the peer to fetch
            if (!listener.Poll(TimeSpan.FromSeconds(10), SelectMode.SelectRead))
            {
                Logging.Log.E("LanLink", "Peer never fetched the payload for " + packet.Type);
                return;
            }
            accepted = listener.Accept();
            payloadChannel = _channelFactory.Upgrade(accepted, DeviceId, isDeviceTrusted: true, TlsRole.Server);
            PumpPayload(packet, payloadChannel);
        }
        catch (Exception ex)
        {
            Logging.Log.E("LanLink", "Payload send failed: " + ex.Message);
        }
        finally
        {
            // Each disposal is guarded so that a failure in one does not skip the others or the
            // payload release.
            try { listener.Dispose(); } catch { }
            try { payloadChannel?.Dispose(); } catch { }
            try { accepted?.Dispose(); } catch { }
            packet.Payload?.Dispose();
        }
    }

    /// <summary>
    /// Connects outward to the relay using the token but still takes the TLS server role, which
    /// pairs with the Client role the receiving side uses.
    /// </summary>
    private void SendPayloadViaRelay(NetworkPacket packet, string token)
    {
        Socket? socket = null;
        SecureChannel? payloadChannel = null;
        try
        {
            socket = RelayClient.OpenChannel(token);
            payloadChannel = _channelFactory.Upgrade(socket, DeviceId, isDeviceTrusted: true, TlsRole.Server);
            PumpPayload(packet, payloadChannel);
        }
        catch (Exception ex)
        {
            Logging.Log.E("LanLink", "Relay payload send failed: " + ex.Message);
        }
        finally
        {
            try { payloadChannel?.Dispose(); } catch { }
            try { socket?.Dispose(); } catch { }
            packet.Payload?.Dispose();
        }
    }

    /// <summary>
    /// Copies in 64 KB chunks and checks cancellation between chunks. With full reads, a 150 KB
    /// file reports progress of 65536, 131072 and 153600 bytes.
    /// </summary>
    private static void PumpPayload(NetworkPacket packet, SecureChannel payloadChannel)
    {
        Stream? stream = packet.Payload?.InputStream;
        if (stream == null)
            return;
        byte[] buf = new byte[64 * 1024];
        long sent = 0;
        while (!packet.IsCanceled)
        {
            int n = stream.Read(buf, 0, buf.Length);
            if (n <= 0)
                break;
            payloadChannel.Stream.Write(buf, 0, n);
            sent += n;
            packet.OnPayloadProgress?.Invoke(sent);
        }
        // Also flushes after a cancel, which leaves the peer with a stream shorter than the
        // announced size.
        payloadChannel.Stream.Flush();
    }

    /// <summary>
    /// Connects the payload socket before dispatch so that receivers get a readable Payload. If
    /// connecting fails, the packet is still dispatched, without a payload.
    /// </summary>
    private void ReceivedNetworkPacket(NetworkPacket packet)
    {
        if (packet.HasPayloadTransferInfo())
        {
            Socket? socket = null;
            try
            {
                // A non-empty relay token takes precedence over a port.
                string? relayToken = packet.PayloadTransferInfo!["relayChannel"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(relayToken))
                {
                    // Payload relayed over the internet
                    socket = RelayClient.OpenChannel(relayToken);
                }
                else
                {
                    int port = (packet.PayloadTransferInfo!["port"]
                        ?? throw new IOException("payloadTransferInfo without port")).GetValue<int>();
                    // The payload port is reached on the same IP as the control channel.
                    IPAddress peer = ((IPEndPoint)_channel!.Socket.RemoteEndPoint!).Address;
                    socket = new Socket(peer.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    // Blocks the reader thread for up to 10 s, so no further packets are read
                    // while connecting.
                    socket.ConnectAsync(new IPEndPoint(peer, port)).WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();
                }
                // Client role, matching the Server role the sending side uses on its payload
                // socket.
                SecureChannel channel = _channelFactory.Upgrade(socket, DeviceId, isDeviceTrusted: true, TlsRole.Client);
                packet.Payload = new Payload(channel, packet.PayloadSize);
            }
            catch (Exception ex)
            {
                socket?.Dispose();
                Logging.Log.E("LanLink", "Could not connect to payload socket: " + ex.Message);
            }
        }
        PacketReceiver?.OnPacketReceived(this, packet);
    }
}
