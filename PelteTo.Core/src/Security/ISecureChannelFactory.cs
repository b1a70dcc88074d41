using System.Net.Sockets;

namespace PelteTo.Core.Security;

/// <summary>The TLS side a socket takes: in KDE Connect the side that opened the connection is the TLS server.</summary>
public enum TlsRole
{
    Client,
    Server,
}

public interface ISecureChannelFactory
{
    /// <summary>Runs the TLS handshake; a trusted device must present its pinned certificate.</summary>
    SecureChannel Upgrade(Socket socket, string deviceId, bool isDeviceTrusted, TlsRole role);
}
