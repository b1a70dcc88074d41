/*
 * Holds this device's TLS identity and the certificates pinned for other devices. The own
 * certificate is built once per process. The RSA key is loaded or created in the configuration
 * directory. A stored certificate is reused while it is still valid; otherwise a new self-signed
 * one replaces it. Either way, the private key is attached before use. Peer certificates are kept
 * base64-encoded under one property of each device record.
 */
using System.Globalization;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PelteTo.Core.Config;
using PelteTo.Core.Logging;
using PelteTo.Core.Security;

namespace PelteTo.Security;

/// <summary>
/// Device certificates. One RSA-2048 key pair and a self-signed certificate
/// for this device, generated once and kept in the configuration directory.
/// The per-device record also stores the other device's certificate.
/// </summary>
public sealed class CertificateStore : ICertificateStore
{
    private const string PrivateKeyFile = "rsa_private.der";
    private const string PublicKeyFile = "rsa_public.der";
    private const string CertificateFile = "certificate.der";
    private const string CertificateProperty = "certificate";

    /// <summary>
    /// Static, so every instance shares one certificate and the files are read at most once per
    /// process. Lazy's default mode builds it only once even under concurrent first reads, and
    /// caches any exception it throws.
    /// </summary>
    private static readonly Lazy<X509Certificate2> LazyOwnCertificate =
        new(LoadOrCreateOwnCertificate);

    public X509Certificate2 OwnCertificate => LazyOwnCertificate.Value;

    private static RSA LoadOrCreateKeyPair()
    {
        string priv = Path.Combine(AppConfig.ConfigDir, PrivateKeyFile);
        string pub = Path.Combine(AppConfig.ConfigDir, PublicKeyFile);
        // Both files have to exist, but only the private key is read, since the PKCS#8 blob also
        // carries the public half.
        if (File.Exists(priv) && File.Exists(pub))
        {
            var imported = RSA.Create();
            imported.ImportPkcs8PrivateKey(File.ReadAllBytes(priv), out _);
            return imported;
        }
        Log.I("CertificateStore", "Generating a new RSA key pair");
        var generated = RSA.Create(2048);
        File.WriteAllBytes(priv, generated.ExportPkcs8PrivateKey());
        File.WriteAllBytes(pub, generated.ExportSubjectPublicKeyInfo());
        return generated;
    }

    private static X509Certificate2 LoadOrCreateOwnCertificate()
    {
        RSA key = LoadOrCreateKeyPair();
        string certPath = Path.Combine(AppConfig.ConfigDir, CertificateFile);
        byte[] certDer;
        if (File.Exists(certPath))
        {
            try
            {
                var existing = X509CertificateLoader.LoadCertificate(File.ReadAllBytes(certPath));
                DateTime now = DateTime.Now;
                // Reused only while now lies strictly between NotBefore and NotAfter, compared in
                // local time; otherwise, or when loading throws, a new certificate is made with
                // the same key.
                if (existing.NotAfter > now && existing.NotBefore < now)
                    return WithUsablePrivateKey(existing, key);
                Log.W("CertificateStore",
                    $"Own certificate out of its validity window ({existing.NotBefore:u} .. {existing.NotAfter:u}); regenerating");
            }
            catch (Exception e)
            {
                Log.E("CertificateStore", "Own certificate unreadable (" + e.Message + "); regenerating");
            }
        }
        // Written to disk before use, so the next start finds it inside its validity window.
        certDer = GenerateSelfSigned(key, AppConfig.DeviceId);
        File.WriteAllBytes(certPath, certDer);
        Log.I("CertificateStore", "Created a new self-signed certificate");
        return WithUsablePrivateKey(X509CertificateLoader.LoadCertificate(certDer), key);
    }

    /// <summary>
    /// Gets a self-signed certificate whose subject is the device id, valid from
    /// a year back to ten years ahead, signed with SHA-512 over RSA.
    /// </summary>
    internal static byte[] GenerateSelfSigned(RSA key, string deviceId)
    {
        var name = new X500DistinguishedNameBuilder();
        name.AddOrganizationName("KDE");
        name.AddOrganizationalUnitName("KDE Connect");
        name.AddCommonName(deviceId);
        X500DistinguishedName subject = name.Build();

        // Midnight-based validity: a certificate made on day D runs from D minus one year to D
        // plus ten years.
        DateTime today = DateTime.Today;
        var request = new CertificateRequest(
            subject, key, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
        using X509Certificate2 certificate = request.Create(
            subject,
            X509SignatureGenerator.CreateForRSA(key, RSASignaturePadding.Pkcs1),
            new DateTimeOffset(today.AddYears(-1)),
            new DateTimeOffset(today.AddYears(10)),
            new byte[] { 1 });
        return certificate.RawData;
    }

    /// <summary>
    /// <c>SslStream</c> needs the private key available a byte[]-created certificate
    /// doesn't expose, especially on Linux.
    /// </summary>
    internal static X509Certificate2 WithUsablePrivateKey(X509Certificate2 certificate, RSA key)
    {
        using X509Certificate2 paired = certificate.CopyWithPrivateKey(key);
        // The random password only protects this in-memory PKCS#12 round trip, which re-imports
        // the key in a form SslStream can use. UserKeySet keeps it in the user key store.
        string password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        byte[] pkcs12 = paired.Export(X509ContentType.Pfx, password);
        return X509CertificateLoader.LoadPkcs12(
            pkcs12, password, X509KeyStorageFlags.UserKeySet);
    }

    /// <summary>
    /// Only checks for a non-empty value, without parsing it, so an unreadable stored certificate
    /// still counts as present.
    /// </summary>
    public bool IsCertificateStored(string deviceId) =>
        AppConfig.DeviceProps(deviceId).Get(CertificateProperty, "").Length > 0;

    public X509Certificate2? GetDeviceCertificate(string deviceId)
    {
        string encoded = AppConfig.DeviceProps(deviceId).Get(CertificateProperty, "");
        if (encoded.Length == 0) return null;
        try
        {
            return X509CertificateLoader.LoadCertificate(DecodeBase64(encoded));
        }
        catch (Exception e)
        {
            Log.E("CertificateStore", "Stored certificate for " + deviceId + " is unreadable: " + e.Message);
            return null;
        }
    }

    public void StoreDeviceCertificate(string deviceId, X509Certificate2 certificate,
                                       Action<JavaProperties>? alsoMutate = null)
    {
        // The caller's extra changes run in the same mutation callback, after the certificate is
        // set.
        AppConfig.MutateDeviceProps(deviceId, props =>
        {
            props.Set(CertificateProperty, Convert.ToBase64String(certificate.RawData));
            alsoMutate?.Invoke(props);
        });
    }

    public void RemoveDeviceCertificate(string deviceId)
    {
        AppConfig.MutateDeviceProps(deviceId, props => props.Remove(CertificateProperty));
    }

    public string CertificateHash(X509Certificate2 certificate)
    {
        // SHA-256 over the whole DER certificate, as 32 lowercase hex pairs joined by colons,
        // which is 95 characters.
        byte[] digest = SHA256.HashData(certificate.RawData);
        return string.Join(":", digest.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
    }

    private static byte[] DecodeBase64(string encoded)
    {
      // Whitespace is stripped before decoding; malformed input throws FormatException, which
      // GetDeviceCertificate catches.
      return Convert.FromBase64String(
            new string(encoded.Where(c => !char.IsWhiteSpace(c)).ToArray()));
    }
}
