using PelteTo.Core.Config;

namespace PelteTo.Media.Desktop;

/// <summary>
/// Unattended access: a user's grant of their settings folder to the desktop host service, which then serves that
/// folder's paired devices at the login screen, before anyone signs in. The grant is one machine-wide file that the
/// user writes unprivileged (ProgramData is open to them) and the SYSTEM service reads afresh every time:
/// %ProgramData%\PelteTo\unattended.properties, with configDir (the folder) and enabled (true while granted).
/// A revocation is a grant turned off (--disable-unattended). It is settled, by removing the grant, before either side
/// loads the folder's trust: by the agent before it takes the folder, and by the app for its own folder before its
/// device manager starts; a revoked grant is never read again as a folder to serve.
/// </summary>
public static class PreLoginConfiguration
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelteTo", "unattended.properties");

    /// <summary>Grants (or revokes) this settings folder; run by the user, as --enable-unattended / --disable-unattended.</summary>
    public static void Configure(string configDir, bool enable)
    {
        string folder = Path.GetFullPath(configDir);
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("There is no settings folder at " + folder);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var grant = JavaProperties.Load(FilePath);
        grant.Set("configDir", folder);
        grant.Set("enabled", enable ? "true" : "false");
        grant.Store(FilePath, "PelteTo unattended access");
    }

    /// <summary>The granted folder, while the grant stands; null means no agent runs.</summary>
    public static string? ConfigurationDirectory
    {
        get
        {
            var grant = JavaProperties.Load(FilePath);
            return grant.Get("enabled") == "true" && grant.Get("configDir") is { } folder && Directory.Exists(folder) ? folder : null;
        }
    }

    public static bool Enabled => ConfigurationDirectory != null;

    /// <summary>The service's side: a grant revoked since it was read is removed before the agent takes the folder.</summary>
    public static void ReconcileServiceRevocations() => RemoveRevoked(null);

    /// <summary>The app's side: a revoked grant of its own folder is removed before its device manager starts.</summary>
    public static void ReconcileRevocations(string configDir) => RemoveRevoked(Path.GetFullPath(configDir));

    private static void RemoveRevoked(string? folder)
    {
        var grant = JavaProperties.Load(FilePath);
        if (grant.Get("enabled") == "false" && (folder == null || string.Equals(grant.Get("configDir"), folder, StringComparison.OrdinalIgnoreCase)))
            File.Delete(FilePath);
    }

    /// <summary>Notes when the agent's connections came up in a session, for whoever looks at the grant.</summary>
    public static void RecordNetworkReady(int sessionId)
    {
        var grant = JavaProperties.Load(FilePath);
        grant.Set("networkReady", $"session {sessionId} at {DateTime.UtcNow:O}");
        grant.Store(FilePath, "PelteTo unattended access");
    }
}
