/*
 * Checks the ping plugin on a paired link both ways: SendPing must put a ping on the link, and a
 * peer's ping reaches the listener as a "Ping" notification under the peer's name.
 */
using PelteTo.Core.Plugins;
using PelteTo.Core.Protocol;
using PelteTo.Tests.Support;

namespace PelteTo.Tests;

public class PingTests
{
    [Fact]
    public void PingsCrossBothWays()
    {
        using var pc = new Pc();
        var (device, link) = pc.Pair(new TestPeer("Pixel"));
        using (link)
        {
            device.Plugins.OfType<PingPlugin>().Single().SendPing();
            link.Expect(NetworkPacket.TypePing);

            link.Send(NetworkPacket.TypePing, p => p.Set("message", "hello"));
            TestEnvironment.Until(() => pc.Listener.Notifications.Contains(("Pixel", "Ping", "hello")), "the notification");
        }
    }
}
