using System.Runtime.InteropServices;
using NAudio;
using NAudio.Wave;
using PelteTo.Core.Logging;

namespace PelteTo.Media.Webcam;

/// <summary>
/// Plays the device's microphone (16-bit little-endian mono PCM from the network) on a WaveOut device, typically a
/// virtual audio cable's input so that other programs can record it. Device indexes are WaveOut device numbers.
/// </summary>
public sealed class MicRenderer : IDisposable
{
    private const string Tag = "MicRenderer";
    /// <summary>Matched as substrings because WaveOut cuts product names to 31 characters.</summary>
    private static readonly string[] CableNames = ["CABLE Input", "VB-Audio", "Virtual Audio Cable"];

    private readonly object _lock = new();
    private int _sampleRate;
    private int _deviceIndex = -1; // WAVE_MAPPER: the default output until one is chosen
    private WaveOutEvent? _output;
    private BufferedWaveProvider? _buffer;
    private bool _warned, _disposed;

    /// <summary>Never throws: without a usable output the samples are dropped.</summary>
    public MicRenderer(int sampleRate)
    {
        _sampleRate = sampleRate;
        lock (_lock) Rebuild();
    }

    public void SetSampleRate(int sampleRate)
    {
        lock (_lock)
        {
            if (_disposed || sampleRate == _sampleRate) return;
            _sampleRate = sampleRate;
            Rebuild();
        }
    }

    public void SetOutputDevice(int deviceIndex)
    {
        lock (_lock)
        {
            if (_disposed || deviceIndex == _deviceIndex) return;
            _deviceIndex = deviceIndex;
            Rebuild();
        }
    }

    /// <summary>Queues samples from the socket thread; when the output falls behind, the overflow is dropped.</summary>
    public void Write(byte[] buffer, int count)
    {
        lock (_lock)
        {
            // An odd byte would shift every later sample by half, so it is dropped.
            count &= ~1;
            if (_buffer == null || count <= 0) return;
            _buffer.AddSamples(buffer, 0, count);
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            Close();
        }
    }

    /// <summary>The WaveOut devices as (device number, product name); empty when they cannot be listed.</summary>
    public static IEnumerable<(int Index, string Name)> OutputDevices()
    {
        try
        {
            // NAudio's WaveOut class (DeviceCount, GetCapabilities) ships only for net*-windows; these are the calls it makes.
            var devices = new List<(int, string)>();
            int count = WaveInterop.waveOutGetNumDevs();
            for (int i = 0; i < count; i++)
            {
                if (WaveInterop.waveOutGetDevCaps(i, out var caps, Marshal.SizeOf<WaveOutCapabilities>()) == MmResult.NoError)
                    devices.Add((i, caps.ProductName));
            }
            return devices;
        }
        catch { return []; }
    }

    /// <summary>The first output that is a virtual audio cable's input, or -1 when there is none.</summary>
    public static int AutoSelectCableInput()
    {
        foreach (var (index, name) in OutputDevices())
        {
            if (CableNames.Any(cable => name.Contains(cable, StringComparison.OrdinalIgnoreCase))) return index;
        }
        return -1;
    }

    /// <summary>Replaces the output with one at the current rate and device; called with the lock held.</summary>
    private void Rebuild()
    {
        Close();
        WaveOutEvent? output = null;
        try
        {
            // A short buffer that discards on overflow keeps the delay from growing when packets arrive in bursts.
            var buffer = new BufferedWaveProvider(new WaveFormat(_sampleRate, 16, 1))
            {
                DiscardOnBufferOverflow = true, BufferDuration = TimeSpan.FromMilliseconds(200),
            };
            output = new WaveOutEvent { DeviceNumber = _deviceIndex, DesiredLatency = 100 };
            output.Init(buffer);
            output.Play();
            _output = output;
            _buffer = buffer;
        }
        catch (Exception ex)
        {
            try { output?.Dispose(); } catch { }
            if (!_warned) Log.W(Tag, $"No audio output could be opened ({ex.Message}); the microphone is not played");
            _warned = true;
        }
    }

    private void Close()
    {
        var output = _output;
        _output = null;
        _buffer = null;
        if (output == null) return;
        try
        {
            output.Stop();
            output.Dispose();
        }
        catch (Exception ex) { Log.W(Tag, "Closing the audio output failed: " + ex.Message); }
    }
}
