namespace PelteTo.Media.Desktop;

/// <summary>
/// What to capture and how to encode it. It crosses to the SYSTEM worker as JSON, which rebuilds the same
/// EncoderPipeline there. Monitor is the GDI device name of the screen (such as \\.\DISPLAY2); empty means the primary.
/// </summary>
public sealed record DesktopCaptureOptions(string Monitor, int Fps, int Bitrate, string Codec,
    int ScaleWidth = 0, int ScaleHeight = 0, bool DrawMouse = true, bool Hdr = false, bool Vbr = false);
