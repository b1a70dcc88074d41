using PelteTo.Core.Plugins;
using PelteTo.Core.Protocol;
using PelteTo.Core.Win32;

namespace PelteTo.Tests.Support;

/// <summary>A clipboard in memory that raises Changed on every write, as the system one does. It reaches the devices'
/// clipboard plugins through ClipboardPlugin's seam, registered with the plugin factory under the "clipboard" key; the
/// built-in one cannot start here, where there is no Windows clipboard.</summary>
internal sealed class TestClipboard : IClipboardService
{
    public static TestClipboard Instance { get; } = new();

    private volatile string? _text;

    public event Action? Changed;

    public static void Register() => PluginFactory.RegisterExtra(new PluginDescriptor("clipboard",
        [NetworkPacket.TypeClipboard, NetworkPacket.TypeClipboardConnect], [NetworkPacket.TypeClipboard],
        (device, manager) => new ClipboardPlugin(device, manager, Instance)));

    public string? GetText() => _text;

    public void SetText(string text)
    {
        _text = text;
        Changed?.Invoke();
    }

    event Action IClipboardService.Changed { add => Changed += value; remove => Changed -= value; }
}
