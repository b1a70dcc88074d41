namespace PelteTo.Core.Config;

/// <summary>
/// Every setting, in properties files under <see cref="ConfigDir"/>: one global file and one file per known device
/// (its pinned certificate, name, type, pairing and per-device preferences). Values are read from disk on each
/// access, so a change made by one part of the program is seen by all of them.
/// </summary>
public static class AppConfig
{
    private const string GlobalFile = "pelteto.properties";
    private const string DevicesFolder = "devices";
    private const string Comment = "PelteTo settings";
    private static readonly object FileLock = new();

    /// <summary>
    /// PELTETO_CONFIG_DIR when set (the login-screen agent points it at the user's folder), else %APPDATA%\PelteTo.
    /// Resolved on every call and created if missing. Nothing here logs: the log file lives in this folder.
    /// </summary>
    public static string ConfigDir
    {
        get
        {
            string? overridden = Environment.GetEnvironmentVariable("PELTETO_CONFIG_DIR");
            string dir = string.IsNullOrEmpty(overridden)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelteTo")
                : overridden;
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>This device's id, generated once: it names our certificate and identity packets.</summary>
    public static string DeviceId
    {
        get
        {
            lock (FileLock)
            {
                JavaProperties props = JavaProperties.Load(GlobalPath);
                string? id = props.Get("deviceId");
                if (!string.IsNullOrEmpty(id)) return id;
                id = Guid.NewGuid().ToString("N");
                props.Set("deviceId", id);
                props.Store(GlobalPath, Comment);
                return id;
            }
        }
    }

    public static string DeviceName => GetString("deviceName", Environment.MachineName);

    /// <summary>Where our UDP identity goes; tests point it at loopback.</summary>
    public static string DiscoveryAddress
    {
        get => GetString("discoveryAddress", "255.255.255.255");
        set => SetString("discoveryAddress", value);
    }

    public static bool RelayEnabled { get => GetBool("relayEnabled", false); set => SetBool("relayEnabled", value); }

    /// <summary>"host:port" of the internet relay; empty when none is configured.</summary>
    public static string RelayHost { get => GetString("relayHost", ""); set => SetString("relayHost", value); }

    public static bool RelayAllowClipboard { get => GetBool("relayAllowClipboard", false); set => SetBool("relayAllowClipboard", value); }
    public static bool RelayAllowNotifications { get => GetBool("relayAllowNotifications", false); set => SetBool("relayAllowNotifications", value); }
    public static bool RelayAllowRemoteInput { get => GetBool("relayAllowRemoteInput", false); set => SetBool("relayAllowRemoteInput", value); }

    public static bool ClipboardAutoSend { get => GetBool("clipboardAutoSend", true); set => SetBool("clipboardAutoSend", value); }
    public static bool ClipboardAutoReceive { get => GetBool("clipboardAutoReceive", true); set => SetBool("clipboardAutoReceive", value); }

    public static bool AutoUpdate { get => GetBool("autoUpdate", false); set => SetBool("autoUpdate", value); }

    /// <summary>The update feed's address; empty means no feed, so this build counts as current.</summary>
    public static string UpdateUrl { get => GetString("updateUrl", ""); set => SetString("updateUrl", value); }

    /// <summary>A snapshot of the device's record; empty for an unknown device.</summary>
    public static JavaProperties DeviceProps(string deviceId)
    {
        lock (FileLock) return JavaProperties.Load(DevicePath(deviceId));
    }

    /// <summary>Loads, changes and saves the device's record as one step.</summary>
    public static void MutateDeviceProps(string deviceId, Action<JavaProperties> mutate)
    {
        lock (FileLock)
        {
            string path = DevicePath(deviceId);
            JavaProperties props = JavaProperties.Load(path);
            mutate(props);
            props.Store(path, "PelteTo device " + deviceId);
        }
    }

    public static void ForgetDevice(string deviceId)
    {
        lock (FileLock) File.Delete(DevicePath(deviceId));
    }

    /// <summary>The ids of every device with a record.</summary>
    public static IReadOnlyList<string> StoredDeviceIds()
    {
        lock (FileLock)
        {
            return Directory.GetFiles(DevicesDir, "*.properties")
                .Select(Path.GetFileNameWithoutExtension)
                .OfType<string>()
                .ToList();
        }
    }

    /// <summary>The plugin keys the user turned off for this device; every other plugin is on.</summary>
    public static IReadOnlySet<string> DisabledPlugins(string deviceId) => DisabledKeys(DeviceProps(deviceId));

    /// <summary>Saved before it returns, so a plugin reload that follows sees the change.</summary>
    public static void SetPluginDisabled(string deviceId, string pluginKey, bool disabled)
    {
        MutateDeviceProps(deviceId, props =>
        {
            HashSet<string> keys = DisabledKeys(props);
            if (disabled) keys.Add(pluginKey);
            else keys.Remove(pluginKey);
            props.Set("disabledPlugins", string.Join(",", keys.Order(StringComparer.Ordinal)));
        });
    }

    private static HashSet<string> DisabledKeys(JavaProperties props) =>
        props.Get("disabledPlugins", "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.Ordinal);

    private static string GlobalPath => Path.Combine(ConfigDir, GlobalFile);

    private static string DevicesDir
    {
        get
        {
            string dir = Path.Combine(ConfigDir, DevicesFolder);
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string DevicePath(string deviceId) => Path.Combine(DevicesDir, deviceId + ".properties");

    private static string GetString(string key, string defaultValue)
    {
        lock (FileLock) return JavaProperties.Load(GlobalPath).Get(key, defaultValue);
    }

    private static void SetString(string key, string value)
    {
        lock (FileLock)
        {
            JavaProperties props = JavaProperties.Load(GlobalPath);
            props.Set(key, value);
            props.Store(GlobalPath, Comment);
        }
    }

    private static bool GetBool(string key, bool defaultValue) =>
        bool.TryParse(GetString(key, ""), out bool value) ? value : defaultValue;

    private static void SetBool(string key, bool value) => SetString(key, value ? "true" : "false");
}
