/*
 * Accepts direct TCP connections on a fixed port, reads a one-line JSON greet from each,
 * optionally pushes a fixed-size throughput probe, and parks the socket in a shared token-keyed
 * dictionary until a session takes it. Start runs one background accept thread, which hands each
 * socket to its own greeter thread. Greet and Claim meet only through Pending: Greet stores the
 * socket under its token, Claim polls for it and removes it, and Purge closes entries left
 * unclaimed past the time-to-live. Start must have run before any Claim can succeed.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace PelteTo.Media.Transport;

/// <summary>
/// The host's direct video plane — /status advertises this listener (and the
/// UPnP-mapped external endpoint) as a media_endpoint.
///
/// Wire shape, per connection:
///   greet   {"tunnel":"PENDING","token":"..","probe":true}\n  (C -> H)
///   probe   1,000,000 bytes  (H -> C, only when probe:true)
///   claim   {"token":".."}\n                                  (C -> H)
///   then the existing HDSU frame stream                       (H -> C)
///
/// The client answers "ready" on PelteTo's own ws://host:1710/ws only
/// AFTER sending the claim, so the client end of the claim race is always
/// first and the host never stalls waiting for an endpoint the client has
/// not yet learned about.
///
/// The probe is how "working" is decided rather than assumed: port-
/// forwarding can be advertised yet blocked by the access network or a
/// carrier firewall. The client reads the probe and reports the measured
/// throughput; a mapping that fails it is downgraded to candidate, never
/// silently trusted.
/// </summary>
public static class DirectVideoListener
{
    public const int Port = 1764;
    /// <summary>
    /// Milliseconds a greeted socket may sit unclaimed, compared against Environment.TickCount64
    /// differences in Purge.
    /// </summary>
    private const long PendingTtlMs = 60_000;

    /// <summary>
    /// Token to greeted socket plus the tick it was stored; greeter threads write it while Claim
    /// and Purge drain it, so it has to be concurrent.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (Socket Socket, long Created)> Pending = new();
    /// <summary>
    /// 0 or 1, swapped atomically so that only the first Start call binds the port.
    /// </summary>
    private static int _started;

    /// <summary>Bytes the host pushes once at connect. 1 MB measures as long
    /// as a second Mbps figure while still resolving a typical DSL uplink;
    /// it is paid once, at connect, not per frame.</summary>
    public const int ProbeBytes = 1_000_000;

    public static void Start()
    {
        // Interlocked.Exchange returns the prior value, so a repeated or concurrent call sees 1
        // and returns without creating a second listener.
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        TcpListener? listener = new(IPAddress.Any, Port);
        try { listener.Start(); }
        catch (Exception ex)
        {
            Core.Logging.Log.W("DirectVideo", $"Could not listen on {Port}: {ex.Message}");
            // Reset so that a later Start can try binding again.
            _started = 0;
            return;
        }
        Core.Logging.Log.I("DirectVideo", $"Direct video listener on TCP {Port}");

        Thread thread = new(() =>
        {
            while (true)
            {
                Socket socket;
                try { socket = listener.AcceptSocket(); }
                catch (SocketException ex)
                {
                    // A connection that failed before it was taken leaves the listener working.
                    Core.Logging.Log.W("DirectVideo", "Accept failed: " + ex.Message);
                    continue;
                }
                catch (Exception ex)
                {
                    Core.Logging.Log.W("DirectVideo", "Accept failed: " + ex.Message);
                    // Any other exception ends the accept loop, and no further connections are
                    // taken after that.
                    break;
                }
                // Stale pending sockets are swept only when a new connection arrives, so with no
                // traffic they stay open.
                Purge();
                // Parse the greet off-thread so a slow client can't block accepts.
                new Thread(() => Greet(socket)) { IsBackground = true }.Start();
            }
        })
        { IsBackground = true, Name = "direct-video-accept" };
        thread.Start();
    }

    private static void Greet(Socket socket)
    {
        try
        {
            socket.NoDelay = true;
            // Bounds the wait for the greet line to ten seconds; a timeout throws into the catch,
            // which drops the socket.
            socket.ReceiveTimeout = 10_000;
            // Text that is not JSON throws, and JSON that is not an object gives null, which
            // leaves the token empty so the length check drops the socket.
            JsonObject? hello = JsonNode.Parse(ReadLine(socket)) as JsonObject;
            string token = hello?["token"]?.GetValue<string>() ?? "";
            // Reject anything that is not plausibly a 128-bit hex token before
            // it occupies pending slots or triggers the throughput probe —
            // ~96 random bytes terminated by a newline would otherwise.
            if (token.Length is < 16 or > 128) { socket.Dispose(); return; }
            // Optional, so an older client that never sends the field gets the
            // previous behaviour instead of failing the claim race.
            if (hello?["probe"] is JsonValue probeValue && probeValue.TryGetValue(out bool probe) && probe)
            {
                // Socket.Send blocks until the kernel buffer drains, so this
                // sees the same back-pressure the H.264 push sees: it ends up
                // measuring the client's inbound link, which is the one a
                // direct stream replaces. A hard send timeout keeps one slow
                // client from holding this greeter forever.
                socket.SendTimeout = 8_000;
                byte[] chunk = new byte[64 * 1024];
                int sent = 0;
                while (sent < ProbeBytes)
                {
                    // Each send is capped at the bytes still owed; with 64 KiB chunks this is
                    // fifteen full sends of 65,536 bytes and a last one of 16,960.
                    socket.Send(chunk, 0, Math.Min(chunk.Length, ProbeBytes - sent), SocketFlags.None);
                    sent += chunk.Length;
                }
            }
            // A retry with the same token replaces the earlier connection, which is closed.
            if (Pending.TryRemove(token, out (Socket Socket, long Created) earlier)) { try { earlier.Socket.Dispose(); } catch { } }
            // The timestamp is taken after the probe, so the time-to-live counts from when the
            // socket became claimable.
            Pending[token] = (socket, Environment.TickCount64);
        }
        catch
        {
            // An unclaimed or malformed connection is dropped; the client will
            // retry over its WebSocket tunnel.
            try { socket.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Waits briefly for a greeted connection carrying this token, then
    /// returns its socket. null means the client never connected in time and
    /// this session should use the tunnel.
    /// </summary>
    public static Socket? Claim(string token, int waitMs = 3000)
    {
        // Polls every 50 ms until the deadline, so the default 3000 ms allows about sixty tries; a
        // zero or negative wait returns null without checking Pending.
        long deadline = Environment.TickCount64 + waitMs;
        while (Environment.TickCount64 < deadline)
        {
            // TryRemove makes the claim exclusive: exactly one caller gets the socket, and Purge
            // can no longer close it.
            if (Pending.TryRemove(token, out (Socket Socket, long Created) entry)) return entry.Socket;
            Thread.Sleep(50);
        }
        return null;
    }

    /// <summary>
    /// Reads one byte per Receive so nothing past the newline is taken off the socket; it stops at
    /// the newline, at end of stream or after 1024 bytes and returns the text without the newline.
    /// </summary>
    private static string ReadLine(Socket socket)
    {
        byte[] buffer = new byte[1024];
        int count = 0;
        byte[] one = new byte[1];
        while (count < buffer.Length)
        {
            if (socket.Receive(one, 0, 1, SocketFlags.None) <= 0) break;
            if (one[0] == (byte)'\n') break;
            buffer[count++] = one[0];
        }
        return Encoding.UTF8.GetString(buffer, 0, count);
    }

    private static void Purge()
    {
        long now = Environment.TickCount64;
        // Enumerating a ConcurrentDictionary while removing from it is permitted; TryRemove fails
        // harmlessly if Claim took the key first.
        foreach ((string key, (Socket Socket, long created)) in Pending)
        {
            if (now - created <= PendingTtlMs) continue;
            if (Pending.TryRemove(key, out (Socket Socket, long Created) stale)) { try { stale.Socket.Dispose(); } catch { } }
        }
    }
}
