using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using PelteTo.Core.Config;
using PelteTo.Core.Protocol;
using PelteTo.Core.Security;

namespace PelteTo.Core.Devices;

/// <summary>What a device said about itself in its identity packet, and the certificate it presented over TLS.</summary>
public sealed class DeviceInfo
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public DeviceType Type { get; init; }
    public int ProtocolVersion { get; init; }
    /// <summary>The peer's TLS certificate; null only for a record that has none.</summary>
    public X509Certificate2? Certificate { get; set; }
    /// <summary>The packet types the device takes; null when unknown (a device loaded from settings).</summary>
    public IReadOnlySet<string>? IncomingCapabilities { get; init; }

    /// <summary>A paired device's record after a restart; null unless it holds a certificate and is marked paired.</summary>
    public static DeviceInfo? LoadFromSettings(string deviceId, ICertificateStore certificates)
    {
        JavaProperties props = AppConfig.DeviceProps(deviceId);
        if (props.Get("paired") != "true") return null;
        X509Certificate2? certificate = certificates.GetDeviceCertificate(deviceId);
        if (certificate == null) return null;
        return new DeviceInfo
        {
            Id = deviceId,
            Name = props.Get("deviceName", deviceId),
            Type = DeviceTypes.FromProtocolString(props.Get("deviceType")),
            ProtocolVersion = int.TryParse(props.Get("protocolVersion"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int version) ? version : 7,
            Certificate = certificate,
        };
    }

    internal static DeviceInfo FromIdentity(NetworkPacket identity, X509Certificate2 certificate) => new()
    {
        Id = identity.GetString("deviceId"),
        Name = identity.GetString("deviceName", "Unnamed device"),
        Type = DeviceTypes.FromProtocolString(identity.GetString("deviceType")),
        ProtocolVersion = identity.GetInt("protocolVersion", 7),
        Certificate = certificate,
        IncomingCapabilities = identity.GetStringSet("incomingCapabilities"),
    };
}
