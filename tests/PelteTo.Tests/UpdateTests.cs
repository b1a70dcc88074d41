/*
 * Exercises update checking and installer download over loopback HTTP. Each test serves a temp
 * folder through UpdateServer and writes a feed.json naming a build sha, an installer file and its
 * SHA-256. It then points AppConfig.UpdateUrl at that feed and calls UpdateManager.CheckAsync,
 * passing the result on to DownloadAsync.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using PelteTo.Core.Config;
using PelteTo.Core.Update;
using PelteTo.Stubs.Update;

namespace PelteTo.Tests;

/// <summary>Update checks and downloads against the update stand-in on loopback.</summary>
public sealed class UpdateTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly UpdateServer _server;
    /// <summary>
    /// Random bytes, so a download that returned other content would fail the byte-for-byte
    /// comparison.
    /// </summary>
    private readonly byte[] _installer = RandomNumberGenerator.GetBytes(200_000);

    public UpdateTests()
    {
        // Port 0 lets the OS pick a free port, which Publish reads back from _server.Port.
        _server = new UpdateServer(_folder, IPAddress.Loopback, 0);
        File.WriteAllBytes(Path.Combine(_folder, "PelteTo.msi"), _installer);
    }

    public void Dispose()
    {
        // UpdateUrl is static, so it is cleared to keep later tests from reaching this disposed
        // server.
        AppConfig.UpdateUrl = "";
        _server.Dispose();
    }

    private void Publish(string sha, string installer = "PelteTo.msi", byte[]? checksumOf = null)
    {
        // checksumOf lets a test publish a hash of bytes other than the served installer.
        var feed = new JsonObject { ["sha"] = sha, ["installer"] = installer, ["sha256"] = Convert.ToHexString(SHA256.HashData(checksumOf ?? _installer)) };
        File.WriteAllText(Path.Combine(_folder, "feed.json"), feed.ToJsonString());
        AppConfig.UpdateUrl = $"http://127.0.0.1:{_server.Port}/feed.json";
    }

    [Fact]
    public async Task WithNoFeedOrOurOwnBuildPublishedThisBuildIsCurrent()
    {
        AppConfig.UpdateUrl = "";
        Assert.Null(await UpdateManager.CheckAsync());
        Publish(BuildInfo.Sha);
        Assert.Null(await UpdateManager.CheckAsync());
    }

    [Fact]
    public async Task ANewerBuildIsOffered_AndItsInstallerDownloadedWithTheServedBytes()
    {
        Publish("0123456789abcdef");
        var update = await UpdateManager.CheckAsync();
        Assert.Equal("0123456789abcdef", update?.Sha);
        string? msi = await UpdateManager.DownloadAsync(update!);
        Assert.NotNull(msi);
        Assert.Equal(_installer, File.ReadAllBytes(msi));
    }

    [Fact]
    public async Task ADownloadThatFailsOrDoesNotMatchGivesNothing()
    {
        Publish("0123456789abcdef", installer: "missing.msi");
        Assert.Null(await UpdateManager.DownloadAsync((await UpdateManager.CheckAsync())!));
        // The installer is served, but the feed's hash is of [1, 2, 3], so the checksum mismatch
        // must make DownloadAsync return null.
        Publish("0123456789abcdef", checksumOf: [1, 2, 3]);
        Assert.Null(await UpdateManager.DownloadAsync((await UpdateManager.CheckAsync())!));
    }
}
