using PelteTo.Core.Plugins;
using PelteTo.Core.Protocol;
using PelteTo.Media.Host;

namespace PelteTo.Media.Desktop;

/// <summary>What a device may do at the login screen: view the screen and send pointer and keys, nothing else.</summary>
public static class PreLoginAccessPolicy
{
    public static IReadOnlySet<string> Incoming { get; } =
        new HashSet<string> { RemoteDisplayPlugin.TypeDisplay, RemoteDisplayPlugin.TypeInput, MousepadPlugin.TypeRequest };

    public static IReadOnlySet<string> Outgoing { get; } = new HashSet<string> { RemoteDisplayPlugin.TypeDisplay };

    /// <summary>
    /// A viewer's packets only: its ready, stop and keyframe requests for the desktop, and its pointer. A host's cursor
    /// and a second-screen reply are not for the login screen; other types (the keys) are not the display's.
    /// </summary>
    public static bool AllowsDisplayPacket(NetworkPacket packet) =>
        packet.Type == RemoteDisplayPlugin.TypeInput
        || packet.Type == RemoteDisplayPlugin.TypeDisplay && !packet.Has("cursor") && packet.GetString("mode", "desktop") == "desktop";
}
