/*
 * Mirrors the device manager's dictionary into an observable collection of DeviceItem for binding,
 * plus one selected item. Listener callbacks are queued onto the dispatcher with BeginInvoke.
 * There, Sync removes vanished devices, adds new ones, refreshes every item and reorders the
 * collection in place. The pair-request and pair-failure callbacks sync first, so the matching
 * item exists before their events fire.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using PelteTo.Core.Devices;

namespace PelteTo.App.ViewModels;

/// <summary>
/// The sidebar/home view's source of truth, kept in sync with <see cref="DeviceManager"/>
/// via the listener interface: paired first with online ones on top, then by name.
/// Server events arrive off the UI thread and get marshalled before notifying.
/// </summary>
public sealed class DeviceListViewModel : DeviceManager.IListener, INotifyPropertyChanged
{
    readonly System.Windows.Threading.Dispatcher _dispatcher;
    readonly DeviceManager _manager;
    DeviceItem? _selected;

    public DeviceListViewModel(System.Windows.Threading.Dispatcher dispatcher, DeviceManager manager)
    {
        _dispatcher = dispatcher;
        _manager = manager;
        Devices = new ObservableCollection<DeviceItem>();
    }

    public ObservableCollection<DeviceItem> Devices { get; }

    public DeviceItem? Selected
    {
        get => _selected;
        set
        {
            // Reassigning the same item raises nothing. A real change raises both Selected and
            // HasSelection, because HasSelection is derived from the same field.
            if (ReferenceEquals(_selected, value))
                return;
            _selected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasSelection)));
        }
    }

    public bool HasSelection => _selected is not null;

    /// <summary>Fires when a device asks to pair with us.</summary>
    public event Action<DeviceItem>? IncomingPairRequest;

    /// <summary>A pairing attempt with the device failed.</summary>
    public event Action<DeviceItem, string>? PairingFailed;

    /// <summary>A remote notification arrived.</summary>
    public event Action<string, string, string>? Notification;

    public void OnDeviceListChanged()
    {
        _dispatcher.BeginInvoke(() => Sync());
    }

    public void OnIncomingPairRequest(Device device)
    {
        _dispatcher.BeginInvoke(() =>
        {
            Sync();
            var item = Find(device.Id);
            if (item is not null)
            {
                // The requesting device is selected before the event fires, so handlers see it as
                // the current selection.
                Selected = item;
                IncomingPairRequest?.Invoke(item);
            }
        });
    }

    public void OnPairingFailed(Device device, string error)
    {
        _dispatcher.BeginInvoke(() =>
        {
            Sync();
            var item = Find(device.Id);
            if (item is not null)
                PairingFailed?.Invoke(item, error);
        });
    }

    public void OnNotification(string deviceName, string title, string text)
    {
        _dispatcher.BeginInvoke(() => Notification?.Invoke(deviceName, title, text));
    }

    DeviceItem? Find(string deviceId) => Devices.FirstOrDefault(d => d.Id == deviceId);

    public void Sync()
    {
        // The stale items are copied to a list first because Devices is modified inside the loop;
        // removing the selected item also clears the selection.
        foreach (var item in Devices.Where(d => !_manager.Devices.ContainsKey(d.Id)).ToList())
        {
            Devices.Remove(item);
            if (ReferenceEquals(Selected, item))
                Selected = null;
        }
        foreach (var device in _manager.Devices.Values)
        {
            if (Find(device.Id) is null)
                Devices.Add(new DeviceItem(device, _manager));
        }
        foreach (var item in Devices)
            item.Refresh();

        // The sort keys give four groups in this order: paired and online, paired and offline,
        // unpaired and online, unpaired and offline. Within each group, items are ordered by name,
        // ignoring case in the current culture.
        var ordered = Devices
            .OrderByDescending(d => d.IsPaired && d.IsReachable)
            .ThenByDescending(d => d.IsPaired)
            .ThenByDescending(d => d.IsReachable)
            .ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Items are moved rather than the collection replaced, so the same bound instance is kept.
        // Once slots 0 to i-1 hold their final items, ordered[i] sits at index i or later, so one
        // Move puts it in place.
        for (int i = 0; i < ordered.Count; i++)
        {
            var current = Devices.IndexOf(ordered[i]);
            if (current != i)
                Devices.Move(current, i);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
