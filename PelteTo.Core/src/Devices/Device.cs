using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using PelteTo.Core.Config;
using PelteTo.Core.Logging;
using PelteTo.Core.Network;
using PelteTo.Core.Plugins;
using PelteTo.Core.Protocol;
using PelteTo.Core.Security;

namespace PelteTo.Core.Devices;

/// <summary>Represents one device — phone, tablet, laptop, desktop, TV. Packets may arrive on any thread; plugins are rebuilt when the active link changes.</summary>
public sealed class Device : LanLink.IPacketReceiver, IPairingPeer
{
    private readonly DeviceManager _manager;
    private readonly List<IDevicePlugin> _plugins = new();
    private IPairingHandler? _pairing;

    /// <summary>The manager that owns this device.</summary>
    internal DeviceManager Manager => _manager;

    /// <summary>Battery level as reported by the device (0-100). -1 means unknown.</summary>
    public int BatteryLevel { get; set; } = -1;
    public bool BatteryCharging { get; set; }
    /// <summary>Active plugins, as a snapshot.</summary>
    public IReadOnlyList<IDevicePlugin> Plugins { get { lock (_plugins) { return _plugins.ToArray(); } } }
    public string Id { get; }
    public string DeviceId => Id;
    public DeviceInfo DeviceInfo { get; private set; }
    /// <summary>The active link, or null when the device is not reachable.</summary>
    public LanLink? Link { get; private set; }

    private Device(string id, DeviceInfo deviceInfo, DeviceManager manager)
    {
        Id = id;
        DeviceInfo = deviceInfo;
        _manager = manager;
    }

    /// <summary>For a device we can reach directly (discovered or accepted link).</summary>
    public static Device FromLink(LanLink link, DeviceManager manager)
    {
        var device = new Device(link.DeviceId, link.DeviceInfo, manager);
        // Paired only when a certificate is stored and the device record is marked as paired.
        bool alreadyPaired = manager.Certificates.IsCertificateStored(link.DeviceId)
                             && AppConfig.DeviceProps(link.DeviceId).Get("paired") == "true";
        // _pairing must be set before UpdateLink, because IsPaired dereferences it during plugin
        // reload.
        device._pairing = manager.PairingService.Create(device, new PairingCallback(device), alreadyPaired ? PairState.Paired : PairState.NotPaired);
        device.UpdateLink(link);
        return device;
    }

    /// <summary>For a device with a stored certificate (after a restart) before the first discovery.</summary>
    public static Device? FromSettings(string deviceId, DeviceManager manager)
    {
        DeviceInfo? info = DeviceInfo.LoadFromSettings(deviceId, manager.Certificates);
        if (info == null) return null;
        var device = new Device(deviceId, info, manager);
        // Only devices with saved settings are loaded here, so they start as paired and have no
        // link until discovery.
        device._pairing = manager.PairingService.Create(device, new PairingCallback(device), PairState.Paired);
        return device;
    }

    public void UpdateLink(LanLink link)
    {
        bool wasReachable = Link != null;
        Link = link;
        DeviceInfo = link.DeviceInfo;
        // The receiver is set before plugins load, so packets from this link are routed to this
        // device.
        link.PacketReceiver = this;
        ReloadPlugins();
        Log.I("Device", $"Link up for {Name} ({Id}), wasReachable={wasReachable}");
        // "Connected" is recorded only on the unreachable-to-reachable transition. A link
        // replacement is not recorded.
        if (IsPaired && !wasReachable) ActivityLog.Record($"{Name} connected", ActivityKind.Success);
        _manager.OnDeviceChanged(this);
    }

    public void LinkLost()
    {
        bool wasReachable = Link != null;
        Link = null;
        DestroyPlugins();
        Log.I("Device", $"Link lost for {Name} ({Id}), wasReachable={wasReachable}");
        if (IsPaired && wasReachable) ActivityLog.Record($"{Name} disconnected", ActivityKind.Warn);
        _manager.OnDeviceChanged(this);
    }

    public string Name => DeviceInfo.Name;
    public DeviceType Type => DeviceInfo.Type;
    public X509Certificate2? Certificate => DeviceInfo.Certificate;
    public int ProtocolVersion => DeviceInfo.ProtocolVersion;

    public bool IsReachable => Link != null;
    public bool IsPaired => _pairing!.State == PairState.Paired;
    public PairState PairState => _pairing!.State;

    /// <summary>Sends a packet to this device if it is reachable and — unless this is a pair packet — paired.</summary>
    public bool SendPacket(NetworkPacket packet)
    {
        LanLink? link = Link;
        if (link == null) return false;
        // Only pair packets may go to an unpaired device, which lets pairing itself proceed.
        if (!IsPaired && packet.Type != "kdeconnect.pair") return false;
        // Policy applies only when this link arrived through the relay.
        if (RelayPolicy.Blocks(packet.Type, Id, _manager)) return false;
        return link.SendPacket(packet);
    }

    /// <summary>Entry point for packets received over this device's link.</summary>
    public void OnPacketReceived(LanLink link, NetworkPacket packet)
    {
        // Pair packets bypass the pairing check and relay policy, so pairing works over any link.
        if (packet.Type == "kdeconnect.pair")
        {
            _pairing!.PacketReceived(packet);
            _manager.OnDeviceChanged(this);
            return;
        }
        if (!IsPaired)
        {
            // Unpaired devices may send nothing else — and plugins are destroyed on unpair anyway.
            return;
        }
        if (RelayPolicy.Blocks(packet.Type, Id, _manager)) return;
        foreach (IDevicePlugin plugin in Plugins)
        {
            // The first plugin that returns true consumes the packet. A throwing plugin is logged
            // and the next one gets the packet.
            try { if (plugin.OnPacketReceived(packet)) return; }
            catch (Exception e) { Log.E("Device", $"Plugin threw on {packet.Type}: {e.Message}"); }
        }
    }

    // Forwarded to the pairing handler
    public void RequestPairing() => _pairing!.RequestPairing();
    public void AcceptPairing() => _pairing!.AcceptPairing();
    public void CancelPairing() => _pairing!.CancelPairing();
    public void Unpair() => _pairing!.Unpair();
    public string? VerificationKey() => _pairing!.VerificationKey();

    /// <summary>Re-evaluates plugins after toggles change.</summary>
    public void ReloadPluginsFromSettings() => ReloadPlugins();

    private void DestroyPlugins()
    {
        // Iterates a snapshot so OnDestroy runs without holding the _plugins lock.
        foreach (IDevicePlugin plugin in Plugins)
        {
            try { plugin.OnDestroy(); } catch (Exception e) { Log.E("Device", $"Plugin teardown: {e.Message}"); }
        }
        lock (_plugins) _plugins.Clear();
    }

    private void ReloadPlugins()
    {
        DestroyPlugins();
        // Plugins exist only while the device is both paired and reachable. Otherwise the list
        // stays empty.
        if (IsPaired && IsReachable)
        {
            var created = _manager.PluginFactory.CreatePlugins(this).ToList();
            lock (_plugins) _plugins.AddRange(created);
        }
        _manager.OnDeviceChanged(this);
    }

    private sealed class PairingCallback : IPairingCallback
    {
        private readonly Device _device;
        public PairingCallback(Device device) { _device = device; }

        public void IncomingPairRequest() => _device._manager.OnIncomingPairRequest(_device);
        public void PairingFailed(string error) => _device._manager.OnPairingFailed(_device, error);
        public void PairingSuccessful()
        {
            DeviceInfo info = _device.DeviceInfo;
            // A paired record always needs a certificate. Without one the pairing fails here
            // instead of saving a record that can never load.
            X509Certificate2 cert = info.Certificate ?? throw new InvalidOperationException($"Pairing with {_device.Id} completed without a certificate");
            _device._manager.Certificates.StoreDeviceCertificate(_device.Id, cert, props =>
            {
                props.Set("deviceName", info.Name);
                props.Set("deviceType", info.Type.ToProtocolString());
                props.Set("protocolVersion", info.ProtocolVersion.ToString(CultureInfo.InvariantCulture));
                // "paired"="true" is what FromLink checks after a restart.
                props.Set("paired", "true");
            });
            _device.ReloadPlugins();
            ActivityLog.Record($"Paired with {_device.Name}", ActivityKind.Success);
            _device._manager.OnDeviceChanged(_device);
        }
        public void Unpaired()
        {
            AppConfig.ForgetDevice(_device.Id);
            _device.ReloadPlugins(); // not paired → plugins destroyed
            ActivityLog.Record($"Unpaired from {_device.Name}", ActivityKind.Warn);
            _device._manager.OnDeviceChanged(_device);
        }
    }
}
