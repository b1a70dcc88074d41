using System.Reflection;

namespace PelteTo.Core.Update;

/// <summary>This build, as the SDK stamps it: the version and the commit it was built from ("1.0.0+&lt;commit&gt;").</summary>
public static class BuildInfo
{
    public static string Version { get; } =
        typeof(BuildInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0";

    /// <summary>The commit, which the update feed names builds by.</summary>
    public static string Sha => Version.Contains('+') ? Version[(Version.IndexOf('+') + 1)..] : Version;
}
