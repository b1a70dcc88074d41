using System.IO;
using System.Net.Sockets;
using PelteTo.Core.Security;

namespace PelteTo.Core.Protocol;

/// A binary payload of known size: an existing stream, a small in-memory buffer,
/// an accepted TLS transfer channel, or only the announced size.
public sealed class Payload : IDisposable
{
    readonly System.Net.Sockets.Socket? _socket;
    readonly SecureChannel? _channel;

    public Stream InputStream
    {
        get;
    }

    public long PayloadSize
    {
        get;
    }

    /// <summary>
    /// Records only the announced size; InputStream stays null until a source is attached.
    /// </summary>
    public Payload(long payloadSize)
    {
        PayloadSize = payloadSize;
    }

    /// Small in-memory payload
    public Payload(byte[] data)
    {
        InputStream = new MemoryStream(data);
        PayloadSize = data.Length;
    }

    public Payload(Stream stream, long payloadSize)
    {
        InputStream = stream;
        PayloadSize = payloadSize;
    }

    /// Payload read from an accepted TLS transfer channel
    public Payload(SecureChannel channel, long payloadSize)
    {
        _channel = channel;
        // The socket is kept separately as well, so disposal reaches it even if disposing the
        // channel throws first.
        _socket = channel.Socket;

        InputStream = channel.Stream;
        PayloadSize = payloadSize;
    }

    /// <summary>
    /// Each resource is released in its own try so one failure cannot leave the rest open; the
    /// channel sees already-disposed members again.
    /// </summary>
    public void Dispose()
    {
        try
        {
            InputStream?.Dispose();
        }
        catch
        {
            // toss
        }

        try
        {
            _socket?.Dispose();
        }
        catch
        {
            // toss
        }

        try
        {
            _channel?.Dispose();
        }
        catch
        {
            // toss
        }
    }
}
