namespace PelteTo.Media.Viewer;

/// <summary>The window that shows a device's screen. Open and OpenConnecting come on the UI thread; the others on
/// decoder, watchdog or socket threads.</summary>
public interface IRemoteDesktopViewer
{
    void Open(int width, int height);

    /// <summary>Opens before the size is known (touch devices); the stream's frames size it.</summary>
    void OpenConnecting();

    /// <summary>One decoded frame, packed BGRA.</summary>
    void Render(byte[] bgra, int width, int height);

    void ShowStatus(string text);

    void SetRemoteCursor(byte[] png, int hotX, int hotY, bool visible);

    void Close();
}
