using PelteTo.Core.Devices;
using PelteTo.Core.Logging;
using PelteTo.Core.Protocol;
using PelteTo.Core.Win32;

namespace PelteTo.Core.Plugins;

/// <summary>Find my phone, i.e. ring this PC when the other device asks for it.</summary>
public sealed class FindMyPhonePlugin : DevicePlugin
{
    public FindMyPhonePlugin(Device device, DeviceManager manager) : base(device, manager) { }

    public override bool OnPacketReceived(NetworkPacket packet)
    {
        if (packet.Type != NetworkPacket.TypeFindMyPhone)
            return false;
        // Ring the speaker for ~10 s, and visibly
        _ = Task.Run(() =>
        {
            // The loop runs ten times with a one-second pause, which rings for about ten seconds;
            // each wav playback may overlap the one before it.
            for (int i = 0; i < 10; i++)
            {
                NativeShell.Beep();
                NativeShell.PlayWavAsync(@"C:\Windows\Media\Alarm01.wav");
                Thread.Sleep(1000);
            }
        });
        Manager.ShowNotification(Device.Name, "Find my PC", "This PC was located from " + Device.Name);
        return true;
    }

    /// <summary>Ask the other device to ring.</summary>
    public void RingDevice()
    {
        Device.SendPacket(new NetworkPacket(NetworkPacket.TypeFindMyPhone));
        Log.I("FindMyPhone", "Ring request sent to " + Device.Name);
    }
}
