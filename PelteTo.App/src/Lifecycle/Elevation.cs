using System.Diagnostics;
using System.Security.Principal;
using PelteTo.Core.Logging;

namespace PelteTo.App.Lifecycle;

public static class Elevation
{
    public static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Re-launches PelteTo with Windows admin approval, passing the same arguments along.
    /// Returns false when the user cancels the UAC prompt or the launch fails.
    /// </summary>
    public static bool RelaunchElevated()
    {
        // ProcessPath can be null, in which case there is nothing to relaunch.
        var exe = Environment.ProcessPath;
        if (exe is null) return false;
        try
        {
            // The "runas" verb needs UseShellExecute; it is what raises the UAC prompt.
            var startInfo = new ProcessStartInfo { FileName = exe, UseShellExecute = true, Verb = "runas" };
            // Skip(1) drops the executable path that GetCommandLineArgs puts first.
            foreach (var arg in Environment.GetCommandLineArgs().Skip(1))
                startInfo.ArgumentList.Add(arg);
            Process.Start(startInfo);
            return true;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return false; // user cancelled the prompt
        }
        catch (Exception ex)
        {
            Log.W(Log.Main, "Elevation relaunch failed: " + ex.Message);
            return false;
        }
    }
}
