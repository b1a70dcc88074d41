/*
 * Writes timestamped diagnostic lines of the form time level/tag: message, at levels I, W and E,
 * to stdout or stderr and appends them to a log file. The file path is resolved once, lazily. All
 * writes pass through one lock, and file failures never reach callers. Main and Tray are
 * ready-made tag names.
 */
using System.Globalization;
using System.Text;
using PelteTo.Core.Config;

namespace PelteTo.Core.Logging;

/// <summary>Diagnostics logging: messages go to the console (stderr for errors) and to a file under the config directory,
/// which is rotated once at startup when it exceeds 2 MB. Some non-ASCII typography is folded to ASCII first.</summary>
public static class Log
{
    public const string Main = "Main", Tray = "Tray";
    private static readonly object WriteLock = new();

    /// <summary>
    /// This runs on the first write that reaches the file step, so the size check happens once per
    /// process. Any failure caches null, and file logging stays off for the rest of the run.
    /// </summary>
    private static readonly Lazy<string?> FilePath = new(() =>
    {
        try
        {
            string path = Path.Combine(AppConfig.ConfigDir, "pelteto.log");
            var info = new FileInfo(path);
            // The limit is 2 * 1024 * 1024 = 2,097,152 bytes, and a file of exactly that size is
            // kept.
            if (info.Exists && info.Length > 2 * 1024 * 1024)
            {
                // The backup copy is best effort. If it fails, the log is still emptied and its
                // old lines are lost.
                try { File.Copy(path, Path.Combine(AppConfig.ConfigDir, "pelteto.log.1"), overwrite: true); } catch { }
                File.WriteAllText(path, "");
            }
            return path;
        }
        catch { return null; }
    });

    public static void I(string tag, string message) => Write("I", tag, message);
    public static void W(string tag, string message) => Write("W", tag, message);
    public static void E(string tag, string message) => Write("E", tag, message);

    private static void Write(string level, string tag, string message)
    {
        // Each replacement swaps one char for one char, so the message keeps its length.
        string clean = new StringBuilder(message)
            .Replace('—', '-').Replace('…', ' ').Replace('’', '\'')
            .Replace('“', '"').Replace('”', '"').Replace('▸', '>')
            .ToString();
        string line = $"{DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)} {level}/{tag}: {clean}";
        // One lock covers both console and file, so lines from concurrent threads are not
        // interleaved.
        lock (WriteLock)
        {
            if (level == "E") Console.Error.WriteLine(line);
            else Console.WriteLine(line);
            try
            {
                // File errors are swallowed after the console line is written, so a locked or
                // missing file never makes logging throw.
                string? path = FilePath.Value;
                if (path != null) File.AppendAllText(path, line + Environment.NewLine);
            }
            catch { }
        }
    }
}
