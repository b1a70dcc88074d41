using System.Net.Sockets;
using PelteTo.Core.Logging;

namespace PelteTo.Media.Transport;

/// <summary>
/// Sends display packets to the client over a raw stream the client dialed.
///
/// The wire format is identical to <see cref="TcpDisplayStreamer"/>, which is
/// the point: the client already parses it. Only the direction of the
/// connection and the fact that several connections are live at once differ.
/// Connecting outward is what lets the host sit behind NAT while the client listens on
/// a port the operator forwarded.
///
/// Write failures are swallowed here and surfaced through
/// <see cref="_onFrameDropped"/>, so a dead client degrades the stream to a
/// torn-down session instead of an unhandled exception on the encode thread.
/// </summary>
public sealed class StreamDisplayStreamer : IDisplayStreamer
{
    /// <summary>
    /// Header layout: bytes 0-3 are the "HDSU" magic, 4-7 the big-endian payload length, 8 the
    /// keyframe flag, and 9-11 stay zero.
    /// </summary>
    public const int HeaderSize = 12;

    // Bounds the pipe (e.g. a Transport.Pipe carrying WS binary frames to the
    // browser) to real-time video, mirroring TcpDisplayStreamer: frames past
    // this depth after a keyframe are dropped until the next keyframe resync.
    private const int MaxQueued = 2;
    private readonly Stream _stream;
    private readonly Action _closeTransport;
    private readonly Action _onFrameDropped;
    private readonly Queue<byte[]> _queue = new();
    private readonly object _lock = new();
    private readonly Thread _writer;
    /// <summary>
    /// Latched by the first drop and cleared only by a keyframe, so once the queue overflows no
    /// inter-frame is sent until the next keyframe.
    /// </summary>
    private bool _dropUntilKeyframe;
    private bool _closed;
    private long _framesSent;
    private long _framesDropped;

    /// <summary>
    /// <paramref name="onFrameDropped"/> fires when a frame is dropped or a
    /// write fails. The session layer uses it to request an IDR.
    /// </summary>
    public StreamDisplayStreamer(Socket socket, Action? onFrameDropped = null)
        : this(ShallowStream(socket),
               () => socket.Dispose(),     // NetworkStream.Dispose skips the SHUT_RDWR this needs
               onFrameDropped)
    { }

    /// <summary>
    /// Shallow SEND buffer. A video frame is ~11 KB; the default send buffer
    /// (~64 KB on Windows) would absorb over five whole frames, so each frame
    /// would queue locally and INFLATE THE STREAM WITH STALE PICTURES instead
    /// of arriving as fresh ones. A small buffer pushes the Socket.Send
    /// blocking -- and therefore the encoder's rate limiter -- onto THIS
    /// streamer's own writer thread, which is the same purpose MaxQueued
    /// serves one level up.
    /// </summary>
    private static NetworkStream ShallowStream(Socket socket)
    {
        // Setting the buffer size can throw on some sockets; the stream is still returned, just
        // with the default buffer.
        try { socket.SendBufferSize = 32 * 1024; }
        catch { }
        // ownsSocket means disposing this stream also closes the socket.
        return new NetworkStream(socket, ownsSocket: true);
    }

    /// <summary>
    /// Seam for callers whose transport is not a dialed <see cref="Socket"/>
    /// (the WebSocket pipe in the host's display signaling). Same contract — one
    /// blocking writer thread — because this is the ONLY place that
    /// guarantees a slow client cannot stall the encoder.
    /// </summary>
    /// <param name="closeTransport">
    /// Called exactly once on Dispose, AFTER the writer has been joined, to
    /// tear the transport down from underneath a blocked write.
    /// </param>
    public StreamDisplayStreamer(Stream stream, Action closeTransport, Action? onFrameDropped = null)
    {
        _stream = stream;
        _closeTransport = closeTransport;
        _onFrameDropped = onFrameDropped ?? (() => { });
        _writer = new Thread(WriteLoop) { IsBackground = true, Name = "hdsu-writer" };
        _writer.Start();
    }

    /// <summary>
    /// Queues one access unit: 12-byte "HDSU" header then the payload. The
    /// caller owns the buffer; this copies it and leaves it unchanged.
    /// </summary>
    public void SendAccessUnit(byte[] accessUnit, bool isKeyframe)
    {
        lock (_lock)
        {
            if (_closed) return;
            // A keyframe is never dropped for depth, even when the drop latch is set.
            if (isKeyframe)
            {
                _queue.Clear();          // fresh keyframe wins; resume inter-frames
                _dropUntilKeyframe = false;
            }
            else if (_dropUntilKeyframe || _queue.Count >= MaxQueued)
            {
                // Logs only on the transition into dropping, not on every dropped frame.
                if (!_dropUntilKeyframe)
                    Log.W("StreamStreamer", "Pipe is behind; dropping frames until the next keyframe");
                _dropUntilKeyframe = true;
                Interlocked.Increment(ref _framesDropped);
                _onFrameDropped();
                return;
            }

            // COPY into a writer-owned packet: access units may be pool-owned and
            // recycled by the encoder the moment this returns. ~11 KB per frame at
            // display rate — negligible.
            _queue.Enqueue(Frame(accessUnit, isKeyframe));
            // Wakes the writer if it is parked on an empty queue.
            Monitor.Pulse(_lock);
        }
    }

    /// <summary>Wraps an access unit in the "HDSU" header — a COPY (caller owns it).</summary>
    public static byte[] Frame(byte[] accessUnit, bool isKeyframe)
    {
        // Example: an 11000-byte unit gives an 11012-byte packet with length bytes 00 00 2A F8.
        byte[] packet = new byte[HeaderSize + accessUnit.Length];
        packet[0] = (byte)'H';
        packet[1] = (byte)'D';
        packet[2] = (byte)'S';
        packet[3] = (byte)'U';
        int length = accessUnit.Length;
        packet[4] = (byte)(length >> 24);
        packet[5] = (byte)(length >> 16);
        packet[6] = (byte)(length >> 8);
        packet[7] = (byte)length;
        packet[8] = (byte)(isKeyframe ? 1 : 0);
        accessUnit.CopyTo(packet.AsSpan(HeaderSize));
        return packet;
    }

    private void WriteLoop()
    {
        while (true)
        {
            byte[] packet;
            lock (_lock)
            {
                while (_queue.Count == 0 && !_closed) Monitor.Wait(_lock);
                // Closing ends the loop even with packets still queued; Dispose empties the queue
                // anyway.
                if (_closed) break;
                packet = _queue.Dequeue();
            }
            // The write runs outside the lock, so a blocked write never stalls SendAccessUnit on
            // the encoder thread.
            try
            {
                _stream.Write(packet, 0, packet.Length);
                _stream.Flush();
                Interlocked.Increment(ref _framesSent);
            }
            catch (Exception ex)
            {
                long n = Interlocked.Increment(ref _framesDropped);
                // Logs the first failure and then every 60th, so a dead client cannot flood the
                // log.
                if (n == 1 || n % 60 == 0)
                    Log.W("StreamStreamer", $"Frame write failed ({n} total): {ex.Message}");
                _onFrameDropped();
            }
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_closed) return;
            _closed = true;
            _queue.Clear();
            Monitor.Pulse(_lock);
        }
        // A bounded join, because the writer may be stuck in Write; the disposals below unblock it
        // and the second join collects it.
        _writer.Join(500);
        Log.I("StreamStreamer", $"Sent {Interlocked.Read(ref _framesSent)} frames, dropped {Interlocked.Read(ref _framesDropped)}");
        try { _stream.Dispose(); } catch { }
        try { _closeTransport(); } catch { }
        _writer.Join(500);
    }
}
