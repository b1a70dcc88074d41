using PelteTo.Core.Config;
using PelteTo.Core.Logging;

namespace PelteTo.Media.Win32;

/// <summary>
/// The one way the host adds and removes virtual displays: through the Sunshine driver when it is usable, else through
/// an installed SudoVDA driver. Each added display is recorded on disk until it is removed, so displays left behind by
/// a crash are removed at the next start.
/// </summary>
public static class VirtualDisplayDriver
{
    private const string Sunshine = "sunshine", Sudo = "sudovda";
    private static readonly Lock RecordLock = new();

    private static string RecordPath => Path.Combine(AppConfig.ConfigDir, "virtual-displays.txt");

    /// <summary>An added display: the driver that made it, that driver's id for it, and its GDI device name.</summary>
    public sealed record VirtualDisplay(string Driver, string Id, string DeviceName, int Width, int Height);

    /// <summary>Adds a display with the first usable driver; throws when there is none or the driver fails.</summary>
    public static VirtualDisplay Add(int width, int height, int refreshRate)
    {
        string driver;
        (string Id, string DeviceName) added;
        if (SunshineVdd.IsUsable()) (driver, added) = (Sunshine, SunshineVdd.Add(width, height, refreshRate));
        else if (SudoVda.IsDriverPresent()) (driver, added) = (Sudo, SudoVda.Add(width, height, refreshRate));
        else throw new InvalidOperationException("No virtual display driver is installed");

        var display = new VirtualDisplay(driver, added.Id, added.DeviceName, width, height);
        // A display that could not be recorded still works; it is only not cleaned up after a crash.
        try { Record(display); }
        catch (Exception e) { Log.W(nameof(VirtualDisplayDriver), "Could not record the virtual display: " + e.Message); }
        Log.I(nameof(VirtualDisplayDriver), $"Added {width}x{height} display {display.DeviceName} through {driver}");
        return display;
    }

    /// <summary>Removes a display and its record; logs failures, never throws.</summary>
    public static void Remove(VirtualDisplay display)
    {
        try
        {
            RemoveThrough(display.Driver, display.Id);
            Log.I(nameof(VirtualDisplayDriver), $"Removed display {display.DeviceName} ({display.Driver})");
        }
        catch (Exception e)
        {
            // The record stays, so the next start tries again.
            Log.W(nameof(VirtualDisplayDriver), $"Could not remove display {display.DeviceName} ({display.Driver}): {e.Message}");
            return;
        }
        try { Unrecord(Line(display.Driver, display.Id)); }
        catch (Exception e) { Log.W(nameof(VirtualDisplayDriver), "Could not update the virtual display record: " + e.Message); }
    }

    /// <summary>At startup: removes every display a previous run recorded and left behind, and clears their records.</summary>
    public static void RemoveOrphanedDisplays()
    {
        string[] lines;
        lock (RecordLock)
        {
            if (!File.Exists(RecordPath)) return;
            lines = File.ReadAllLines(RecordPath);
        }
        foreach (var line in lines.Where(l => l.Length > 0))
        {
            var parts = line.Split('\t', 2);
            try
            {
                if (parts.Length != 2) throw new FormatException("malformed record");
                RemoveThrough(parts[0], parts[1]);
                Log.I(nameof(VirtualDisplayDriver), $"Removed display {parts[1]} ({parts[0]}) left by an earlier run");
            }
            catch (Exception e)
            {
                // Most often the driver already dropped it (a restart or its watchdog); either way there is nothing more to do.
                Log.W(nameof(VirtualDisplayDriver), $"Leftover display record \"{line}\" not removed: {e.Message}");
            }
            // Only the lines read here go, so a display added meanwhile keeps its record.
            Unrecord(line);
        }
    }

    private static void RemoveThrough(string driver, string id)
    {
        switch (driver)
        {
            case Sunshine: SunshineVdd.Remove(id); break;
            case Sudo: SudoVda.Remove(id); break;
            default: throw new InvalidOperationException("Unknown virtual display driver " + driver);
        }
    }

    private static string Line(string driver, string id) => driver + "\t" + id;

    private static void Record(VirtualDisplay display)
    {
        lock (RecordLock) File.AppendAllLines(RecordPath, [Line(display.Driver, display.Id)]);
    }

    private static void Unrecord(string line)
    {
        lock (RecordLock)
        {
            if (!File.Exists(RecordPath)) return;
            var remaining = File.ReadAllLines(RecordPath).Where(l => l.Length > 0 && l != line).ToArray();
            if (remaining.Length == 0) File.Delete(RecordPath);
            else File.WriteAllLines(RecordPath, remaining);
        }
    }
}
