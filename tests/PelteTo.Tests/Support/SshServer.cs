/*
 * Runs a private sshd on a free loopback port for the SFTP tests and kills it on Dispose. The
 * constructor makes a temporary folder and writes a host key and config into it. It then starts
 * sshd in the foreground and waits until the port accepts connections. Tests put their files in
 * Root.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace PelteTo.Tests.Support;

/// <summary>Debian's OpenSSH server on a loopback port, with its own config and host key, serving SFTP to the
/// password account that .ci/run creates. The browsable root is a fresh folder anyone may write to.</summary>
internal sealed class SshServer : IDisposable
{
    public const string User = "pelteto-sftp", Password = "pelteto-sftp-pass";

    private readonly Process _sshd;

    public SshServer()
    {
        string dir = Directory.CreateTempSubdirectory("pelteto-sshd-").FullName;
        // The folder gets mode 755 and Root gets 777, so other users can pass down to Root and
        // write inside it.
        File.SetUnixFileMode(dir, (UnixFileMode)0b111_101_101);
        Root = Path.Combine(dir, "storage");
        Directory.CreateDirectory(Root);
        File.SetUnixFileMode(Root, (UnixFileMode)0b111_111_111);
        // Binding port 0 lets the system pick a free port, and the probe closes before sshd binds
        // that number.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        Run("/usr/bin/ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", Path.Combine(dir, "host_key"));
        File.WriteAllText(Path.Combine(dir, "sshd_config"), $"""
            ListenAddress 127.0.0.1
            Port {Port}
            HostKey {dir}/host_key
            PidFile {dir}/sshd.pid
            PasswordAuthentication yes
            KbdInteractiveAuthentication no
            UsePAM no
            StrictModes no
            AllowUsers {User}
            Subsystem sftp internal-sftp
            """);
        // The privilege-separation folder that the service script would otherwise make.
        Directory.CreateDirectory("/run/sshd");
        _sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", ["-D", "-e", "-f", Path.Combine(dir, "sshd_config")])
        {
            RedirectStandardError = true,
        })!;
        // Retries connecting until one attempt succeeds. If sshd has exited in the meantime, its
        // standard error is thrown instead of waiting out the timeout.
        TestEnvironment.Until(() =>
        {
            using var client = new TcpClient();
            try { client.Connect(IPAddress.Loopback, Port); return true; }
            catch (SocketException) { return _sshd.HasExited ? throw new InvalidOperationException("sshd: " + _sshd.StandardError.ReadToEnd()) : false; }
        }, "sshd to listen");
    }

    public int Port { get; }
    public string Root { get; }

    private static void Run(string file, params string[] args)
    {
        using Process process = Process.Start(file, args);
        process.WaitForExit();
        // A non-zero exit aborts setup, naming the tool in the message.
        if (process.ExitCode != 0) throw new InvalidOperationException(file + " failed");
    }

    public void Dispose()
    {
        _sshd.Kill();
        _sshd.WaitForExit();
    }
}
