using System.Net;
using System.Net.Sockets;

namespace PelteTo.Media.Transport;

/// <summary>
/// UDP video transport. TCP stacks ~10 frames (~350ms) when a frame misses its
/// ACK train under wifi contention; UDP simply loses that one ~11KB frame and
/// the IDR watchdog recovers. The TCP path stays as the tested fallback.
///
/// Wire format per access unit (the h264 Annex-B bytes):
///   "HDSP" + u32 frameIndex + u16 chunkIndex + u16 chunkCount + u8 isKeyframe
///   + 3 padding bytes + payload chunk (&lt;= 1200B), reassembled by the client.
/// </summary>
public sealed class UdpDisplayStreamer : IDisplayStreamer
{
    /// <summary>
    /// Bytes 0-3 hold "HDSP", 4-7 the frame index, 8-9 the chunk index, 10-11 the chunk count (all
    /// big-endian), 12 the keyframe flag, and 13-15 stay zero.
    /// </summary>
    private const int HeaderSize = 16;
    private const int MaxPayload = 1200;   // stays under a typical path MTU
    private readonly Socket _socket;
    private readonly IPEndPoint _target;
    private long _frameIndex;
    private readonly object _lock = new();

    public UdpDisplayStreamer(string address, int port)
    {
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
        {
            SendBufferSize = 1 << 20
        };
        // Setting the type of service can fail on some platforms; sending works without it.
        try { _socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.TypeOfService, 0x10); } catch { }
        _target = new IPEndPoint(IPAddress.Parse(address), port);
    }

    public void SendAccessUnit(byte[] accessUnit, bool isKeyframe)
    {
        // The lock keeps one frame's chunks contiguous and frame indexes in send order across
        // callers.
        lock (_lock)
        {
            // Ceiling division. Example: 11000 bytes gives 10 chunks, nine of 1200 and a last one
            // of 200.
            int chunkCount = (accessUnit.Length + MaxPayload - 1) / MaxPayload;
            // An empty unit sends nothing and uses no frame index. Over 65535 chunks would not fit
            // the u16 count.
            if (chunkCount > ushort.MaxValue || chunkCount == 0) return;
            // The index wraps to 0 after 2^32 frames.
            uint frameIdx = (uint)(_frameIndex & 0xFFFFFFFF);
            _frameIndex++;

            // One buffer is reused for every chunk; only the chunk index and payload change per
            // send.
            byte[] packet = new byte[HeaderSize + MaxPayload];
            packet[0] = (byte)'H'; packet[1] = (byte)'D'; packet[2] = (byte)'S'; packet[3] = (byte)'P';
            packet[4] = (byte)(frameIdx >> 24); packet[5] = (byte)(frameIdx >> 16);
            packet[6] = (byte)(frameIdx >> 8); packet[7] = (byte)frameIdx;
            packet[10] = (byte)(chunkCount >> 8); packet[11] = (byte)chunkCount;
            packet[12] = (byte)(isKeyframe ? 1 : 0);

            int offset = 0;
            for (int chunkIdx = 0; chunkIdx < chunkCount; chunkIdx++)
            {
                int chunkLen = Math.Min(MaxPayload, accessUnit.Length - offset);
                packet[8] = (byte)(chunkIdx >> 8); packet[9] = (byte)chunkIdx;
                Buffer.BlockCopy(accessUnit, offset, packet, HeaderSize, chunkLen);
                // The slice is trimmed to this chunk's length, so a short last chunk does not
                // carry stale bytes from the previous one.
                _socket.SendTo(packet.AsSpan(0, HeaderSize + chunkLen).ToArray(), _target);
                offset += chunkLen;
            }
        }
    }

    public void Dispose() { try { _socket.Dispose(); } catch { } }
}
