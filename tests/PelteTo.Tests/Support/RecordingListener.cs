/*
 * Records each DeviceManager callback for tests to inspect. List changes go to an atomic counter
 * read with Volatile, and pair requests, pairing failures and notifications go to concurrent
 * queues, so tests can read them while callbacks keep adding.
 */
using System.Collections.Concurrent;
using PelteTo.Core.Devices;

namespace PelteTo.Tests.Support;

internal sealed class RecordingListener : DeviceManager.IListener
{
    private int _listChanges;
    public int ListChanges => Volatile.Read(ref _listChanges);
    public ConcurrentQueue<Device> PairRequests { get; } = new();
    public ConcurrentQueue<(Device Device, string Error)> PairingFailures { get; } = new();
    public ConcurrentQueue<(string DeviceName, string Title, string Text)> Notifications { get; } = new();

    public void OnDeviceListChanged() => Interlocked.Increment(ref _listChanges);
    public void OnIncomingPairRequest(Device device) => PairRequests.Enqueue(device);
    public void OnPairingFailed(Device device, string error) => PairingFailures.Enqueue((device, error));
    public void OnNotification(string deviceName, string title, string text) => Notifications.Enqueue((deviceName, title, text));
}
