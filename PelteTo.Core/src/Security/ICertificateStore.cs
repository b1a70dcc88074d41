using System.Security.Cryptography.X509Certificates;
using PelteTo.Core.Config;

namespace PelteTo.Core.Security;

/// <summary>This device's own certificate and the certificates pinned for paired devices.</summary>
public interface ICertificateStore
{
    X509Certificate2 OwnCertificate { get; }
    bool IsCertificateStored(string deviceId);
    X509Certificate2? GetDeviceCertificate(string deviceId);
    /// <summary>Pins the certificate; <paramref name="alsoMutate"/> changes the same device record in the same save.</summary>
    void StoreDeviceCertificate(string deviceId, X509Certificate2 certificate, Action<JavaProperties>? alsoMutate = null);
}
