// Stand-in for the PelteTo update server, which is not part of this repository. It serves the files of one folder
// over plain HTTP/1.1 GET: the feed (feed.json, as UpdateManager reads it) and the installers it names. Anything else
// is 404.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PelteTo.Stubs.Update;

public sealed class UpdateServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly string _folder;

    public UpdateServer(string folder, IPAddress address, int port)
    {
        _folder = Path.GetFullPath(folder);
        _listener = new TcpListener(address, port);
        _listener.Start();
        new Thread(Accept) { IsBackground = true, Name = "update-server" }.Start();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    private void Accept()
    {
        while (true)
        {
            Socket client;
            try { client = _listener.AcceptSocket(); }
            catch { return; }
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    private void Serve(Socket client)
    {
        using var stream = new NetworkStream(client, ownsSocket: true);
        try
        {
            using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
            string[] request = (reader.ReadLine() ?? "").Split(' ');
            while (!string.IsNullOrEmpty(reader.ReadLine())) { }
            string name = request.Length > 1 ? Uri.UnescapeDataString(request[1].TrimStart('/')) : "";
            string path = Path.GetFullPath(Path.Combine(_folder, name));
            bool found = request[0] == "GET" && name.Length > 0 && Path.GetDirectoryName(path) == _folder && File.Exists(path);
            byte[] body = found ? File.ReadAllBytes(path) : [];
            stream.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
            stream.Write(body);
        }
        catch (IOException) { }
    }

    public void Dispose() => _listener.Stop();
}
