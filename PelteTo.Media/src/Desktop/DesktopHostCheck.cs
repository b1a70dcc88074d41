using PelteTo.Core.Logging;

namespace PelteTo.Media.Desktop;

/// <summary>PelteTo.exe --desktop-host-check: whether the desktop host service answers and its worker delivers a frame.</summary>
public static class DesktopHostCheck
{
    private const string Tag = "DesktopHostCheck";
    public const int Works = 0, NoService = 1, WorkerEnded = 2, NoFrame = 3;

    /// <summary>The exit code: <see cref="Works"/>, or why not; the reason is logged.</summary>
    public static int Run()
    {
        // Set by the first frame or by the worker ending, whichever comes first.
        using var done = new ManualResetEventSlim();
        string? ended = null;
        DesktopHostClient client;
        try
        {
            // Connect throws when no service answers.
            client = DesktopHostClient.Connect(new DesktopCaptureOptions("", 30, 8_000_000, "h264"),
                (_, _) => done.Set(), reason => { ended = reason; done.Set(); }, null);
        }
        catch (Exception e)
        {
            Log.E(Tag, "The desktop host service does not answer: " + e.Message);
            return NoService;
        }
        // The client is disposed before any result is returned.
        using (client)
        {
            if (!done.Wait(TimeSpan.FromSeconds(20)))
            {
                Log.E(Tag, "The desktop host's worker delivered no frame in 20 s");
                return NoFrame;
            }
            // With the event set and no reason recorded, a frame arrived.
            if (ended != null)
            {
                Log.E(Tag, "The desktop host's worker ended: " + ended);
                return WorkerEnded;
            }
        }
        Log.I(Tag, "The desktop host service works");
        return Works;
    }
}
