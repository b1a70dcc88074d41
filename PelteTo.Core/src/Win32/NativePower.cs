using System.Runtime.InteropServices;

namespace PelteTo.Core.Win32;

/// <summary>This PC's battery, from GetSystemPowerStatus.</summary>
public static partial class NativePower
{
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte AcLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public uint BatteryLifeTime;
        public uint BatteryFullLifeTime;
    }

    /// <summary>The charge in percent and whether mains power is on; null when there is no battery or it is unknown.</summary>
    public static (int Level, bool Charging)? ReadBattery()
    {
        if (!GetSystemPowerStatus(out SystemPowerStatus status)) return null;
        // Flag 128 means no system battery and 255 an unknown status; a percentage of 255 is unknown too.
        if (status.BatteryFlag is 128 or 255 || status.BatteryLifePercent > 100) return null;
        return (status.BatteryLifePercent, status.AcLineStatus == 1);
    }

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetSystemPowerStatus(out SystemPowerStatus status);
}
