using System.Collections.Concurrent;
using System.Text;
using PelteTo.Core.Logging;
using PelteTo.Core.Plugins;
using PelteTo.Core.Protocol;
using PelteTo.Core.Win32;
using PelteTo.Media.Desktop;
using PelteTo.Media.Encode;

/// <summary>
/// The SYSTEM worker the service starts in a user's session (--worker name session): it serves the pipe it was named
/// after to the one app the service offered it to, captures and encodes the input desktop — the lock screen and
/// permission prompts included — and injects that app's input there. It exits when the app goes or Global\name.stop is set.
/// </summary>
internal static class DesktopWorker
{
    private const string Tag = "DesktopWorker";

    public static async Task Run(string name, int sessionId)
    {
        using var stop = EventWaitHandle.OpenExisting(@"Global\" + name + ".stop");
        // The service passes the pid it offered this worker to; no other process may drive it.
        int clientPid = int.TryParse(Environment.GetEnvironmentVariable("PELTETO_CLIENT_PID"), out int pid) ? pid : -1;
        using var cancel = new CancellationTokenSource();
        var stopped = ThreadPool.RegisterWaitForSingleObject(stop, (_, _) => cancel.Cancel(), null, Timeout.Infinite, true);
        await using var pipe = DesktopProtocol.Server(name);
        try { await pipe.WaitForConnectionAsync(cancel.Token); }
        catch (OperationCanceledException) { return; }
        if (DesktopProtocol.ClientPid(pipe) != clientPid)
        {
            Log.W(Tag, "Refused a client the service did not offer this worker to");
            return;
        }
        if (await DesktopProtocol.Read(pipe, cancel.Token) is not { Type: DesktopProtocol.Options } first) return;
        var options = DesktopProtocol.FromJson<DesktopCaptureOptions>(first.Payload);
        Log.I(Tag, $"Capturing for session {sessionId}: {options}");

        var writeLock = new object();
        void Send(byte type, byte[] payload)
        {
            try
            {
                lock (writeLock) DesktopProtocol.Write(pipe, type, payload, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception e) { Log.W(Tag, "The app is gone: " + e.Message); cancel.Cancel(); }
        }
        // Running as SYSTEM, the pipeline resolves the screen from the options on every start; 0, 0 is its fallback.
        var pipeline = new EncoderPipeline(0, 0, options.Fps, options.Bitrate, options.Codec,
            (accessUnit, keyframe) => Send(DesktopProtocol.AccessUnit, [keyframe ? (byte)1 : (byte)0, .. accessUnit]),
            reason =>
            {
                Send(DesktopProtocol.Ended, Encoding.UTF8.GetBytes(reason));
                cancel.Cancel();
            },
            options.ScaleWidth, options.ScaleHeight, options.DrawMouse, options.Hdr, options.Vbr, options, localWorker: true);
        var input = new BlockingCollection<NetworkPacket>();
        var injector = new Thread(() => Inject(input, options.Monitor)) { IsBackground = true, Name = "worker-input" };
        try
        {
            if (!pipeline.Start()) return;
            injector.Start();
            // A quiet screen yields no frame until something moves.
            _ = Task.Run(() => pipeline.AwaitFirstFrame(10_000));
            while (await DesktopProtocol.Read(pipe, cancel.Token) is { } message)
                if (message.Type == DesktopProtocol.Input && NetworkPacket.TryUnserialize(Encoding.UTF8.GetString(message.Payload)) is { } packet)
                    input.Add(packet);
        }
        catch (OperationCanceledException) { }
        finally
        {
            stopped.Unregister(null);
            input.CompleteAdding();
            pipeline.Stop();
            Log.I(Tag, "Worker for session " + sessionId + " ends");
        }
    }

    /// <summary>Types on whatever desktop takes input now, which changes at the lock screen and with each prompt.</summary>
    private static void Inject(BlockingCollection<NetworkPacket> input, string monitor)
    {
        foreach (var packet in input.GetConsumingEnumerable())
        {
            try
            {
                InputDesktop.AttachThread();
                if (packet.Type == MousepadPlugin.TypeRequest) NativeInput.Key(packet);
                else NativeInput.Pointer(packet, monitor);
            }
            catch (Exception e) { Log.W(Tag, "Input not injected: " + e.Message); }
        }
    }
}
