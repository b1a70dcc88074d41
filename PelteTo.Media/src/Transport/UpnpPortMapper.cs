using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace PelteTo.Media.Transport;

/// <summary>
/// Opens a TCP port forward on the local gateway and keeps it open.
///
/// This is what makes direct video reachable from a client that has never
/// seen this LAN, and it requires nothing from the operator beyond "UPnP is on".
/// One mapping then serves every session the host has.
///
/// The gateway only advertises an address to external hosts while a mapping
/// is installed, so this doubles as a reachability signal the endpoint
/// selector reads — it is not an optimization to be dropped.
///
/// Renewed every 30 minutes; a later Add for the same port simply replaces it.
/// </summary>
public static class UpnpPortMapper
{
    /// <summary>
    /// The external endpoint the gateway currently maps to this host, in
    /// wire form ("ip:port"), or null while no mapping is installed. Null
    /// here means this reachability signal is off, never that direct video
    /// is off — the client still probes everything else it knows.
    /// </summary>
    public static volatile string? PublicEndpoint;

    /// <summary>
    /// Returns at once; each call starts another background thread that retries forever.
    /// </summary>
    public static void MaintainMapping(int port, string description)
    {
        Thread thread = new(() =>
        {
            while (true)
            {
                try
                {
                    Mapping? mapping = Map(port, description);
                    string? endpoint = mapping is null ? null : $"{mapping.ExternalIp}:{mapping.Port}";
                    // Logs only when the endpoint changes, not on every 30-minute renewal.
                    if (endpoint != PublicEndpoint)
                    {
                        PublicEndpoint = endpoint;
                        Core.Logging.Log.I("Upnp", endpoint is null
                            ? "UPnP mapping lost; direct video disabled until it returns"
                            : $"UPnP mapped TCP {port}; public endpoint {endpoint}");
                    }
                }
                catch (Exception ex)
                {
                    Core.Logging.Log.W("Upnp", "UPnP mapping failed: " + ex.Message);
                    // Any failure clears the endpoint, so a stale mapping is never advertised.
                    PublicEndpoint = null;
                }
                // A mapping lost between passes stays advertised until the next pass, up to 30
                // minutes later.
                Thread.Sleep(TimeSpan.FromMinutes(30));
            }
        })
        { IsBackground = true, Name = "upnp-mapper" };
        thread.Start();
    }

    /// <summary>
    /// Binds to HNetCfg.NATUPnP over COM rather than referencing it.
    /// Windows-only, but so is everything else here, and the reflection
    /// keeps the project building on any host and the assembly loadable
    /// where the COM class is absent (returns null).
    /// </summary>
    private static Mapping? Map(int port, string description)
    {
        // Null where the COM class is not registered.
        Type? natType = Type.GetTypeFromProgID("HNetCfg.NATUPnP");
        if (natType is null) return null;
        object? nat = Activator.CreateInstance(natType);
        if (nat is null) return null;
        object? collection = natType.InvokeMember("StaticPortMappingCollection",
            BindingFlags.GetProperty, null, nat, null);
        // A null collection means no gateway answered.
        if (collection is null)
        {
            Core.Logging.Log.I("Upnp", "No UPnP gateway on this network");
            return null;
        }

        string? internalIp = LocalAddressTowardInternet();
        if (internalIp is null) return null;

        // The arguments are external port, protocol, internal port, internal client, enabled and
        // description. The same port is used on both sides.
        object? inserted = collection.GetType().InvokeMember("Add",
            BindingFlags.InvokeMethod, null, collection,
            new object[] { port, "TCP", port, internalIp, true, description });

        string? external = inserted?.GetType().InvokeMember("ExternalIPAddress",
            BindingFlags.GetProperty, null, inserted, null) as string;
        // An empty external address is treated as no mapping. The port reported is the one
        // requested.
        return string.IsNullOrEmpty(external) ? null : new Mapping(external!, port);
    }

    /// <summary>
    /// The host address traffic toward the internet actually leaves from. UDP connect
    /// sends nothing; it only asks the stack which route and source it
    /// would use, and reads the answer back from the local end.
    /// </summary>
    private static string? LocalAddressTowardInternet()
    {
        try
        {
            using Socket socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Connecting a UDP socket only picks a route and a source address; no packet is sent.
            socket.Connect(new IPEndPoint(IPAddress.Parse("8.8.8.8"), 53));
            // Null if the local end is not an IP endpoint.
            return (socket.LocalEndPoint as IPEndPoint)?.Address.ToString();
        }
        catch { return null; }
    }

    public sealed record Mapping(string ExternalIp, int Port);
}
