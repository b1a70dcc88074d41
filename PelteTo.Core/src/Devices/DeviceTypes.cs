/*
 * Converts DeviceType values to and from protocol strings. Both directions fall back to Desktop,
 * so null, unknown or differently cased input reads as a desktop.
 */
using System.Security.Cryptography.X509Certificates;
using PelteTo.Core.Config;
using PelteTo.Core.Logging;

namespace PelteTo.Core.Devices;

public static class DeviceTypes
{
    /// <summary>Protocol names for device types; anything else maps to "desktop".</summary>
    public static string ToProtocolString(this DeviceType type) => type switch
    {
        DeviceType.Phone => "phone",
        DeviceType.Tablet => "tablet",
        DeviceType.Laptop => "laptop",
        DeviceType.Tv => "tv",
        _ => "desktop",
    };

    /// <summary>
    /// Matching is exact and ordinal: "Phone" or null both give Desktop.
    /// </summary>
    public static DeviceType FromProtocolString(string? s) => s switch
    {
        "phone" => DeviceType.Phone,
        "tablet" => DeviceType.Tablet,
        "laptop" => DeviceType.Laptop,
        "tv" => DeviceType.Tv,
        _ => DeviceType.Desktop,
    };
}
