// Stand-in for the PelteTo internet relay server (see RelayServer.cs). Usage: PelteTo.RelayServer [port] [address]
using System.Net;
using PelteTo.Stubs.Relay;

int port = args.Length > 0 ? int.Parse(args[0]) : 7000;
IPAddress address = args.Length > 1 ? IPAddress.Parse(args[1]) : IPAddress.Loopback;
using var relay = new RelayServer(address, port);
Console.WriteLine($"Relay stand-in listening on {address}:{relay.Port}; Ctrl+C stops it.");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
