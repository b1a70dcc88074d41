using System.Collections.ObjectModel;

namespace PelteTo.Core.Logging;

public sealed record ActivityEntry(string Time, string Text, ActivityKind Kind);

/// <summary>The in-app, user-visible event feed (connections, pairings, sends, receives) — distinct from the diagnostic file log.
/// New entries are marshalled onto the UI thread.</summary>
public static class ActivityLog
{
    private const int MaxEntries = 200;

    public static ObservableCollection<ActivityEntry> Entries { get; } = new();

    public static void Record(string text, ActivityKind kind = ActivityKind.Info)
    {
        UiThread.Post(() =>
        {
            // Newest entries go first. The oldest are dropped past 200, and only on the UI thread,
            // which keeps the collection single-threaded.
            Entries.Insert(0, new ActivityEntry(DateTime.Now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture), text, kind));
            while (Entries.Count > MaxEntries) Entries.RemoveAt(Entries.Count - 1);
        });
    }
}
