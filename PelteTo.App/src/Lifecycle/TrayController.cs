using System.Windows;
using System.Windows.Controls;

using PelteTo.Core.Logging;

namespace PelteTo.App.Lifecycle;

/// <summary>
/// The system tray icon: double-click opens the Control Center, and a right-click menu offers
/// open, refresh devices and quit.
/// </summary>
public sealed class TrayController : IDisposable
{
    private readonly H.NotifyIcon.TaskbarIcon _icon;
    private bool _hiddenNoticeShown;

    public TrayController(Action openControlCenter, Action refreshDevices, Action quit)
    {
        _icon = new H.NotifyIcon.TaskbarIcon
        {
            ToolTipText = "PelteTo",
            Icon = RenderTrayIcon(64)
        };
        _icon.TrayMouseDoubleClick += (_, _) => openControlCenter();

        var menu = new ContextMenu();
        menu.Items.Add(MenuItemFor("Open PelteTo", openControlCenter));
        menu.Items.Add(MenuItemFor("Refresh devices", refreshDevices));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItemFor("Quit", quit));
        _icon.ContextMenu = menu;

        // Creates the tray icon immediately instead of waiting for it to be shown in a visual
        // tree.
        _icon.ForceCreate(false);
    }

    // H.NotifyIcon wants a legacy System.Drawing.Icon; build one from the shared WPF logo render.
    private static System.Drawing.Icon RenderTrayIcon(int size)
    {
        // Round-trips the WPF render through PNG so System.Drawing can load it as a Bitmap.
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(Theme.PelteToLogo.Render(size)));
        using var stream = new System.IO.MemoryStream();
        encoder.Save(stream);
        stream.Position = 0;
        using var bitmap = new System.Drawing.Bitmap(stream);
        // The icon wraps the HICON from GetHicon; disposing the Bitmap does not free that handle.
        return System.Drawing.Icon.FromHandle(bitmap.GetHicon());
    }

    private static MenuItem MenuItemFor(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>A balloon notification, used to tell a closed-to-tray user the app is still running.</summary>
    public void Notify(string title, string text, TraySeverity severity = TraySeverity.None)
    {
        try
        {
            _icon.ShowNotification(
                title,
                text.Length == 0 ? " " : text,
                severity switch
                {
                    TraySeverity.Info => H.NotifyIcon.Core.NotificationIcon.Info,
                    TraySeverity.Warning => H.NotifyIcon.Core.NotificationIcon.Warning,
                    TraySeverity.Error => H.NotifyIcon.Core.NotificationIcon.Error,
                    _ => H.NotifyIcon.Core.NotificationIcon.None
                });
        }
        catch (Exception ex)
        {
            Log.W(Log.Tray, "Notification failed: " + ex.Message);
        }
    }

    /// <summary>Shows the "still running in the tray" notice — but only the first time.</summary>
    public void ShowHiddenNoticeOnce()
    {
        // The flag lasts for this controller's lifetime, so repeated hides show the notice once
        // per run.
        if (_hiddenNoticeShown) return;
        _hiddenNoticeShown = true;
        Notify("PelteTo", "Still running in the status bar. Double-click the icon to reopen.");
    }

    public void Dispose()
    {
        System.Drawing.Icon? icon = _icon.Icon;
        _icon.Dispose();
        // The icon does not own the HICON that GetHicon made, so the handle is destroyed here.
        if (icon != null) DestroyIcon(icon.Handle);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);
}

public enum TraySeverity
{
    None,
    Info,
    Warning,
    Error
}
