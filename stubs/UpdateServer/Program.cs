// Stand-in for the PelteTo update server (see UpdateServer.cs). Usage: PelteTo.UpdateServer folder [port] [address]
using System.Net;
using PelteTo.Stubs.Update;

if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: PelteTo.UpdateServer folder [port] [address]");
    return 2;
}
int port = args.Length > 1 ? int.Parse(args[1]) : 8080;
IPAddress address = args.Length > 2 ? IPAddress.Parse(args[2]) : IPAddress.Loopback;
using var server = new UpdateServer(args[0], address, port);
Console.WriteLine($"Update stand-in serving {Path.GetFullPath(args[0])} on http://{address}:{server.Port}/ (feed: /feed.json); Ctrl+C stops it.");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
return 0;
