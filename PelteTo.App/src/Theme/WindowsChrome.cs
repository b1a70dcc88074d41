using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace PelteTo.App.Theme;

public static partial class WindowsChrome
{
    /// <summary>
    /// DWM attribute ids passed straight to DwmSetWindowAttribute; each value is an int, so the
    /// size argument is sizeof(int).
    /// </summary>
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaCaptionColor = 35;
    private const int PanelColorRef = 0x171310; // RGB(16,19,23) as a little-endian COLORREF

    [LibraryImport("dwmapi.dll")]
    private static partial int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Gives a window a title bar that fits the app: dark chrome with the app's panel colour and the
    /// PelteTo mark as the title icon.
    /// </summary>
    public static void Apply(Window window)
    {
        window.Icon ??= PelteToLogo.Render(256);
        // The handle exists only after SourceInitialized; applying earlier would see a zero hwnd,
        // so unshown windows defer until then.
        if (window.IsLoaded || PresentationSource.FromVisual(window) is not null)
            ApplyDwm(window);
        else
            window.SourceInitialized += (_, _) => ApplyDwm(window);
    }

    private static void ApplyDwm(Window window)
    {
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // A zero handle means no native window yet; skip rather than pass it to DWM.
            if (hwnd == 0) return;
            var dark = 1;
            DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref dark, sizeof(int));
            var caption = PanelColorRef;
            DwmSetWindowAttribute(hwnd, DwmwaCaptionColor, ref caption, sizeof(int));
        }
        catch
        {
            // Cosmetic only; an unthemed title bar is not worth breaking the UI for.
        }
    }
}
