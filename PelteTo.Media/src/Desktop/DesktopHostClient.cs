using System.IO.Pipes;
using System.Text;
using PelteTo.Core.Logging;
using PelteTo.Core.Protocol;

namespace PelteTo.Media.Desktop;

/// <summary>
/// The app's side of the desktop host service: the service offers a SYSTEM worker in this session, which captures and
/// encodes the input desktop (the lock screen and permission prompts included) and injects input there.
/// </summary>
public sealed class DesktopHostClient : IDisposable
{
    private const string Tag = "DesktopHost";

    /// <summary>The worker the service started for this client: its pipe name and its process id.</summary>
    public sealed record WorkerOffer(string Name, int Pid);

    private readonly NamedPipeClientStream _pipe;
    private readonly object _writeLock = new();
    private volatile bool _disposed;

    private DesktopHostClient(NamedPipeClientStream pipe) => _pipe = pipe;

    /// <summary>
    /// Asks the service for a worker and starts it capturing. Throws when no service answers or the worker cannot be
    /// reached, so the caller captures on its own. <paramref name="serviceName"/> is the service's pipe, by default
    /// <see cref="DesktopProtocol.ServicePipe"/>.
    /// </summary>
    public static DesktopHostClient Connect(DesktopCaptureOptions options, Action<byte[], bool> onAccessUnit,
        Action<string> onEnded, string? serviceName)
    {
        WorkerOffer offer;
        using (var service = new NamedPipeClientStream(".", serviceName ?? DesktopProtocol.ServicePipe, PipeDirection.InOut))
        {
            // A running service answers at once; waiting longer would only delay the fallback capture.
            service.Connect(1000);
            var message = DesktopProtocol.Read(service, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
            if (message is not { Type: DesktopProtocol.Offer } m) throw new IOException("The desktop host made no offer");
            offer = DesktopProtocol.FromJson<WorkerOffer>(m.Payload);
        }

        var pipe = new NamedPipeClientStream(".", offer.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // The worker is a fresh process that needs a moment to open its pipe.
            pipe.Connect(10_000);
            // Only the worker the service named may receive the screen's input.
            if (DesktopProtocol.ServerPid(pipe) != offer.Pid) throw new IOException("The worker pipe is served by another process");
            DesktopProtocol.Write(pipe, DesktopProtocol.Options, DesktopProtocol.Json(options), CancellationToken.None).GetAwaiter().GetResult();
        }
        catch
        {
            pipe.Dispose();
            throw;
        }
        var client = new DesktopHostClient(pipe);
        _ = Task.Run(() => client.ReadLoop(onAccessUnit, onEnded));
        Log.I(Tag, $"Worker {offer.Name} (pid {offer.Pid}) captures for this session");
        return client;
    }

    private async Task ReadLoop(Action<byte[], bool> onAccessUnit, Action<string> onEnded)
    {
        string reason = "the desktop host closed its connection";
        try
        {
            while (await DesktopProtocol.Read(_pipe, CancellationToken.None) is { } message)
            {
                if (message.Type == DesktopProtocol.AccessUnit && message.Payload.Length > 1)
                    onAccessUnit(message.Payload[1..], message.Payload[0] == 1);
                else if (message.Type == DesktopProtocol.Ended)
                {
                    reason = Encoding.UTF8.GetString(message.Payload);
                    break;
                }
            }
        }
        catch (Exception e) { reason = "the desktop host failed: " + e.Message; }
        if (!_disposed) onEnded(reason);
    }

    /// <summary>Passes a viewer's input (remotedisplay.input or mousepad.request) to the worker; dropped when it is gone.</summary>
    public void Input(NetworkPacket packet)
    {
        try
        {
            lock (_writeLock)
                DesktopProtocol.Write(_pipe, DesktopProtocol.Input, packet.SerializeToUtf8(), CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception e) { if (!_disposed) Log.W(Tag, "Input not delivered: " + e.Message); }
    }

    public void Dispose()
    {
        _disposed = true;
        _pipe.Dispose();
    }
}
