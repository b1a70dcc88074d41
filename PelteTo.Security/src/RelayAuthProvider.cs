using System.Globalization;
using System.Security.Cryptography;
using PelteTo.Core.Config;
using PelteTo.Core.Protocol;
using PelteTo.Core.Security;

namespace PelteTo.Security;

/// <summary>
/// Computes the relay <c>Pair-Auth</c> token from the device's own certificate
/// and a paired peer's.
///
/// The token is the SHA-256 of the two certificates' raw DER in
/// device-id-sorted order, lowercase hex. Only a certificate already stored for
/// the peer is used.
/// </summary>
public sealed class RelayAuthProvider : IRelayAuthProvider
{
    private readonly ICertificateStore _certificates;

    public RelayAuthProvider(ICertificateStore certificates) => _certificates = certificates;

    public RelayAuthProvider() : this(new CertificateStore()) { }

    public string? ComputePairAuth(string peerDeviceId)
    {
        // A peer without a stored certificate, i.e. not paired, gets no token.
        if (!_certificates.IsCertificateStored(peerDeviceId)) return null;
        try
        {
            var peerCertificate = _certificates.GetDeviceCertificate(peerDeviceId);
            if (peerCertificate == null) return null;
            byte[] own = _certificates.OwnCertificate.RawData;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Ordinal order of device ids decides which certificate comes first, so both devices
            // hash the same byte sequence.
            if (string.CompareOrdinal(AppConfig.DeviceId, peerDeviceId) < 0)
            {
                hash.AppendData(own);
                hash.AppendData(peerCertificate.RawData);
            }
            else
            {
                hash.AppendData(peerCertificate.RawData);
                hash.AppendData(own);
            }
            // 64 lowercase hex characters with no separators.
            return string.Concat(hash.GetHashAndReset().Select(b =>
                b.ToString("x2", CultureInfo.InvariantCulture)));
        }
        catch
        {
            return null;
        }
    }
}
