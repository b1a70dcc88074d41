/*
 * Sets up process-wide state once for the whole test assembly and provides a polling wait. Init
 * runs as a module initializer, before any test code. The environment variables, discovery address
 * and extra plugins are therefore in place before any Pc or DeviceManager is built. Pc and
 * SshServer both use Until to wait on conditions set by other threads.
 */
using System.Runtime.CompilerServices;
using PelteTo.Core.Config;
using PelteTo.Core.Plugins;
using PelteTo.Media.Audio;
using PelteTo.Media.Host;
using PelteTo.Media.Plugins;
using PelteTo.Media.Webcam;

// The PC side binds UDP 1716, so only one test may run a device manager at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelteTo.Tests.Support;

internal static class TestEnvironment
{
    /// <summary>A fresh settings folder and home for the whole run; announcements go to loopback, never broadcast.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // A new GUID-named folder for each run keeps settings and home apart from earlier runs and
        // from the user's real ones.
        string root = Path.Combine(Path.GetTempPath(), "pelteto-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("PELTETO_CONFIG_DIR", Path.Combine(root, "config"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(root, "home"));
        AppConfig.DiscoveryAddress = "127.0.0.1";
        TestClipboard.Register();
        // The media plugins, registered as App.OnStartup registers them.
        PluginFactory.RegisterExtra(new PluginDescriptor("remotedisplay",
            [RemoteDisplayPlugin.TypeDisplay, RemoteDisplayPlugin.TypeInput], [RemoteDisplayPlugin.TypeRequest],
            (d, m) => new RemoteDisplayPlugin(d, m)));
        PluginFactory.RegisterExtra(new PluginDescriptor("remotedesktopclient", [],
            ["kdeconnect.remotedisplay", "kdeconnect.remotedisplay.input", "kdeconnect.mousepad.request"],
            (d, m) => new RemoteDesktopClientPlugin(d, m)));
        PluginFactory.RegisterExtra(new PluginDescriptor("webcam", [WebcamPlugin.PacketType], [WebcamPlugin.PacketType],
            (d, m) => new WebcamPlugin(d, m)));
        PluginFactory.RegisterExtra(new PluginDescriptor("audiosharing",
            [AudioSharingPlugin.TypeAudio, AudioSharingPlugin.TypeRequest], [AudioSharingPlugin.TypeAudio, AudioSharingPlugin.TypeRequest],
            (d, m) => new AudioSharingPlugin(d, m)));
    }

    public static void Until(Func<bool> condition, string what, int timeoutMs = 10_000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        // The condition is checked before the deadline, so one that is already true returns at
        // once. Otherwise it is checked again every 20 ms. With the default 10,000 ms, the wait
        // gives up after about 500 checks and throws a TimeoutException naming what it waited for.
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for " + what);
            Thread.Sleep(20);
        }
    }
}
