using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelteTo.App.Theme;
using PelteTo.Core.Logging;
using PelteTo.Media.Viewer;

namespace PelteTo.App.Windows;

/// <summary>Shows a device's screen from decoded BGRA frames, draws the device's own cursor over
/// it, and sends pointer, wheel and keyboard input back through the request.</summary>
public sealed class RemoteDesktopWindow : Window, IRemoteDesktopViewer
{
    private readonly ViewerRequest _request;
    // The background makes the letterbox bars hit-testable, so moves there still update the cursor.
    private readonly Grid _stage = new() { Background = Brushes.Black, ClipToBounds = true };
    private readonly Image _surface = new() { Stretch = Stretch.Uniform };
    private readonly Canvas _overlay = new() { IsHitTestVisible = false };
    private readonly Image _cursor = new() { Visibility = Visibility.Collapsed };
    private readonly TextBlock _status = new()
    {
        Foreground = Brushes.White,
        Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
        Padding = new Thickness(10, 4, 10, 4),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Visibility = Visibility.Collapsed,
    };
    private readonly CaptureKeyboardHook _hook;

    private WriteableBitmap? _bitmap;
    private readonly object _frameLock = new();
    private byte[]? _pendingFrame;
    private int _pendingWidth, _pendingHeight;
    // Presents render only the most recent frame; superseded ones are dropped so a
    // slow Present never blocks the Dispatcher queue from draining.
    private bool _renderScheduled;
    // OpenConnecting does not know the picture size; the first frame sizes the window.
    private bool _sizeFromFirstFrame;

    private BitmapSource? _remoteCursor;
    private int _hotX, _hotY;
    private bool _remoteCursorVisible;

    private readonly HashSet<MouseButton> _buttonsDown = new();
    // Cleared by the hook's Alt+Esc release; set again on the next activation.
    private bool _capturing;
    private bool _closedByCode;
    private bool _closed;

    public RemoteDesktopWindow(ViewerRequest request)
    {
        _request = request;
        Title = $"{request.DeviceName} — {request.Transport}";
        Width = 1024;
        Height = 640;
        Background = Brushes.Black;

        _overlay.Children.Add(_cursor);
        _stage.Children.Add(_surface);
        _stage.Children.Add(_overlay);
        _stage.Children.Add(_status);
        Content = _stage;

        _stage.MouseMove += OnStageMouseMove;
        _stage.MouseDown += OnStageMouseDown;
        _stage.MouseUp += OnStageMouseUp;
        _stage.MouseWheel += OnStageMouseWheel;
        _stage.MouseLeave += (_, _) => UpdateCursor(default, false);
        _stage.LostMouseCapture += OnStageLostMouseCapture;

        _hook = new CaptureKeyboardHook(() => _capturing && IsActive, ForwardChord, () => _capturing = false);
        Activated += (_, _) =>
        {
            _capturing = true;
            _hook.Install();
            Keyboard.Focus(this);
        };
        Deactivated += (_, _) => _hook.Remove();
        Closed += (_, _) =>
        {
            _closed = true;
            _hook.Dispose();
            if (!_closedByCode) request.OnClosed();
        };
        WindowsChrome.Apply(this);
    }

    // ---- IRemoteDesktopViewer ----

    public void Open(int width, int height)
    {
        FitTo(width, height);
        SetStatus("Connecting…");
        Show();
    }

    public void OpenConnecting()
    {
        _sizeFromFirstFrame = true;
        SetStatus("Connecting…");
        Show();
    }

    // Coalesce: keep only the latest frame and present it at most once per
    // render pass.
    public void Render(byte[] bgra, int width, int height)
    {
        lock (_frameLock)
        {
            _pendingFrame = bgra;
            _pendingWidth = width;
            _pendingHeight = height;
            // A Present is already queued and will pick up this newer frame.
            if (_renderScheduled) return;
            _renderScheduled = true;
        }
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, (Action)Present);
    }

    public void ShowStatus(string text) => Dispatcher.BeginInvoke(() => SetStatus(text));

    public void SetRemoteCursor(byte[] png, int hotX, int hotY, bool visible)
    {
        // Decoded here, off the UI thread; freezing makes the image usable on the dispatcher.
        BitmapSource? image = null;
        if (visible && png.Length > 0)
        {
            try
            {
                using var stream = new MemoryStream(png);
                var frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                frame.Freeze();
                image = frame;
            }
            catch (Exception ex)
            {
                Log.W("RemoteDesktop", "Unreadable remote cursor: " + ex.Message);
            }
        }
        Dispatcher.BeginInvoke(() =>
        {
            // A visible update without an image keeps the shape already shown.
            if (image is not null)
            {
                _remoteCursor = image;
                _cursor.Source = image;
                _hotX = hotX;
                _hotY = hotY;
            }
            _remoteCursorVisible = visible;
            var p = Mouse.GetPosition(_stage);
            UpdateCursor(p, TryMap(p, out _, out _));
        });
    }

    // Explicit, so Window.Close (UI thread only) does not stand in for it when the plugin calls
    // from its own threads.
    void IRemoteDesktopViewer.Close()
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_closed) return;
            // Set before Close so the Closed handler does not report a user close back to the
            // plugin that asked for this one.
            _closedByCode = true;
            Close();
        });
    }

    // ---- drawing ----

    private void Present()
    {
        byte[]? bgra;
        int width, height;
        lock (_frameLock)
        {
            bgra = _pendingFrame;
            width = _pendingWidth;
            height = _pendingHeight;
            // Cleared together under the lock, so a frame submitted after this point schedules a
            // fresh Present rather than being lost.
            _pendingFrame = null;
            _renderScheduled = false;
        }
        if (bgra is null) return;
        if (_bitmap is null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
        {
            _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
            _surface.Source = _bitmap;
        }
        _bitmap.WritePixels(new Int32Rect(0, 0, width, height), bgra, width * 4, 0);

        if (_sizeFromFirstFrame)
        {
            _sizeFromFirstFrame = false;
            FitTo(width, height);
        }
        // The status messages only matter while no picture is arriving.
        if (_status.Visibility == Visibility.Visible)
            SetStatus("");
    }

    private void SetStatus(string text)
    {
        _status.Text = text;
        _status.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Sizes the window to show width×height device pixels 1:1, shrunk to fit the work area.</summary>
    private void FitTo(int width, int height)
    {
        var work = SystemParameters.WorkArea;
        var frame = SystemParameters.WindowNonClientFrameThickness;
        double chromeW = frame.Left + frame.Right;
        double chromeH = frame.Top + frame.Bottom;
        // WPF sizes are in 1/96 inch; at 150 % a device pixel is 2/3 of a unit.
        var dpi = VisualTreeHelper.GetDpi(this);
        double w = width / dpi.DpiScaleX;
        double h = height / dpi.DpiScaleY;
        double scale = Math.Min(1.0, Math.Min((work.Width - chromeW) / w, (work.Height - chromeH) / h));
        Width = w * scale + chromeW;
        Height = h * scale + chromeH;
        Left = work.Left + (work.Width - Width) / 2;
        Top = work.Top + (work.Height - Height) / 2;
    }

    /// <summary>Where the picture sits in the stage once Stretch.Uniform has letterboxed it.</summary>
    private Rect PictureRect()
    {
        if (_bitmap is null || _stage.ActualWidth <= 0 || _stage.ActualHeight <= 0)
            return Rect.Empty;
        double scale = Math.Min(_stage.ActualWidth / _bitmap.PixelWidth, _stage.ActualHeight / _bitmap.PixelHeight);
        double w = _bitmap.PixelWidth * scale;
        double h = _bitmap.PixelHeight * scale;
        return new Rect((_stage.ActualWidth - w) / 2, (_stage.ActualHeight - h) / 2, w, h);
    }

    /// <summary>Maps a stage point to 0..1 within the picture; false when it lies outside it.</summary>
    private bool TryMap(Point p, out double x, out double y)
    {
        x = y = 0;
        var r = PictureRect();
        if (r.IsEmpty) return false;
        x = (p.X - r.X) / r.Width;
        y = (p.Y - r.Y) / r.Height;
        return x is >= 0 and <= 1 && y is >= 0 and <= 1;
    }

    private void UpdateCursor(Point p, bool inside)
    {
        bool show = inside && _remoteCursorVisible && _remoteCursor is not null && _bitmap is not null;
        _cursor.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // The local arrow would cover the device's own cursor, which is the one that tells the truth.
        _stage.Cursor = show ? Cursors.None : null;
        if (!show) return;
        // Scaled like the picture, so the cursor keeps its size relative to the remote screen.
        double scale = PictureRect().Width / _bitmap!.PixelWidth;
        _cursor.Width = _remoteCursor!.PixelWidth * scale;
        _cursor.Height = _remoteCursor.PixelHeight * scale;
        Canvas.SetLeft(_cursor, p.X - _hotX * scale);
        Canvas.SetTop(_cursor, p.Y - _hotY * scale);
    }

    // ---- input ----

    private void OnStageMouseMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(_stage);
        bool inside = TryMap(p, out var x, out var y);
        if (inside) _request.OnPointer("move", x, y);
        UpdateCursor(p, inside);
    }

    private void OnStageMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (PhaseFor(e.ChangedButton, true) is not { } phase) return;
        if (!TryMap(e.GetPosition(_stage), out var x, out var y)) return;
        _buttonsDown.Add(e.ChangedButton);
        // Captured so the matching release is seen even off the picture.
        _stage.CaptureMouse();
        _request.OnPointer(phase, x, y);
        e.Handled = true;
    }

    private void OnStageMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (PhaseFor(e.ChangedButton, false) is not { } phase) return;
        // Only ups whose down was sent; clamped rather than dropped off the picture, so the
        // button is never left held on the device.
        if (!_buttonsDown.Remove(e.ChangedButton)) return;
        TryMap(e.GetPosition(_stage), out var x, out var y);
        _request.OnPointer(phase, Math.Clamp(x, 0, 1), Math.Clamp(y, 0, 1));
        if (_buttonsDown.Count == 0) _stage.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void OnStageLostMouseCapture(object sender, MouseEventArgs e)
    {
        // Capture lost mid-press (e.g. another window took focus): release what the device holds.
        if (_buttonsDown.Count == 0) return;
        TryMap(e.GetPosition(_stage), out var x, out var y);
        foreach (var button in _buttonsDown)
            _request.OnPointer(PhaseFor(button, false)!, Math.Clamp(x, 0, 1), Math.Clamp(y, 0, 1));
        _buttonsDown.Clear();
    }

    private void OnStageMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!TryMap(e.GetPosition(_stage), out _, out _)) return;
        // One notch is 120; positive is the wheel turned away from the user.
        _request.OnScroll(0, e.Delta / 120.0);
        e.Handled = true;
    }

    private static string? PhaseFor(MouseButton button, bool down) => button switch
    {
        MouseButton.Left => down ? "down" : "up",
        MouseButton.Right => down ? "rightDown" : "rightUp",
        MouseButton.Middle => down ? "middleDown" : "middleUp",
        _ => null,
    };

    /// <summary>Chords the hook grabbed (with Ctrl, Alt or Win) go out as special or modified keys.</summary>
    private void ForwardChord(string? text, int? specialKey, bool ctrl, bool alt, bool shift, bool win)
    {
        if (specialKey is { } code)
            _request.OnSpecialKey(code, ctrl, alt, shift, win);
        else if (text is not null)
            _request.OnModifiedKey(text, ctrl, alt, shift, win);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // The hook leaves special keys without Ctrl/Alt/Win to the window; sent here, and handled
        // so Tab and the arrows do not move focus locally.
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != 0) return;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (CaptureKeyboardHook.SpecialKeyForVk((uint)KeyInterop.VirtualKeyFromKey(key)) is not { } code) return;
        _request.OnSpecialKey(code, false, false, (Keyboard.Modifiers & ModifierKeys.Shift) != 0, false);
        e.Handled = true;
    }

    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        base.OnTextInput(e);
        // Enter, Tab, Backspace and Esc also arrive as control characters; they already went out
        // as special keys.
        if (e.Text.Length == 0 || e.Text.All(char.IsControl)) return;
        _request.OnText(e.Text);
        e.Handled = true;
    }
}
