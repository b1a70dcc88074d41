using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PelteTo.Core.Config;
using PelteTo.Core.Security;

namespace PelteTo.Tests.Support;

/// <summary>The test device's own certificate store: its key and the PC certificate it pinned, in memory.</summary>
internal sealed class TestCertificates : ICertificateStore
{
    private readonly ConcurrentDictionary<string, X509Certificate2> _pinned = new();

    public TestCertificates(string deviceId) => OwnCertificate = Create(deviceId);

    public X509Certificate2 OwnCertificate { get; }

    public static X509Certificate2 Create(string deviceId)
    {
        using RSA key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + deviceId, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        // SslStream on Linux needs the key as it comes from a PFX.
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    public bool IsCertificateStored(string deviceId) => _pinned.ContainsKey(deviceId);

    public X509Certificate2? GetDeviceCertificate(string deviceId) => _pinned.GetValueOrDefault(deviceId);

    public void StoreDeviceCertificate(string deviceId, X509Certificate2 certificate, Action<JavaProperties>? alsoMutate = null) =>
        _pinned[deviceId] = certificate;
}
