using PelteTo.Core.Devices;
using PelteTo.Core.Protocol;

namespace PelteTo.Core.Plugins;

/// <summary>Browse the device's storage: asks the device to start its SFTP server and hands on where to log in.</summary>
public sealed class SftpPlugin : DevicePlugin
{
    public const string TypeSftp = "kdeconnect.sftp", TypeSftpRequest = "kdeconnect.sftp.request";

    /// <summary>What an <see cref="Sftp.SftpSession"/> needs to reach the device's server.</summary>
    public sealed record SftpEndpoint(string Host, int Port, string User, string Password, string RootPath);

    /// <summary>How long the device has to answer; a test shortens it.</summary>
    internal static TimeSpan AnswerTimeout { get; set; } = TimeSpan.FromSeconds(15);

    private readonly object _lock = new();
    private readonly List<Action<Exception?, SftpEndpoint?>> _waiting = new();
    private Timer? _timeout;

    public SftpPlugin(Device device, DeviceManager manager) : base(device, manager) { }

    /// <summary>The device is linked directly (the server's address means nothing across the relay) and takes browse
    /// requests, or did not say what it takes.</summary>
    public bool CanBrowse =>
        Device.IsReachable && !Manager.IsRelayed(Device.Id)
        && (Device.DeviceInfo.IncomingCapabilities?.Contains(TypeSftpRequest) ?? true);

    /// <summary>Calls back once, on any thread, with the endpoint or with why there is none.</summary>
    public void StartBrowsing(Action<Exception?, SftpEndpoint?> callback)
    {
        lock (_lock)
        {
            _waiting.Add(callback);
            _timeout ??= new Timer(_ => Finish(new TimeoutException("The device did not answer the browse request"), null),
                null, AnswerTimeout, Timeout.InfiniteTimeSpan);
        }
        var request = new NetworkPacket(TypeSftpRequest);
        request.Set("startBrowsing", true);
        if (!Device.SendPacket(request)) Finish(new IOException("Device not reachable"), null);
    }

    public override bool OnPacketReceived(NetworkPacket packet)
    {
        if (packet.Type != TypeSftp)
            return false;
        string error = packet.GetString("errorMessage");
        if (error.Length > 0)
        {
            Finish(new IOException(error), null);
            return true;
        }
        // "path" is the root to browse; a device that only lists its storages names them in multiPaths.
        string root = packet.GetString("path");
        if (root.Length == 0) root = packet.GetArray("multiPaths")?.FirstOrDefault()?.GetValue<string>() ?? "/";
        Finish(null, new SftpEndpoint(packet.GetString("ip"), packet.GetInt("port", 22), packet.GetString("user"),
            packet.GetString("password"), root));
        return true;
    }

    public override void OnDestroy() => Finish(new IOException("Device not reachable"), null);

    private void Finish(Exception? error, SftpEndpoint? endpoint)
    {
        Action<Exception?, SftpEndpoint?>[] waiting;
        lock (_lock)
        {
            waiting = _waiting.ToArray();
            _waiting.Clear();
            _timeout?.Dispose();
            _timeout = null;
        }
        foreach (Action<Exception?, SftpEndpoint?> callback in waiting) callback(error, endpoint);
    }
}
