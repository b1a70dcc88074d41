using System.Collections.Concurrent;
using PelteTo.Core.Config;
using PelteTo.Core.Network;
using PelteTo.Core.Plugins;
using PelteTo.Core.Security;

namespace PelteTo.Core.Devices;

/// <summary>
/// Owns the known devices: the paired ones remembered in settings and every device that currently has a link. Links
/// come from the <see cref="LanLinkProvider"/>; the listener hears of every change, off the UI thread.
/// </summary>
public sealed class DeviceManager
{
    public interface IListener
    {
        void OnDeviceListChanged();
        void OnIncomingPairRequest(Device device);
        void OnPairingFailed(Device device, string error);
        void OnNotification(string deviceName, string title, string text);
    }

    private readonly ConcurrentDictionary<string, Device> _devices = new();
    private readonly ISecureChannelFactory _channels;
    private readonly IRelayAuthProvider _relayAuth;
    private readonly object _lifecycle = new();
    private LanLinkProvider? _provider;
    private RelayClient? _relay;

    public DeviceManager(ISecureChannelFactory channels, ICertificateStore certificates, IPairingService pairingService,
                         IPluginFactory pluginFactory, IRelayAuthProvider relayAuth)
    {
        _channels = channels;
        Certificates = certificates;
        PairingService = pairingService;
        PluginFactory = pluginFactory;
        _relayAuth = relayAuth;
    }

    public IListener? Listener { get; set; }
    /// <summary>Safe to enumerate while devices come and go.</summary>
    public IReadOnlyDictionary<string, Device> Devices => _devices;
    public ICertificateStore Certificates { get; }
    public IPairingService PairingService { get; }
    public IPluginFactory PluginFactory { get; }

    /// <summary>Lists the paired devices from settings, then starts discovery, listening and the relay client.</summary>
    public void Start()
    {
        lock (_lifecycle)
        {
            if (_provider != null) return;
            foreach (string id in AppConfig.StoredDeviceIds())
            {
                if (!_devices.ContainsKey(id) && Device.FromSettings(id, this) is { } device)
                    _devices[id] = device;
            }
            Listener?.OnDeviceListChanged();
            _provider = new LanLinkProvider(this, _channels, Certificates);
            _provider.Start();
            StartRelay(_provider);
        }
    }

    /// <summary>Ends every link and the listening; does nothing when not started.</summary>
    public void Stop()
    {
        LanLinkProvider? provider;
        lock (_lifecycle)
        {
            provider = _provider;
            _provider = null;
            _relay?.Stop();
            _relay = null;
        }
        if (provider == null) return;
        provider.Stop();
        foreach (Device device in _devices.Values)
        {
            if (device.IsReachable) device.LinkLost();
        }
    }

    /// <summary>Announces us again, so devices on the LAN connect; links that died quietly are dropped first.</summary>
    public void Refresh() => _provider?.Refresh();

    /// <summary>Takes up a changed relay setting. A stopped client may leave its loop running, so a new one replaces it.</summary>
    public void RestartRelay()
    {
        lock (_lifecycle)
        {
            if (_provider != null) StartRelay(_provider);
        }
    }

    private void StartRelay(LanLinkProvider provider)
    {
        _relay?.Stop();
        _relay = new RelayClient(this, provider, _relayAuth);
        _relay.Start();
    }

    /// <summary>Whether we are registered with the internet relay.</summary>
    public bool IsRelayOnline => _relay?.IsOnline ?? false;

    /// <summary>Whether the device's current link came through the internet relay.</summary>
    public bool IsRelayed(string deviceId) => _provider?.IsRelayed(deviceId) ?? false;

    /// <summary>A device changed. An unpaired device without a link is forgotten here.</summary>
    public void OnDeviceChanged(Device device)
    {
        if (!device.IsPaired && !device.IsReachable)
            _devices.TryRemove(new KeyValuePair<string, Device>(device.Id, device));
        Listener?.OnDeviceListChanged();
    }

    public void ShowNotification(string deviceName, string title, string text) =>
        Listener?.OnNotification(deviceName, title, text);

    internal void OnIncomingPairRequest(Device device) => Listener?.OnIncomingPairRequest(device);

    internal void OnPairingFailed(Device device, string error) => Listener?.OnPairingFailed(device, error);

    /// <summary>A new or renewed link: the known device takes it, otherwise a new device joins the list.</summary>
    internal void OnLinkConnected(LanLink link)
    {
        lock (_devices)
        {
            if (_devices.TryGetValue(link.DeviceId, out Device? known))
            {
                known.UpdateLink(link);
                return;
            }
            _devices[link.DeviceId] = Device.FromLink(link, this);
        }
        Listener?.OnDeviceListChanged();
    }

    internal void OnLinkLost(LanLink link)
    {
        if (_devices.TryGetValue(link.DeviceId, out Device? device) && device.Link == link)
            device.LinkLost();
    }
}
