// Stand-in for the PelteTo internet relay server, which is not part of this repository. It serves exactly the
// commands that PelteTo.Core's RelayClient sends, one JSON line each, and pipes the sockets it pairs up:
//   register{deviceId} -> registered            ping -> pong (keeps the control connection from going quiet)
//   dial{deviceId,from,auth} -> incoming{token,from,auth} on the target's control connection; once the target sends
//     accept{token} on a new connection, ok goes to both ends and the two are piped
//   channel{token} -> ok to both ends once two connections name the same token, then piped
//   error{reason} for anything it cannot serve ("offline" when the target is not registered)
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace PelteTo.Stubs.Relay;

public sealed class RelayServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly ConcurrentDictionary<string, Socket> _registered = new();
    private readonly ConcurrentDictionary<string, Socket> _dialers = new();
    private readonly ConcurrentDictionary<string, Socket> _channels = new();

    public RelayServer(IPAddress address, int port)
    {
        _listener = new TcpListener(address, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        new Thread(AcceptLoop) { IsBackground = true, Name = "relay-accept" }.Start();
    }

    public int Port { get; }

    private void AcceptLoop()
    {
        while (true)
        {
            Socket socket;
            try { socket = _listener.AcceptSocket(); }
            catch (Exception) { return; }
            new Thread(() => Serve(socket)) { IsBackground = true, Name = "relay-connection" }.Start();
        }
    }

    private void Serve(Socket socket)
    {
        string? registeredAs = null;
        try
        {
            while (ReadLine(socket) is { } line)
            {
                if (JsonNode.Parse(line) is not JsonObject message) break;
                string Field(string name) => message[name]?.GetValue<string>() ?? "";
                switch (Field("cmd"))
                {
                    case "register":
                        registeredAs = Field("deviceId");
                        _registered[registeredAs] = socket;
                        Send(socket, new JsonObject { ["cmd"] = "registered" });
                        break;
                    case "ping":
                        Send(socket, new JsonObject { ["cmd"] = "pong" });
                        break;
                    case "dial":
                        Dial(socket, Field("deviceId"), Field("from"), Field("auth"));
                        return;
                    case "accept":
                        if (_dialers.TryRemove(Field("token"), out Socket? dialer)) Pipe(dialer, socket);
                        else Refuse(socket, "unknown token");
                        return;
                    case "channel":
                        string token = Field("token");
                        if (_channels.TryRemove(token, out Socket? other)) Pipe(other, socket);
                        else if (!_channels.TryAdd(token, socket)) Refuse(socket, "token in use");
                        return;
                    default:
                        Refuse(socket, "unknown command");
                        return;
                }
            }
        }
        catch (Exception) { }
        // Only the control connection of a registered device ends here.
        if (registeredAs != null) _registered.TryRemove(new KeyValuePair<string, Socket>(registeredAs, socket));
        socket.Dispose();
    }

    private void Dial(Socket dialer, string target, string from, string auth)
    {
        if (!_registered.TryGetValue(target, out Socket? control))
        {
            Refuse(dialer, "offline");
            return;
        }
        string token = Guid.NewGuid().ToString("N");
        _dialers[token] = dialer;
        try { Send(control, new JsonObject { ["cmd"] = "incoming", ["token"] = token, ["from"] = from, ["auth"] = auth }); }
        catch (Exception)
        {
            _dialers.TryRemove(token, out _);
            Refuse(dialer, "offline");
        }
    }

    private static void Refuse(Socket socket, string reason)
    {
        try { Send(socket, new JsonObject { ["cmd"] = "error", ["reason"] = reason }); } catch (Exception) { }
        socket.Dispose();
    }

    /// <summary>Tells both ends, then copies each one's bytes to the other. An end that finishes sending is passed on as
    /// a half close, so bytes still on their way are not cut off; both sockets close when both directions are done.</summary>
    private static void Pipe(Socket a, Socket b)
    {
        try
        {
            Send(a, new JsonObject { ["cmd"] = "ok" });
            Send(b, new JsonObject { ["cmd"] = "ok" });
        }
        catch (Exception)
        {
            a.Dispose();
            b.Dispose();
            return;
        }
        Task.WhenAll(Copy(a, b), Copy(b, a)).ContinueWith(_ =>
        {
            a.Dispose();
            b.Dispose();
        });
    }

    private static async Task Copy(Socket from, Socket to)
    {
        try
        {
            await using var source = new NetworkStream(from, ownsSocket: false);
            await using var target = new NetworkStream(to, ownsSocket: false);
            await source.CopyToAsync(target);
            to.Shutdown(SocketShutdown.Send);
        }
        catch (Exception)
        {
            // A broken end ends the pipe both ways.
            from.Dispose();
            to.Dispose();
        }
    }

    private static void Send(Socket socket, JsonObject message)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(message.ToJsonString() + "\n");
        // Each socket is written by one thread at a time, except a control socket, which dials from other threads share.
        lock (socket) socket.Send(bytes);
    }

    /// <summary>One line, read byte by byte so nothing meant for the pipe that may follow is taken.</summary>
    private static string? ReadLine(Socket socket)
    {
        var line = new List<byte>();
        var one = new byte[1];
        while (true)
        {
            if (socket.Receive(one) == 0) return line.Count == 0 ? null : Encoding.UTF8.GetString(line.ToArray());
            if (one[0] == '\n') return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
            line.Add(one[0]);
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        foreach (Socket socket in _registered.Values.Concat(_dialers.Values).Concat(_channels.Values)) socket.Dispose();
    }
}
