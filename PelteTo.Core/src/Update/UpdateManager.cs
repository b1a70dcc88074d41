using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using PelteTo.Core.Config;
using PelteTo.Core.Logging;

namespace PelteTo.Core.Update;

/// <summary>
/// Updates from the feed at the setting updateUrl: a JSON document naming the latest build,
/// {"sha": commit, "installer": the MSI's address (relative to the feed's), "sha256": the MSI's checksum in hex}.
/// </summary>
public static class UpdateManager
{
    private const string Tag = "Update";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>A published build other than this one.</summary>
    public sealed record Update(string Sha, Uri Installer, string Sha256);

    /// <summary>The latest build when it is not this one; null when this build is current or no feed is set.</summary>
    public static async Task<Update?> CheckAsync()
    {
        string url = AppConfig.UpdateUrl;
        if (url.Length == 0) return null;
        var feed = JsonNode.Parse(await Http.GetStringAsync(url)) as JsonObject ?? throw new InvalidDataException("The update feed is not a JSON object");
        string sha = feed["sha"]?.GetValue<string>() ?? throw new InvalidDataException("The update feed names no build");
        // A short commit id in the feed names this build as well as the full one does.
        if (sha.Length > 0 && BuildInfo.Sha.StartsWith(sha, StringComparison.OrdinalIgnoreCase)) return null;
        return new Update(sha, new Uri(new Uri(url), feed["installer"]?.GetValue<string>() ?? ""), feed["sha256"]?.GetValue<string>() ?? "");
    }

    /// <summary>Saves the installer and checks it against the feed's checksum; its path, or null on any failure.</summary>
    public static async Task<string?> DownloadAsync(Update update)
    {
        string folder = Path.Combine(AppConfig.ConfigDir, "updates");
        string path = Path.Combine(folder, "PelteTo-" + update.Sha + ".msi");
        try
        {
            Directory.CreateDirectory(folder);
            await using (var source = await Http.GetStreamAsync(update.Installer))
            await using (var file = File.Create(path))
                await source.CopyToAsync(file);
            string sha256;
            await using (var file = File.OpenRead(path))
                sha256 = Convert.ToHexString(await SHA256.HashDataAsync(file));
            if (sha256.Equals(update.Sha256, StringComparison.OrdinalIgnoreCase)) return path;
            Log.W(Tag, $"The installer of {update.Sha} does not match its checksum");
        }
        catch (Exception e) { Log.W(Tag, $"Download of {update.Sha} failed: {e.Message}"); }
        try { File.Delete(path); } catch { }
        return null;
    }

    /// <summary>
    /// Starts the silent install and has PelteTo.exe started again, with --after-update, once it ends; true when the
    /// installer started (the app then quits, so the files can be replaced).
    /// </summary>
    public static bool LaunchSilentInstall(string msiPath, string configDir)
    {
        static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
        string log = Path.Combine(configDir, "update-install.log");
        string script = "Start-Process msiexec.exe -Wait -ArgumentList '/i', " + Quote("\"" + msiPath + "\"") + ", '/qn', '/norestart', '/l*v', "
            + Quote("\"" + log + "\"") + "\nStart-Process " + Quote(Environment.ProcessPath ?? "PelteTo.exe") + " -ArgumentList '--after-update'\n";
        var startInfo = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true };
        foreach (string arg in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-EncodedCommand",
            Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) })
            startInfo.ArgumentList.Add(arg);
        try
        {
            using var installer = Process.Start(startInfo);
            Log.I(Tag, "Installing " + msiPath);
            return installer != null;
        }
        catch (Exception e)
        {
            Log.E(Tag, "The installer did not start: " + e.Message);
            return false;
        }
    }
}
