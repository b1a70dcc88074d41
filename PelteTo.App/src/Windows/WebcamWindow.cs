/*
 * Shows a live webcam preview window built in code: a video surface with a mic-level dot, and a
 * bottom bar holding connection status, device status and a mic output picker. SubmitFrame can be
 * called from any thread; it stores the frame under a lock and queues at most one Render-priority
 * Present, which copies the newest frame into the bitmap. Status, audio-peak and close calls are
 * all marshalled onto the UI thread with BeginInvoke. Picking an output device raises
 * OutputDeviceChosen with that device's index, and only a user-initiated close calls the request's
 * OnClose.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using PelteTo.App.Theme;
using PelteTo.Media.Webcam;

namespace PelteTo.App.Windows;

/// <summary>Mirror-view window: blits BGRA frames into a <see cref="WriteableBitmap"/>,
/// mic dot pulses on outgoing audio.</summary>
public sealed class WebcamWindow : Window, IWebcamPreview
{
    private readonly Image _surface = new() { Stretch = Stretch.Uniform };
    private readonly Ellipse _micDot = new()
    {
        Width = 12, Height = 12,
        Fill = new SolidColorBrush(Color.FromRgb(67, 197, 131)),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(14, 0, 0, 14),
        Opacity = 0.1,
    };
    private readonly TextBlock _status = new()
    {
        Foreground = System.Windows.Media.Brushes.White,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private readonly TextBlock _deviceStatus = new()
    {
        Foreground = new SolidColorBrush(Color.FromRgb(143, 179, 245)),
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(10, 0, 0, 0),
    };

    private WriteableBitmap? _bitmap;
    private readonly object _frameLock = new();
    private byte[]? _pendingFrame;
    private int _pendingWidth, _pendingHeight;
    // Presents render only the most recent frame; superseded ones are dropped so a
    // slow Present never blocks the Dispatcher queue from draining.
    private bool _renderScheduled;

    public event Action<int>? OutputDeviceChosen;

    private readonly ComboBox _outputPicker = new() { Width = 220, Margin = new Thickness(10, 0, 0, 0) };
    /// <summary>
    /// Parallel to the picker's items: combo position i maps to _outputs[i].Index, the device
    /// number passed to OutputDeviceChosen.
    /// </summary>
    private readonly List<(int Index, string Name)> _outputs;

    /// <summary>
    /// Set only by IWebcamPreview.Close, so the Closed handler can tell that close apart from the
    /// user's.
    /// </summary>
    private bool _closedByCode;

    public WebcamWindow(WebcamPreviewRequest request)
    {
        Title = $"{request.DeviceName} — Webcam";
        Width = 720;
        Height = 480;
        Background = new SolidColorBrush(Color.FromRgb(10, 12, 15));

        var grid = new Grid { Background = new SolidColorBrush(Color.FromRgb(10, 12, 15)) };
        grid.Children.Add(_surface);
        grid.Children.Add(_micDot);

        var bar = new DockPanel
        {
            Background = new SolidColorBrush(Color.FromRgb(20, 23, 27)),
            LastChildFill = false,
        };
        bar.Children.Add(_status);
        bar.Children.Add(_deviceStatus);
        var micLabel = new TextBlock
        {
            Text = "Mic output:",
            Foreground = new SolidColorBrush(Color.FromRgb(179, 182, 186)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0),
        };
        DockPanel.SetDock(_outputPicker, Dock.Right);
        DockPanel.SetDock(micLabel, Dock.Right);
        bar.Children.Add(micLabel);
        bar.Children.Add(_outputPicker);

        _outputs = MicRenderer.OutputDevices().ToList();
        foreach (var d in _outputs)
        {
            _outputPicker.Items.Add(d.Name);
        }
        var cable = MicRenderer.AutoSelectCableInput();
        // If no output matches the auto-selected cable device, FindIndex returns -1 and the first
        // device is selected instead.
        var sel = _outputs.FindIndex(d => d.Index == cable);
        _outputPicker.SelectedIndex = sel >= 0 ? sel : 0;
        // Subscribed after the initial selection is set, so the preselected device does not raise
        // OutputDeviceChosen; only later changes do.
        _outputPicker.SelectionChanged += (_, _) =>
        {
            if (_outputPicker.SelectedIndex >= 0)
                OutputDeviceChosen?.Invoke(_outputs[_outputPicker.SelectedIndex].Index);
        };

        var content = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        content.Children.Add(bar);
        content.Children.Add(grid);
        Content = content;

        _status.Text = "Connecting…";
        _status.Margin = new Thickness(12, 0, 0, 0);
        WindowsChrome.Apply(this);
        Closed += (_, _) => { if (!_closedByCode) request.OnClose(); };

        Show();
    }

    // Coalesce: keep only the latest frame and present it at most once per
    // render pass.
    public void SubmitFrame(byte[] bgra, int width, int height)
    {
        lock (_frameLock)
        {
            _pendingFrame = bgra;
            _pendingWidth = width;
            _pendingHeight = height;
            // The already queued Present reads the pending fields when it runs, so it picks up
            // this newer frame without a second dispatch.
            if (_renderScheduled) return;
            _renderScheduled = true;
        }
        // Queued outside the lock, so _frameLock is not held while posting to the dispatcher.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, (Action)Present);
    }

    private void Present()
    {
        byte[]? bgra;
        int width, height;
        lock (_frameLock)
        {
            bgra = _pendingFrame;
            width = _pendingWidth;
            height = _pendingHeight;
            _pendingFrame = null;
            // Clearing the flag in the same lock as taking the frame means any frame submitted
            // afterwards schedules a fresh Present. E.g. frames A, B and C arriving before Present
            // runs cause one dispatch that draws C; a frame D arriving during WritePixels queues
            // another.
            _renderScheduled = false;
        }
        if (bgra is null) return;
        // The bitmap is reallocated and rebound only when dimensions change, e.g. going from
        // 640×480 to 1280×720; otherwise pixels go into the existing one.
        if (_bitmap is null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
        {
            _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
            _surface.Source = _bitmap;
        }
        // Bgra32 uses 4 bytes per pixel, so a 640-wide frame has a 2560-byte stride and the array
        // must hold stride × height bytes.
        _bitmap.WritePixels(new Int32Rect(0, 0, width, height), bgra, width * 4, 0);
    }

    /// <summary>
    /// The peak is scaled against 32767, so a peak of 16384 gives about 0.5 opacity; quiet input
    /// stays at 0.1 so the dot never disappears.
    /// </summary>
    public void NoteAudioPeak(int peak) => Dispatcher.BeginInvoke(() =>
        _micDot.Opacity = Math.Clamp(peak / (double)short.MaxValue, 0.1, 1));

    public void SetStatus(string text) => Dispatcher.BeginInvoke(() => _status.Text = text);

    public void SetDeviceStatus(string text) => Dispatcher.BeginInvoke(() => _deviceStatus.Text = text);

    void IWebcamPreview.Close()
    {
        // The flag is set on the UI thread right before Close, so the Closed handler that runs
        // during Close sees it and skips request.OnClose.
        Dispatcher.BeginInvoke(() =>
        {
            _closedByCode = true;
            Close();
        });
    }
}
