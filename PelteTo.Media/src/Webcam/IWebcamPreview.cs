namespace PelteTo.Media.Webcam;

/// <summary>The webcam's preview window. Every call but the event subscription comes off the UI thread.</summary>
public interface IWebcamPreview
{
    /// <summary>The user picked the output that plays the device's microphone (an index of MicRenderer.OutputDevices).</summary>
    event Action<int> OutputDeviceChosen;

    void SubmitFrame(byte[] bgra, int width, int height);

    void SetStatus(string text);

    /// <summary>Whether the feed is also offered as a camera device.</summary>
    void SetDeviceStatus(string text);

    /// <summary>The loudest 16-bit sample of the latest audio datagram.</summary>
    void NoteAudioPeak(int peak);

    void Close();
}

/// <summary>What the app needs to open a preview window.</summary>
public sealed class WebcamPreviewRequest
{
    public required string DeviceName { get; init; }

    /// <summary>Called when the user closes the window.</summary>
    public required Action OnClose { get; init; }
}
