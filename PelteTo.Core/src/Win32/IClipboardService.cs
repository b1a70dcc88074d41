namespace PelteTo.Core.Win32;

/// <summary>Text on a clipboard. <see cref="Changed"/> may fire on any thread, and SetText is called from socket threads.</summary>
public interface IClipboardService
{
    string? GetText();
    void SetText(string text);
    event Action Changed;
}
