/*
 * Entry point and Windows service for the desktop host. Two-argument enable and disable commands
 * write user configuration with no privilege check. Every other mode requires LocalSystem and runs
 * the unattended agent, runs a desktop worker for a session, or, with no arguments, starts
 * DesktopService. The service accepts clients on the PelteTo.DesktopHost.v1 pipe and starts a
 * worker per verified client, with Watch tying each worker's lifetime to its client.
 * PreLoginCoordinator runs alongside it and tells Accept which pid is the unattended agent.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.ServiceProcess;
using PelteTo.Core.Logging;
using PelteTo.Media.Desktop;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // User-level configuration is written by the unprivileged process.
        if (args.Length == 2 && (args[0] == "--enable-unattended"
            || args[0] == "--disable-unattended"))
        {
            try { PreLoginConfiguration.Configure(args[1],
                args[0] == "--enable-unattended"); return 0; }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        }
        // Service entry points are accepted only from LocalSystem.
        if (!WindowsIdentity.GetCurrent().IsSystem) return 1;
        // Three arguments are required, although only the name in args[1] is used.
        if (args.Length == 3 && args[0] == "--unattended")
        {
            await PreLoginAgent.Run(args[1]);
            return 0;
        }
        if (args.Length == 3 && args[0] == "--worker"
            && int.TryParse(args[2], out var session))
        {
            await DesktopWorker.Run(args[1], session);
            return 0;
        }
        // Any other argument combination returns 2; only an empty command line runs the service.
        if (args.Length != 0) return 2;
        ServiceBase.Run(new DesktopService());
        return 0;
    }
}

internal sealed class DesktopService : ServiceBase
{
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Keyed by worker process id; Accept admits a new client only while fewer than 4 entries
    /// exist.
    /// </summary>
    private readonly ConcurrentDictionary<int, DesktopNative.WorkerProcess> _workers = new();
    private PreLoginCoordinator? _unattended;

    public DesktopService()
    {
        ServiceName = "PelteToDesktopHost";
        CanStop = true;
        AutoLog = true;
    }

    protected override void OnStart(string[] args)
    {
        // The service only runs from beneath Program Files.
        var programFiles = Path.GetFullPath(Environment.GetFolderPath(
            Environment.SpecialFolder.ProgramFiles))
            + Path.DirectorySeparatorChar;
        // The trailing separator keeps a sibling such as Program Files (x86) from matching; the
        // throw fails the start before any pipe listens.
        if (!Path.GetFullPath(AppContext.BaseDirectory).StartsWith(
            programFiles, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Desktop host must be installed beneath Program Files");
        _ = Accept();
        _unattended = new PreLoginCoordinator(_stop.Token);
        _unattended.Start();
    }

    protected override void OnStop()
    {
        // Cancelling first ends both loops. Every worker is signalled before any wait, so they
        // shut down together, each then given up to 5 seconds.
        _stop.Cancel();
        _unattended?.Dispose();
        var workers = _workers.Values.ToArray();
        foreach (var worker in workers)
            try { worker.Shutdown.Set(); } catch { }
        foreach (var worker in workers)
            try { worker.Process.WaitForExit(5000); worker.Job.Dispose(); }
            catch { }
    }

    private async Task Accept()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // A new pipe instance per connection, disposed at the end of each iteration,
                // including on continue.
                using var pipe = DesktopProtocol.Server("PelteTo.DesktopHost.v1");
                await pipe.WaitForConnectionAsync(_stop.Token);
                var pid = checked((int)DesktopProtocol.ClientPid(pipe));
                using var client = Process.GetProcessById(pid);
                _ = client.SafeHandle;
                // Only the installed app executable is authorized.
                var app = Path.GetFullPath(Path.Combine(
                    AppContext.BaseDirectory, "..", "PelteTo.exe"));
                var authorized = DesktopNative.ImagePath(pid)
                    .Equals(app, StringComparison.OrdinalIgnoreCase);
                // The unattended host runs from this host's own executable.
                var privileged = _unattended?.IsAgent(pid) == true
                    && DesktopNative.ImagePath(pid).Equals(
                        Environment.ProcessPath, StringComparison.OrdinalIgnoreCase);
                // Clients in session 0 are refused. Privileged means the coordinator's live agent,
                // running this host's own executable.
                if (client.SessionId == 0 || (!authorized && !privileged)) continue;
                // A fifth concurrent client gets no reply; its pipe is simply closed.
                if (_workers.Count >= 4) continue;

                var name = "PelteTo.DesktopWorker." + Guid.NewGuid().ToString("N");
                var worker = DesktopNative.StartWorker(name, pid, client.SessionId, false);
                // Registered before Watch starts, so its TryRemove always finds the entry.
                _workers[worker.Process.Id] = worker;
                _ = Watch(worker, pid);
                // The offer write is limited to 3 seconds. A timeout lands in the first catch
                // because the service token is not cancelled, leaving the worker to Watch.
                using var offerCancel = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await DesktopProtocol.Write(pipe, DesktopProtocol.Offer, DesktopProtocol.Json(
                    new DesktopHostClient.WorkerOffer(name, worker.Process.Id)),
                    offerCancel.Token);
            }
            catch (Exception) when (!_stop.IsCancellationRequested)
            {
                await Task.Delay(200);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// If the owner is already gone, GetProcessById throws and the worker's process tree is killed.
    /// Otherwise it waits for either process to exit, and a surviving worker is signalled and given
    /// up to 5 seconds. The entry is removed and its handles released in every case.
    /// </summary>
    private async Task Watch(DesktopNative.WorkerProcess lifetime, int owner)
    {
        var worker = lifetime.Process;
        try
        {
            using var app = Process.GetProcessById(owner);
            _ = app.SafeHandle;
            // Either side may disappear first.
            await Task.WhenAny(worker.WaitForExitAsync(), app.WaitForExitAsync());
            if (!worker.HasExited)
            {
                lifetime.Shutdown.Set();
                await Task.WhenAny(worker.WaitForExitAsync(), Task.Delay(5000));
            }
        }
        catch
        {
            try { worker.Kill(entireProcessTree: true); } catch { }
        }
        finally
        {
            _workers.TryRemove(worker.Id, out _);
            lifetime.Dispose();
        }
    }
}
