/*
 * Keeps a registration with the configured relay and brings up relayed links to paired peers.
 * ControlLoop owns one newline-delimited JSON control connection at a time and reconnects with
 * backoff, while a companion ping thread writes to the same stream. Each "incoming" command and
 * each DialLoop round for an unreachable paired peer opens a separate connection. That connection
 * waits in AwaitOk and is then handed to LanLinkProvider. Start launches both loops, and Stop ends
 * them through the shared token source.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelteTo.Core.Config;
using PelteTo.Core.Devices;
using PelteTo.Core.Logging;
using PelteTo.Core.Protocol;
using PelteTo.Core.Security;

namespace PelteTo.Core.Network;

/// <summary>Outbound side of the internet relay. A client holds a control socket to the relay's host:port ("register"),
/// keeps it alive with pings, and waits for "incoming" commands naming peers that want to reach it. For a paired peer
/// that is not reachable directly, the side with the lower device id dials the relay with "dial"; the established socket
/// is then handed to the link provider. Incoming dials must carry a valid pairing proof ("auth").</summary>
public sealed class RelayClient
{
    private readonly DeviceManager _manager;
    private readonly LanLinkProvider _provider;
    private readonly IRelayAuthProvider _auth;
    /// <summary>
    /// Sets the gap between dial rounds, so an unreachable peer is retried at most once per 20 s.
    /// </summary>
    private const int DialIntervalMs = 20000;
    /// <summary>
    /// AwaitOk also reuses this as its receive timeout while waiting for the relay's reply.
    /// </summary>
    private const int PingIntervalMs = 30000;

    private volatile bool _running;
    private volatile bool _registered;
    /// <summary>
    /// Marks the current control socket. The ping thread for an older socket stops once this field
    /// points elsewhere.
    /// </summary>
    private volatile Socket? _controlSocket;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _dialing;
    private CancellationTokenSource? _cts;

    public RelayClient(DeviceManager manager, LanLinkProvider provider, IRelayAuthProvider auth)
    {
        _manager = manager;
        _provider = provider;
        _auth = auth;
        _dialing = new System.Collections.Concurrent.ConcurrentDictionary<string, byte>();
    }

    /// <summary>True while the control connection to the relay is up.</summary>
    public bool IsOnline => _registered;

    public void Start()
    {
        if (_running) return;
        _running = true;
        _cts = new CancellationTokenSource();
        new Thread(ControlLoop) { IsBackground = true, Name = "RelayControl" }.Start();
        new Thread(DialLoop) { IsBackground = true, Name = "RelayDialer" }.Start();
    }

    public void Stop()
    {
        _running = false;
        _cts?.Cancel();
        // Disposing the control socket makes a blocked ReadLine in ControlLoop fail, so the loop
        // does not wait out its receive timeout.
        try { _controlSocket?.Dispose(); } catch { }
    }

    private static (string Host, int Port)? HostPort()
    {
        string value = AppConfig.RelayHost.Trim();
        if (value.Length == 0) return null;
        // Splits at the last colon, so "abc:4000" gives ("abc", 4000). An empty value, no colon, a
        // leading colon or a non-numeric port yields null.
        int colon = value.LastIndexOf(':');
        if (colon <= 0) return null;
        string host = value.Substring(0, colon);
        if (host.Length == 0 || !int.TryParse(value.Substring(colon + 1), out int port)) return null;
        return (host, port);
    }

    private static Socket Connect()
    {
        var relay = HostPort() ?? throw new IOException("No relay host configured");
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        // The connect is limited to 15 s. On timeout or refusal the socket is disposed and the
        // exception is rethrown to the caller.
        try { socket.ConnectAsync(relay.Host, relay.Port).WaitAsync(TimeSpan.FromSeconds(15)).GetAwaiter().GetResult(); }
        catch { socket.Dispose(); throw; }
        try { socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true); } catch { }
        try { socket.NoDelay = true; } catch { }
        return socket;
    }

    private static void Send(Stream stream, JsonObject command)
    {
        // The ping thread and the control loop write to the same stream, so the lock keeps each
        // command line whole.
        lock (stream)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(command.ToJsonString(Protocol.NetworkPacket.WireJson) + "\n");
            stream.Write(bytes);
            stream.Flush();
        }
    }

    private void ControlLoop()
    {
        int backoffMs = 3000;
        while (_running)
        {
            // While the relay is disabled or the host is unparseable, the loop checks the settings
            // every 5 s instead of backing off.
            if (!AppConfig.RelayEnabled || HostPort() == null) { if (WaitOrStop(5000)) return; continue; }
            try
            {
                Socket socket = Connect();
                _controlSocket = socket;
                // A read blocked for 90 s fails, which ends this session and leads to a reconnect.
                socket.ReceiveTimeout = 90_000;
                var stream = new NetworkStream(socket, ownsSocket: false);
                var reader = new StreamReader(stream, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                Send(stream, new JsonObject { ["cmd"] = "register", ["deviceId"] = AppConfig.DeviceId });

                var keepAlive = new Thread(() =>
                {
                    try
                    {
                        // Stops on shutdown, once a newer control socket replaces this one, or
                        // when the socket is no longer connected. Failed pings are ignored.
                        while (_running && _controlSocket == socket && socket.Connected)
                        {
                            if (WaitOrStop(PingIntervalMs)) return;
                            try { Send(stream, new JsonObject { ["cmd"] = "ping" }); } catch { }
                        }
                    }
                    catch { }
                }) { IsBackground = true, Name = "RelayPing" };
                keepAlive.Start();
                try
                {
                    while (_running)
                    {
                        string? line = reader.ReadLine();
                        if (line == null) break;
                        // A line that is valid JSON but not an object ends the session. Malformed
                        // JSON throws, and the outer catch logs it if the relay is still enabled,
                        // before the backoff.
                        if (JsonNode.Parse(line) is not JsonObject message) break;
                        string cmd = message["cmd"]?.GetValue<string>() ?? "";
                        switch (cmd)
                        {
                            case "registered":
                                _registered = true;
                                // Only a successful registration resets the backoff, so repeated
                                // refusals keep growing the delay.
                                backoffMs = 3000;
                                Log.I("RelayClient", "Registered with relay " + AppConfig.RelayHost);
                                break;
                            case "incoming":
                                HandleIncoming(message);
                                break;
                            case "error":
                                Log.E("RelayClient", "Relay refused registration: " + message["reason"]?.GetValue<string>());
                                break;
                        }
                        // An error reply ends this session: the socket is closed and the loop
                        // retries after the backoff.
                        if (cmd == "error") break;
                    }
                }
                finally
                {
                    _registered = false;
                    try { socket.Dispose(); } catch { }
                }
            }
            catch (Exception ex)
            {
                if (_running && AppConfig.RelayEnabled) Log.W("RelayClient", "Relay control: " + ex.Message);
            }

            _registered = false;
            if (WaitOrStop(backoffMs)) return;
            // Delays run 3, 6, 12, 24 and 48 s, then stay at 60 s.
            backoffMs = Math.Min(backoffMs * 2, 60_000);
        }
    }

    private void HandleIncoming(JsonObject message)
    {
        string token = message["token"]?.GetValue<string>() ?? "";
        string from = message["from"]?.GetValue<string>() ?? "";
        string? expected = _auth.ComputePairAuth(from);
        // The dial is accepted only when the relay passes along the same proof this side computes
        // for the named sender. A null expectation rejects every dial from that id.
        if (expected == null || message["auth"]?.GetValue<string>() != expected)
        { Log.W("RelayClient", "Relay: rejecting dial from " + from + " (bad pairing proof)"); return; }
        Log.I("RelayClient", "Relay: incoming connection from " + from);
        // Accepting on its own thread keeps the control loop reading while the pipe is set up.
        new Thread(() => Accept(token)) { IsBackground = true }.Start();
    }

    private void Accept(string token)
    {
        if (token.Length == 0) return;
        Socket? socket = null;
        try
        {
            socket = Connect();
            var stream = new NetworkStream(socket, ownsSocket: false);
            // Each accepted dial uses a new connection that answers the token from the incoming
            // command. The control connection carries no link data.
            Send(stream, new JsonObject { ["cmd"] = "accept", ["token"] = token });
            AwaitOk(socket, stream);
            // On success the provider owns the socket, and it is not disposed here.
            _provider.RelayAccept(socket);
        }
        catch (Exception ex) { socket?.Dispose(); Log.E("RelayClient", "Relay accept failed: " + ex.Message); }
    }

    private void DialLoop()
    {
        while (_running)
        {
            // Waits before the first round, so no dial happens in the first 20 s after Start.
            if (WaitOrStop(DialIntervalMs)) return;
            if (!AppConfig.RelayEnabled || !_registered) continue;
            foreach (Device device in _manager.Devices.Values)
            {
                if (!device.IsPaired || device.IsReachable) continue;
                // Only one side dials. With own id "a1" and peer "b2" the comparison is negative,
                // so "a1" dials and "b2" skips; equal ids never dial.
                if (string.CompareOrdinal(AppConfig.DeviceId, device.Id) >= 0) continue; // the lower id dials
                // Skips a peer whose previous dial thread has not finished. The finally below
                // frees the slot even when Dial throws.
                if (!_dialing.TryAdd(device.Id, 1)) continue;
                string peer = device.Id;
                new Thread(() => { try { Dial(peer); } finally { _dialing.TryRemove(peer, out _); } })
                { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>Dials the relay pipe for the target peer and hands the established socket to the link provider.</summary>
    private void Dial(string targetDeviceId)
    {
        string? auth = _auth.ComputePairAuth(targetDeviceId);
        if (auth == null) return;
        Socket? socket = null;
        try
        {
            socket = Connect();
            var stream = new NetworkStream(socket, ownsSocket: false);
            Send(stream, new JsonObject { ["cmd"] = "dial", ["deviceId"] = targetDeviceId, ["from"] = AppConfig.DeviceId, ["auth"] = auth });
            AwaitOk(socket, stream);
            Log.I("RelayClient", "Relay pipe to " + targetDeviceId + " up, handshaking");
            _provider.RelayDial(socket, targetDeviceId);
        }
        catch (Exception ex)
        {
            socket?.Dispose();
            // Relay errors whose reason contains "offline" are not logged, so an absent peer does
            // not produce a warning every round.
            if (ex.Message?.Contains("offline", StringComparison.Ordinal) != true)
                Log.W("RelayClient", "Relay dial to " + targetDeviceId + ": " + ex.Message);
        }
    }

    private static void AwaitOk(Socket socket, Stream stream)
    {
        // The reply wait is limited to 30 s. Timeouts propagate to the caller, which disposes the
        // socket.
        socket.ReceiveTimeout = PingIntervalMs;
        string reply = LineIo.ReadSingleLine(socket, stream, 30_000);
        while (true)
        {
            // Lines that are not objects, or objects with another cmd, are skipped until "ok" or
            // "error" arrives. On "ok" the timeout is cleared, so the socket handed on has no read
            // limit.
            if (JsonNode.Parse(reply) is JsonObject message)
            {
                string cmd = message["cmd"]?.GetValue<string>() ?? "";
                if (cmd == "ok") { socket.ReceiveTimeout = 0; return; }
                if (cmd == "error") throw new IOException(message["reason"]?.GetValue<string>() ?? "relay error");
            }
            reply = LineIo.ReadSingleLine(socket, stream, 30_000);
        }
    }

    private bool WaitOrStop(int ms) =>
        _cts?.Token.WaitHandle.WaitOne(ms) ?? true;

    /// <summary>Opens a pipe to the relay (connect + "channel" + token) and returns it once the relay answers "ok".</summary>
    public static Socket OpenChannel(string token)
    {
        // Unlike Connect, the whole setup sits inside one try, so a failure at any step disposes
        // the socket before rethrowing.
        var (host, port) = HostPort() ?? throw new IOException("No relay host configured");
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            socket.ConnectAsync(host, port).WaitAsync(TimeSpan.FromSeconds(15)).GetAwaiter().GetResult();
            try { socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true); } catch { }
            try { socket.NoDelay = true; } catch { }
            var stream = new NetworkStream(socket, ownsSocket: false);
            Send(stream, new JsonObject { ["cmd"] = "channel", ["token"] = token });
            socket.ReceiveTimeout = 45_000;
            while (true)
            {
                if (JsonNode.Parse(LineIo.ReadSingleLine(socket, stream, 45_000)) is JsonObject message)
                {
                    string cmd = message["cmd"]?.GetValue<string>() ?? "";
                    if (cmd == "ok")
                    {
                        socket.ReceiveTimeout = 0;
                        return socket;
                    }
                    if (cmd == "error") throw new IOException(message["reason"]?.GetValue<string>() ?? "relay error");
                }
            }
        }
        catch { socket.Dispose(); throw; }
    }
}
