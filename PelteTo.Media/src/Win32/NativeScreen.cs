using System.Runtime.InteropServices;

namespace PelteTo.Media.Win32;

/// <summary>The primary screen's size, from GetSystemMetrics.</summary>
public static partial class NativeScreen
{
    private const int SmCxScreen = 0, SmCyScreen = 1;

    /// <summary>The primary screen in pixels; (0, 0) when it cannot be read, and callers then apply their own floor.</summary>
    public static (int Width, int Height) PrimaryScreenSize()
    {
        // Without user32 (not Windows) the call throws; a size of zero lets the caller's minimum decide.
        try { return (GetSystemMetrics(SmCxScreen), GetSystemMetrics(SmCyScreen)); }
        catch { return (0, 0); }
    }

    [LibraryImport("user32.dll")]
    private static partial int GetSystemMetrics(int index);
}
