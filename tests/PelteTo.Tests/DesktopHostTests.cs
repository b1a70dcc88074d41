/*
 * Runs the Windows-free parts of the desktop host in three ways: it times PreLoginHandoff.Wait and
 * DesktopHostClient.Connect against a three-second bound, asks PreLoginAccessPolicy about packets
 * one at a time and about its Incoming and Outgoing type lists, and launches the built
 * PelteTo.DesktopHost.dll through dotnet as a child process, then reads the result back through
 * PreLoginConfiguration. The last test needs that DLL in the test output folder and changes a
 * machine-wide file under CommonApplicationData.
 */
using System.Diagnostics;
using PelteTo.Core.Plugins;
using PelteTo.Core.Protocol;
using PelteTo.Media.Desktop;
using PelteTo.Media.Host;

namespace PelteTo.Tests;

/// <summary>The desktop host service's parts that run without Windows: the app's start and encoding when no service
/// answers, the login screen's policy, and the unattended-access setting written by the built executable.</summary>
public class DesktopHostTests
{
    [Fact]
    public async Task WithNoServiceTheAppsStartGoesOnPromptly_AndACancelledStartThrows()
    {
        // With no service answering, Wait has to give up on its own within 3 s instead of
        // blocking. A token that is already cancelled has to end it with
        // OperationCanceledException or a subclass, which ThrowsAnyAsync accepts.
        var clock = Stopwatch.StartNew();
        await PreLoginHandoff.Wait(CancellationToken.None);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(3));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => PreLoginHandoff.Wait(new CancellationToken(true)));
    }

    [Fact]
    public void WithNoServiceEncodingTakesItsOwnCapture()
    {
        // Connect has to fail with any exception within 3 s when no service answers; that prompt
        // failure is what lets encoding go on with its own capture. The empty first option and
        // no-op callbacks are only enough to make the call.
        var clock = Stopwatch.StartNew();
        Assert.ThrowsAny<Exception>(() => DesktopHostClient.Connect(new DesktopCaptureOptions("", 30, 8_000_000, "h264"), (_, _) => { }, _ => { }, null));
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(3));
    }

    [Fact]
    public void AtTheLoginScreenOnlyAViewersDisplayPacketsReachTheDisplay()
    {
        // Builds a packet of one type, optionally with a single boolean key set to true, which is
        // how display packet kinds are told apart.
        NetworkPacket Packet(string type, string? key = null)
        {
            var packet = new NetworkPacket(type);
            if (key != null) packet.Set(key, true);
            return packet;
        }
        // The ready and keyframeRequest display packets and input packets pass; a cursor display
        // packet is refused.
        Assert.True(PreLoginAccessPolicy.AllowsDisplayPacket(Packet(RemoteDisplayPlugin.TypeDisplay, "ready")));
        Assert.True(PreLoginAccessPolicy.AllowsDisplayPacket(Packet(RemoteDisplayPlugin.TypeDisplay, "keyframeRequest")));
        Assert.True(PreLoginAccessPolicy.AllowsDisplayPacket(Packet(RemoteDisplayPlugin.TypeInput)));
        Assert.False(PreLoginAccessPolicy.AllowsDisplayPacket(Packet(RemoteDisplayPlugin.TypeDisplay, "cursor")));
        // Keys are not the display's: they go on to the session's keyboard.
        Assert.False(PreLoginAccessPolicy.AllowsDisplayPacket(Packet(MousepadPlugin.TypeRequest)));
        // Every type in either policy list must be one of these three, so a type added to Incoming
        // or Outgoing without being added here fails the test.
        var allowed = new[] { RemoteDisplayPlugin.TypeDisplay, RemoteDisplayPlugin.TypeInput, MousepadPlugin.TypeRequest };
        Assert.All(PreLoginAccessPolicy.Incoming.Concat(PreLoginAccessPolicy.Outgoing), type => Assert.Contains(type, allowed));
    }

    [Fact]
    public void TheExecutableTurnsUnattendedAccessOnAndOffForAFolder()
    {
        // A fresh temp folder, so the folder read back afterwards can only have come from this
        // run.
        string folder = Directory.CreateTempSubdirectory().FullName;
        // Passes the DLL, the flag and the folder as separate ArgumentList entries, so a folder
        // path with spaces stays one argument; the exit code is what the test checks.
        int Run(string argument)
        {
            var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardError = true };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "PelteTo.DesktopHost.dll"), argument, folder })
                startInfo.ArgumentList.Add(arg);
            using var host = Process.Start(startInfo)!;
            host.WaitForExit();
            return host.ExitCode;
        }
        // Enabling has to exit with 0 and leave the setting on and naming exactly this folder;
        // disabling has to turn it off and clear the folder.
        Assert.Equal(0, Run("--enable-unattended"));
        Assert.Equal(folder, PreLoginConfiguration.ConfigurationDirectory);
        Assert.True(PreLoginConfiguration.Enabled);
        Assert.Equal(0, Run("--disable-unattended"));
        Assert.False(PreLoginConfiguration.Enabled);
        Assert.Null(PreLoginConfiguration.ConfigurationDirectory);
        // The app settles the revocation at its start: the revoked grant is removed.
        PreLoginConfiguration.ReconcileRevocations(folder);
        // The grant file in the shared CommonApplicationData\PelteTo folder has to be gone after
        // reconciling.
        Assert.False(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelteTo", "unattended.properties")));
    }
}
