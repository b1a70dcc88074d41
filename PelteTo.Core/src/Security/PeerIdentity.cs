/*
 * Holds a connection's stream, its socket and the remote certificate together, so a single Dispose
 * closes the stream and then the socket.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace PelteTo.Core.Security;

/// <summary>
/// Carries the certificate presented by the remote side.
/// </summary>
public sealed record PeerIdentity(X509Certificate2 Certificate);

public sealed class SecureChannel : IDisposable
{
    public Stream              Stream      { get; }
    public System.Net.Sockets.Socket Socket { get; }
    public PeerIdentity        Peer        { get; }

    public SecureChannel(Stream stream, System.Net.Sockets.Socket socket, PeerIdentity peer)
    {
        Stream = stream;
        Socket = socket;
        Peer   = peer;
    }

    public void Dispose()
    {
        try { Stream.Dispose(); } catch { }
        try { Socket.Dispose(); } catch { }
    }
}
