/*
 * Installs a virtual display driver and its broker service, reporting progress through a callback.
 * Install returns at once if the preferred driver is already usable. Otherwise it finds a driver
 * package, either a local one from an environment variable or a download unpacked under the config
 * directory. It queues elevated steps for only the missing parts and runs them all in one elevated
 * PowerShell process behind a single UAC prompt, then polls until the device and the broker
 * answer. If that path fails, an already-present fallback driver is accepted; errors become Failed
 * events and log lines rather than exceptions.
 */
using System.Diagnostics;
using System.IO.Compression;
using PelteTo.Core.Config;
using PelteTo.Core.Logging;

namespace PelteTo.Media.Win32;

/// <summary>
/// Installs the virtual display driver once, displaying clear progress. Prefers the
/// Sunshine virtual display driver; keeps an already-installed SudoVDA driver working.
/// </summary>
public static class DriverInstaller
{
    /// <summary>The hosted display driver package.</summary>
    private const string HostedZip = "https://vdd.example/downloads/sunshine-vdd.zip";

    /// <summary>
    /// IsCompletePackage accepts a directory only if every one of these files sits directly in it;
    /// the elevated steps later run nefconc.exe and virtualdisplay.exe from the copy in InstallDir.
    /// </summary>
    private static readonly string[] RequiredFiles =
    [
        "SunshineVirtualDisplayDriver.inf", "SunshineVirtualDisplayDriver.cat",
        "SunshineVirtualDisplayDriver.dll", "nefconc.exe", "virtualdisplay.exe", "virtualdisplay_broker.exe"
    ];

    private const string InfName = "SunshineVirtualDisplayDriver.inf";
    /// <summary>
    /// Passed together with the class name Display when the device node is created.
    /// </summary>
    private const string DisplayClassGuid = "{4D36E968-E325-11CE-BFC1-08002BE10318}";

    /// <summary>
    /// Lies under Program Files, so only the elevated script in RunElevated writes here, copying
    /// the package in before any step runs.
    /// </summary>
    private static string InstallDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PelteTo", "vdd");

    /// <summary>
    /// One shared client is reused for every download.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>Progress events produced while installing.</summary>
    public abstract record Progress
    {
        /// <summary>A visible step in the installation.</summary>
        public sealed record Step(string Message) : Progress;

        /// <summary>The driver and its broker service are installed and reachable.</summary>
        public sealed record Installed : Progress;

        /// <summary>Installation failed with a user-readable reason.</summary>
        public sealed record Failed(string Message) : Progress;
    }

    /// <summary>Installs the driver, prompting for UAC once.</summary>
    public static bool Install(Action<Progress> onProgress)
    {
        // When the driver is already usable, no package, prompt or progress step is needed.
        if (SunshineVdd.IsUsable()) { onProgress(new Progress.Installed()); return true; }

        // On failure InstallSunshine has already emitted a Failed event, and the fallback below
        // can follow it with Installed, so the last event is the final one.
        if (InstallSunshine(onProgress)) return true;

        // Fall back to an already-installed SudoVDA driver.
        if (SudoVda.IsDriverPresent())
        {
            Log.W(nameof(DriverInstaller), "Sunshine driver install did not complete; using the existing SudoVDA driver");
            onProgress(new Progress.Installed());
            return true;
        }

        // No usable driver; the reason was already reported by InstallSunshine.
        return false;
    }

    private static bool InstallSunshine(Action<Progress> onProgress)
    {
        try
        {
            // Both checks run once, before any change, and decide which steps are queued. When
            // both pass, the list stays empty, yet the package is still resolved and copied under
            // a UAC prompt.
            var driverPresent = SunshineVdd.IsDriverPresent();
            var brokerOk = SunshineVdd.IsBrokerReachable();
            Log.I(nameof(DriverInstaller), $"Sunshine driver present: {driverPresent}; broker reachable: {brokerOk}");
            // Null means ResolvePackage has already reported a Failed event.
            var packageDir = ResolvePackage(onProgress);
            if (packageDir == null) return false;

            var install = InstallDir;
            var inf = Path.Combine(install, InfName);
            var pnp = Path.Combine(Environment.SystemDirectory, "pnputil.exe");
            var steps = new List<ElevatedStep>();
            if (!driverPresent)
            {
                var existing = PnpDevices.FindDisplayDevice("SunshineVirtualDisplay");
                Log.I(nameof(DriverInstaller), existing is null
                    ? "No Sunshine virtual display device node yet; it will be created"
                    : $"Device node {existing.InstanceId} exists (problem code {existing.Problem})");

                // The order is: stage the package, create the root device node only if none
                // exists, install onto matching devices, then rescan. Each pnputil step accepts 0,
                // 259 or 3010; any other code stops the elevated script.
                steps.Add(new ElevatedStep(pnp, ["/add-driver", inf], [0, 259, 3010]));
                // An existing node is reused even when it has a problem code, so no second device
                // with the same hardware id is created.
                if (existing is null)
                {
                    steps.Add(new ElevatedStep(Path.Combine(install, "nefconc.exe"),
                        ["--create-device-node", "--class-name", "Display", "--class-guid", DisplayClassGuid, "--hardware-id", "Root\\SunshineVirtualDisplay"],
                        [0]));
                }
                steps.Add(new ElevatedStep(pnp, ["/add-driver", inf, "/install"], [0, 259, 3010]));
                steps.Add(new ElevatedStep(pnp, ["/scan-devices"], [0, 259, 3010]));
            }

            // Install then start the broker; each must exit 0.
            if (!brokerOk)
            {
                var broker = Path.Combine(install, "virtualdisplay.exe");
                steps.Add(new ElevatedStep(broker, ["broker", "install"], [0]));
                steps.Add(new ElevatedStep(broker, ["broker", "start"], [0]));
            }

            // All queued steps share the one elevation prompt.
            onProgress(new Progress.Step("Installing (approve the Windows prompt)…"));
            if (!RunElevated(packageDir, install, steps))
            {
                onProgress(new Progress.Failed("Driver installation was cancelled or failed."));
                return false;
            }
            // A zero exit code is not taken as proof. Each check is polled through WaitFor,
            // because the device and the broker pipe may appear only after the elevated process
            // has returned.
            if (!WaitFor(SunshineVdd.IsDriverPresent))
            {
                onProgress(new Progress.Failed("The driver installed but no virtual display device appeared."));
                return false;
            }
            if (!WaitFor(SunshineVdd.IsBrokerReachable))
            {
                Log.W(nameof(DriverInstaller), "Broker service installed but its pipe does not answer (is this process elevated?)");
                onProgress(new Progress.Failed("The display driver's broker service is not answering."));
                return false;
            }

            onProgress(new Progress.Installed());
            return true;
        }
        catch (Exception e)
        {
            // Any exception, including one from unzipping or starting PowerShell, becomes a Failed
            // event instead of reaching the caller.
            Log.E(nameof(DriverInstaller), "Install failed: " + e.Message);
            onProgress(new Progress.Failed("Driver installation failed: " + e.Message));
            return false;
        }
    }

    /// <summary>Finds the driver package: a configured local package, then the hosted package.</summary>
    private static string? ResolvePackage(Action<Progress> onProgress)
    {
        // Developers can point at a local copy of the package.
        var local = Environment.GetEnvironmentVariable("PELTETO_VDD_PACKAGE");
        // The variable names a file inside the package, not the directory itself. That file's
        // parent directory must hold every required file, otherwise the hosted download is used.
        if (!string.IsNullOrEmpty(local) && IsCompletePackage(Path.GetDirectoryName(local)))
        {
            Log.I(nameof(DriverInstaller), "Using the local driver package " + local);
            return Path.GetDirectoryName(local);
        }

        onProgress(new Progress.Step("Downloading the display driver…"));
        // The download goes to the per-user config directory because nothing is elevated yet.
        var dir = Path.Combine(AppConfig.ConfigDir, "driver");
        Directory.CreateDirectory(dir);
        var zip = Path.Combine(dir, "sunshine-vdd.zip");
        try
        {
            Download(HostedZip, zip);
        }
        catch (Exception e)
        {
            Log.W(nameof(DriverInstaller), "Driver package download failed: " + e.Message);
            onProgress(new Progress.Failed("The display driver could not be downloaded (see the log)."));
            return null;
        }

        onProgress(new Progress.Step("Unpacking…"));
        var target = Path.Combine(dir, "sunshine");
        // A previous extraction is removed first, so leftover files cannot make a partial archive
        // pass the completeness check.
        if (Directory.Exists(target)) Directory.Delete(target, true);
        Directory.CreateDirectory(target);
        Unzip(zip, target);
        // The archive may contain the files at the root or inside a folder; find them.
        var inf = Directory.EnumerateFiles(target, InfName, SearchOption.AllDirectories).FirstOrDefault();
        // Only the first matching inf found is considered, and its directory must be complete.
        if (inf == null || !IsCompletePackage(Path.GetDirectoryName(inf)))
        {
            onProgress(new Progress.Failed("The download did not contain a complete driver package."));
            return null;
        }
        return Path.GetDirectoryName(inf);
    }

    private static bool IsCompletePackage(string? dir) =>
        dir is not null && Directory.Exists(dir) && RequiredFiles.All(f => File.Exists(Path.Combine(dir, f)));

    /// <summary>Downloads a file to the given destination.</summary>
    private static void Download(string url, string destination)
    {
        // The request carries a fixed User-Agent.
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.UserAgent.ParseAdd("PelteTo");
        // ResponseHeadersRead returns once the headers arrive, so the body streams to disk instead
        // of being buffered. EnsureSuccessStatusCode throws on a non-success status, and
        // ResolvePackage turns that into a Failed event.
        using var response = Http.Send(request, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        using var source = response.Content.ReadAsStream();
        // File.Create truncates any zip left by an earlier run.
        using var file = File.Create(destination);
        source.CopyTo(file);
    }

    private static bool WaitFor(Func<bool> condition)
    {
        // Up to 30 checks with 500 ms sleeps between them, about 15 seconds plus the checks' own
        // time; it returns at the first true.
        for (var i = 0; i < 30; i++)
        {
            if (condition()) return true;
            Thread.Sleep(500);
        }
        return false;
    }

    private static void Unzip(string zip, string target)
    {
        // The trailing separator makes the prefix test exact. With target C:\x\sunshine, an entry
        // resolving to C:\x\sunshine2\a fails the test against C:\x\sunshine\ and is skipped, as
        // is ..\a.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target)) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(zip);
        foreach (var entry in archive.Entries)
        {
            // Guard against zip-slip.
            var path = Path.GetFullPath(Path.Combine(root, entry.FullName));
            // Entries that escape the target are skipped one by one rather than failing the whole
            // unpack.
            if (!path.StartsWith(root, StringComparison.Ordinal)) continue;
            // An empty Name marks a directory entry.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(path);
                continue;
            }
            // Parent folders may have no entries of their own, so they are created here.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var source = entry.Open();
            using var dest = File.Create(path);
            source.CopyTo(dest);
        }
    }

    /// <summary>
    /// AllowedExitCodes lists the codes the elevated script treats as success for this step.
    /// </summary>
    private sealed record ElevatedStep(string Exe, string[] Args, int[] AllowedExitCodes);

    /// <summary>Runs the steps in one elevated PowerShell process with a single UAC prompt,
    /// returning the combined exit status and logging each step's output.</summary>
    private static bool RunElevated(string packageDir, string installDir, List<ElevatedStep> steps)
    {
        // Quote a value for a PowerShell single-quoted literal ('' is the escape).
        static string Quote(string value) => "'" + value.Replace("'", "''") + "'";

        var logFile = Path.Combine(AppConfig.ConfigDir, "driver-install.log");
        var command = new System.Text.StringBuilder();
        command.Append("$log = ").Append(Quote(logFile)).Append('\n');
        // Truncates the log at the start of the elevated run, so it only ever holds this run's
        // steps.
        command.Append("Set-Content -Path $log -Value '' -Encoding UTF8\n");
        command.Append("function Step($exe, $a, $allowed) {\n");
        command.Append("  Add-Content -Path $log -Value ('> ' + $exe + ' ' + ($a -join ' ')) -Encoding UTF8\n");
        // Runs the tool with its argument array splatted and merges stderr into the captured text.
        // If the call throws, the step records exit 1.
        command.Append("  try { $o = & $exe @a 2>&1 | Out-String; $c = $LASTEXITCODE } catch { $o = \"failed: $_\"; $c = 1 }\n");
        // $LASTEXITCODE stays null when nothing set it, and that counts as failure.
        command.Append("  if ($null -eq $c) { $c = 1 }\n");
        command.Append("  Add-Content -Path $log -Value $o -Encoding UTF8\n");
        command.Append("  Add-Content -Path $log -Value \"exit $c\" -Encoding UTF8\n");
        // A disallowed code ends the whole script with that code, so later steps are skipped and
        // the code becomes the wrapper's exit code.
        command.Append("  if ($allowed -notcontains $c) { exit $c }\n");
        command.Append("}\n");
        // Copy the package into the install directory before running the steps.
        command.Append("try {\n");
        command.Append("  New-Item -ItemType Directory -Force -Path ").Append(Quote(installDir)).Append(" | Out-Null\n");
        command.Append("  Copy-Item -Path ").Append(Quote(Path.Combine(packageDir, "*"))).Append(" -Destination ").Append(Quote(installDir)).Append(" -Force -Recurse\n");
        command.Append("  Add-Content -Path $log -Value ('copied package to ' + ").Append(Quote(installDir)).Append(") -Encoding UTF8\n");
        // A failed copy exits with 2 before any step runs.
        command.Append("} catch { Add-Content -Path $log -Value (\"copy failed: $_\") -Encoding UTF8; exit 2 }\n");
        foreach (var step in steps)
        {
            // Emits, for example, Step 'C:\Windows\system32\pnputil.exe' @('/scan-devices')
            // @(0,259,3010); arguments are quoted and exit codes written bare.
            command.Append("Step ").Append(Quote(step.Exe)).Append(" @(")
                .Append(string.Join(",", step.Args.Select(Quote))).Append(')')
                .Append(" @(").Append(string.Join(",", step.AllowedExitCodes)).Append(")\n");
        }
        command.Append("exit 0\n");

        // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode yields,
        // so the script needs no second layer of quoting.
        var encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command.ToString()));
        // The non-elevated wrapper starts the script with -Verb RunAs, waits for it and passes on
        // its exit code. If Start-Process throws, for example when the prompt is declined, it
        // exits 1223, which the outcome switch reports as cancelled.
        var elevation = "try { $p = Start-Process -FilePath powershell.exe -ArgumentList '-NoProfile','-ExecutionPolicy','Bypass','-EncodedCommand','" + encoded + "' -Verb RunAs -Wait -WindowStyle Hidden -PassThru -ErrorAction Stop; exit $p.ExitCode } catch { exit 1223 }";
        var psi = new ProcessStartInfo("powershell")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        psi.ArgumentList.Add("-NoProfile");
        psi.ArgumentList.Add("-Command");
        psi.ArgumentList.Add(elevation);

        // Remove a stale log so its presence after the run means the elevated part ran.
        try { File.Delete(logFile); } catch { }

        using var process = Process.Start(psi)!;
        // Stderr is drained asynchronously while stdout is read, so neither redirected pipe can
        // fill up and block the child.
        var errTask = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd() + ResultOf(errTask);
        process.WaitForExit();
        if (!string.IsNullOrWhiteSpace(output)) Log.I(nameof(DriverInstaller), output.Trim());

        // The elevated PowerShell logs each install step; surface that log for diagnosis.
        try
        {
            if (File.Exists(logFile))
            {
                var log = File.ReadAllText(logFile).Trim();
                if (log.Length > 0) Log.I(nameof(DriverInstaller), "Elevated install log:\n" + log);
                File.Delete(logFile);
            }
        }
        catch { }

        // The exit code comes from the elevated script through the wrapper: 0 when every step
        // passed, 1223 from the wrapper's catch, and otherwise the failing step's code or 2 for a
        // failed copy.
        var outcome = process.ExitCode switch
        {
            0 => "done",
            1223 => "cancelled at the Windows prompt",
            _ => $"failed with exit {process.ExitCode}"
        };
        Log.I(nameof(DriverInstaller), "Driver install: " + outcome);
        // Only 0 counts as success here; InstallSunshine still confirms the device and broker
        // through WaitFor.
        return process.ExitCode == 0;

        static string ResultOf(Task<string> task) => task.GetAwaiter().GetResult();
    }
}
