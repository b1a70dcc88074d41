namespace PelteTo.Core.Devices;

/// <summary>The kind of device, as named by the identity packet's "deviceType" (see <see cref="DeviceTypes"/>).</summary>
public enum DeviceType
{
    Desktop,
    Laptop,
    Phone,
    Tablet,
    Tv,
}
