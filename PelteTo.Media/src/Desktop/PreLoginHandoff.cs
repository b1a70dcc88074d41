using System.IO.Pipes;

namespace PelteTo.Media.Desktop;

/// <summary>
/// The app's start: while the desktop host service serves the login screen, the app must not open its own
/// connections. It asks the service to hand over, and the service answers once its agent has gone.
/// </summary>
public static class PreLoginHandoff
{
    /// <summary>Completes when the service handed over, or at once (within a second) when no service answers.</summary>
    public static async Task Wait(CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        using var pipe = new NamedPipeClientStream(".", DesktopProtocol.UnattendedPipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        try { await pipe.ConnectAsync(1000, cancel); }
        catch (TimeoutException) { return; }
        // The service only answers the installed app in the console session; others are cut off without a reply.
        if (await DesktopProtocol.Read(pipe, cancel) is not { Type: DesktopProtocol.Offer })
            throw new IOException("The desktop host service did not hand over its connection");
    }
}
