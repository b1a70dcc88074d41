namespace PelteTo.Core;

/// <summary>Hands work to the UI thread. The desktop app installs its dispatcher at startup; until then
/// (and in hosts without a UI, such as the desktop host service) actions run inline, one at a time.</summary>
public static class UiThread
{
    private static readonly object InlineLock = new();
    private static volatile Action<Action>? _post;

    public static void Install(Action<Action> post) => _post = post;

    public static void Post(Action action)
    {
        Action<Action>? post = _post;
        if (post != null)
        {
            post(action);
            return;
        }
        // Without a dispatcher the lock stands in for the UI thread, so posted actions never overlap.
        lock (InlineLock) action();
    }
}
