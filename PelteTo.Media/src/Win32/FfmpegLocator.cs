namespace PelteTo.Media.Win32;

/// <summary>
/// Finds the ffmpeg executable for the encoder and decoder. The SYSTEM worker does not see the signed-in user's PATH,
/// so the machine PATH and every profile's winget links are searched too.
/// </summary>
public static class FfmpegLocator
{
    private static string? _found;

    /// <summary>The full path of ffmpeg, or null when it is nowhere to be found.</summary>
    public static string? Find()
    {
        // A cached path is re-checked because ffmpeg may have been uninstalled or upgraded to a new folder since.
        var cached = _found;
        if (cached != null && File.Exists(cached)) return cached;
        _found = Search();
        return _found;
    }

    private static string? Search()
    {
        var configured = Environment.GetEnvironmentVariable("PELTETO_FFMPEG");
        if (!string.IsNullOrEmpty(configured) && File.Exists(configured)) return Path.GetFullPath(configured);

        string name = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        foreach (var folder in Folders())
        {
            var path = Path.Combine(folder, name);
            if (File.Exists(path)) return path;
        }
        return null;
    }

    private static List<string> Folders()
    {
        var baseDir = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        var folders = new List<string> { baseDir };
        // A portable install keeps ffmpeg one level up, next to the folder holding the program.
        if (Path.GetDirectoryName(baseDir) is { Length: > 0 } parent) folders.Add(parent);
        AddPath(folders, Environment.GetEnvironmentVariable("PATH"));
        if (!OperatingSystem.IsWindows()) return folders;

        AddPath(folders, Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine));
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (localAppData.Length > 0) folders.Add(Path.Combine(localAppData, "Microsoft", "WinGet", "Links"));
        // winget installs per user, and SYSTEM's own profile has no links, so look in every user's profile.
        try
        {
            var users = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", "Users");
            foreach (var profile in Directory.EnumerateDirectories(users))
                folders.Add(Path.Combine(profile, "AppData", "Local", "Microsoft", "WinGet", "Links"));
        }
        catch { }
        folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ffmpeg", "bin"));
        return folders;
    }

    private static void AddPath(List<string> folders, string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        foreach (var entry in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Windows PATH entries may be quoted or hold %VARIABLES% left unexpanded.
            var folder = Environment.ExpandEnvironmentVariables(entry.Trim('"'));
            if (folder.Length > 0) folders.Add(folder);
        }
    }
}
