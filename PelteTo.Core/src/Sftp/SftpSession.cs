/*
 * Wraps an SSH.NET SFTP client to list, stream, create, rename, delete and name remote files.
 * Every operation goes through Connect, which runs under a lock and either reuses a live client or
 * builds a new one, so a dropped connection is reopened on the next call. The pinned host key is
 * kept in a field that survives reconnects, so a later server with a different key is refused.
 */
using PelteTo.Core.Logging;
using Renci.SshNet;

namespace PelteTo.Core.Sftp;

// One entry of a remote directory listing
public sealed record RemoteEntry(
    string Name,
    string Path,
    bool IsDirectory,
    long Size,
    DateTimeOffset? Modified,
    bool IsHidden);

public sealed class SftpSession : IDisposable
{
    readonly string _host;
    readonly int _port;
    readonly string _user;
    readonly string _password;
    readonly object _lock = new();
    SftpClient? _client;
    string? _hostKeyFingerprint;

    public string RootPath { get; }

    public SftpSession(string host, int port, string user, string password, string rootPath)
    {
        _host = host;
        _port = port;
        _user = user;
        _password = password;
        RootPath = rootPath;
    }

    private SftpClient Connect()
    {
        // Reuses the cached client while it reports connected. Otherwise it disposes the stale
        // client and connects a new one with a 10 second timeout. The new client is stored only
        // after Connect succeeds; a failed attempt disposes it and rethrows.
        lock (_lock)
        {
            if (_client is { IsConnected: true })
                return _client;

            try
            {
                _client?.Dispose();
            }
            catch
            {
                // toss
            }

            var client = new SftpClient(new PasswordConnectionInfo(_host, _port, _user, _password)
            {
                Timeout = TimeSpan.FromSeconds(10),
            });
            client.HostKeyReceived += (_, args) =>
            {
                // The first host key seen is pinned for the rest of the session.
                var fingerprint = args.FingerPrintSHA256;
                // For example, if key A is seen first and a reconnect then presents key B, the
                // field still holds A, so CanTrust is false and the connection is rejected.
                _hostKeyFingerprint ??= fingerprint;
                args.CanTrust = string.Equals(_hostKeyFingerprint, fingerprint, StringComparison.Ordinal);
            };
            try { client.Connect(); }
            catch { client.Dispose(); throw; }
            _client = client;
            Log.I(nameof(SftpSession), $"Connected to {_host}:{_port}");
            return client;
        }
    }

    public List<RemoteEntry> List(string path, bool showHidden)
    {
        var client = Connect();
        var result = new List<RemoteEntry>();
        // Skips the "." and ".." entries, and also skips dot-prefixed names unless showHidden is
        // set. Children are joined with exactly one slash, so "/a/" or "/a" with "x" both give
        // "/a/x".
        foreach (var f in client.ListDirectory(path))
        {
            var name = f.Name;

            if (name is "." or "..") continue;
            var hidden = name.StartsWith('.');
            if (hidden && !showHidden) continue;

            result.Add(new RemoteEntry(
                Name: name,
                Path: path.EndsWith('/') ? path + name : path + "/" + name,
                IsDirectory: f.IsDirectory,
                Size: f.IsDirectory ? 0 : f.Attributes.Size,
                Modified: f.LastWriteTimeUtc != default
                    ? new DateTimeOffset(f.LastWriteTimeUtc, TimeSpan.Zero)
                    : null,
                IsHidden: hidden));
        }
        return result;
    }

    public Stream OpenRead(string path) => Connect().OpenRead(path);

    public Stream OpenWrite(string path) =>
        Connect().Open(path, FileMode.Create, FileAccess.Write);

    public bool Exists(string path)
    {
        try
        {
            return Connect().Exists(path);
        }
        catch (Renci.SshNet.Common.SftpPathNotFoundException)
        {
            // Only a missing path reads as "does not exist", which UniquePath then treats as a free
            // name; any other failure, a failed connect included, reaches the caller.
            return false;
        }
    }

    public void Mkdir(string path) => Connect().CreateDirectory(path);

    public void Rename(string from, string to) => Connect().RenameFile(from, to);

    public void Delete(string path)
    {
        var client = Connect();
        Renci.SshNet.Sftp.SftpFileAttributes attrs;
        
        // A path whose attributes cannot be read, for any reason, counts as already gone, and
        // Delete returns silently. For a directory, each child is deleted depth-first before the
        // directory itself.
        try
        {
            attrs = client.GetAttributes(path);
        }
        catch
        {
            return;
        }
        
        if (attrs.IsDirectory)
        {
            foreach (var f in client.ListDirectory(path))
            {
                var name = f.Name;
                
                if (name is "." or "..") 
                    continue;
                
                Delete(path.EndsWith('/') ? path + f.Name : path + "/" + f.Name);
            }
            
            client.DeleteDirectory(path);
        }
        else
            client.DeleteFile(path);
    }

    // Collision-free variant of {directory}/{name}: appends " (n)" before
    // the extension until nothing already occupies the target.
    public string UniquePath(string directory, string name)
    {
        string Join(string fileName)
        {
            if (directory.EndsWith('/'))
                return directory + fileName;
            return directory + "/" + fileName;
        }

        // Splits at the last dot, so "a.tar.gz" gives stem "a.tar" and extension "gz". With
        // "b.txt" and "b (1).txt" already taken, the loop tries "b (1).txt" and then returns "b
        // (2).txt".
        var dot = name.LastIndexOf('.');
        var stem = dot < 0 ? name : name[..dot];
        var ext = dot < 0 ? "" : name[(dot + 1)..];
        
        var candidate = Join(name);
        for (int n = 1; Exists(candidate); n++)
            candidate = Join(ext.Length == 0 ? $"{stem} ({n})" : $"{stem} ({n}).{ext}");
        return candidate;
    }

    public void Dispose()
    {
        // Shares Connect's lock, so disposal cannot interleave with a reconnect in progress.
        lock (_lock)
        {
            try
            {
                _client?.Dispose();
            }
            catch
            {
                // toss
            }
            _client = null;
        }
    }
}
