namespace PelteTo.Media.Transport;

/// <summary>Carries encoded access units (length-prefixed NAL units) from the host to one viewer.</summary>
public interface IDisplayStreamer : IDisposable
{
    void SendAccessUnit(byte[] accessUnit, bool isKeyframe);
}
