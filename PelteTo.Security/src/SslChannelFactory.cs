using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using PelteTo.Core.Logging;
using PelteTo.Core.Protocol;
using PelteTo.Core.Security;

namespace PelteTo.Security;

/// <summary>
/// Upgrades an accepted or connected socket to TLS and checks the peer
/// certificate against the pinned one in its device record.
///
/// Devices are identified by certificate rather than by address, so no
/// hostname or chain validation is done: a device that isn't trusted yet has
/// its certificate accepted as presented, and a trusted device has to present
/// the certificate stored for it.
/// </summary>
public sealed class SslChannelFactory : ISecureChannelFactory
{
    private readonly ICertificateStore _certificates;

    /// <summary>How long a handshake may take before the connection is abandoned.</summary>
    private const int HandshakeTimeoutMs = 10_000;

    public SslChannelFactory(ICertificateStore certificates) => _certificates = certificates;

    public SslChannelFactory() : this(new CertificateStore()) { }

    public SecureChannel Upgrade(Socket socket, string deviceId, bool isDeviceTrusted, TlsRole role)
    {
        // A trusted device has to present the certificate stored for it.
        X509Certificate2? approved = isDeviceTrusted
            ? _certificates.GetDeviceCertificate(deviceId)
                ?? throw new AuthenticationException(
                    deviceId + " is marked trusted but has no readable stored certificate")
            : null;

        int previousSendTimeout = socket.SendTimeout;
        int previousReceiveTimeout = socket.ReceiveTimeout;
        // Blocking handshake reads and writes give up after ten seconds; the previous timeouts
        // come back only on success.
        socket.ReceiveTimeout = HandshakeTimeoutMs;
        socket.SendTimeout = HandshakeTimeoutMs;

        X509Certificate2 own = _certificates.OwnCertificate;
        X509Certificate2? peer = null;

        // The NetworkStream does not own the socket, so disposing the SslStream on failure leaves
        // the socket for the caller to close.
        var stream = new SslStream(new NetworkStream(socket, ownsSocket: false), leaveInnerStreamOpen: false);
        try
        {
            if (role == TlsRole.Client)
            {
                stream.AuthenticateAsClient(new SslClientAuthenticationOptions
                {
                    // Any string satisfies the TLS API here; nothing in the
                    // validation callback looks at it.
                    TargetHost = TargetHost(socket, deviceId),
                    ClientCertificates = [own],
                    LocalCertificateSelectionCallback = (_, _, _, _, _) => own,
                    EnabledSslProtocols = SslProtocols.Tls12,
                    RemoteCertificateValidationCallback = Validate,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                });
            }
            else
            {
                // Both sides present certificates; the client role also uses its own certificate
                // for client authentication.
                stream.AuthenticateAsServer(new SslServerAuthenticationOptions
                {
                    ServerCertificate = own,
                    // The peer has to present its certificate.
                    ClientCertificateRequired = true,
                    RemoteCertificateValidationCallback = Validate,
                    EnabledSslProtocols = SslProtocols.Tls12,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                });
            }
        }
        catch
        {
            try { stream.Dispose(); } catch { }
            throw;
        }
        // Covers a handshake that returned without the validation callback having stored a
        // certificate.
        if (peer == null)
        {
            try { stream.Dispose(); } catch { }
            throw new AuthenticationException(
                "Handshake with " + deviceId + " produced no peer certificate");
        }

        socket.SendTimeout = previousSendTimeout;
        socket.ReceiveTimeout = previousReceiveTimeout;
        return new SecureChannel(stream, socket, new PeerIdentity(peer));

        // Keeps a copy of whatever certificate the peer presents; for a trusted
        // device it has to match the pinned one.
        bool Validate(object sender, X509Certificate? presented, X509Chain? chain,
                      SslPolicyErrors errors)
        {
            // Returning false here fails the handshake and reaches the catch above.
            if (presented == null)
            {
                Log.E("SslChannelFactory", deviceId + " presented no certificate");
                return false;
            }
            // A private copy outlives the handshake and survives the SslStream's own disposal.
            peer = X509CertificateLoader.LoadCertificate(presented.GetRawCertData());
            // Policy errors are never looked at; self-signed certificates would always report
            // them.
            if (approved == null) return true;
            // A byte-for-byte DER comparison, so a re-issued certificate with the same key still
            // fails for a trusted device.
            if (approved.RawData.SequenceEqual(peer.RawData)) return true;
            Log.E("SslChannelFactory",
                "Certificate for " + deviceId + " does not match the pinned one; refusing");
            return false;
        }
    }

    /// <summary>
    /// The address we're talking to, purely to satisfy the TLS API; the device id
    /// when the socket has no IP endpoint.
    /// </summary>
    private static string TargetHost(Socket socket, string deviceId) =>
        (socket.RemoteEndPoint as System.Net.IPEndPoint)?.Address.ToString() ?? deviceId;
}
