/*
 * Checks SFTP browsing end to end, then the browser's display rules. The first two tests pair a
 * fresh Pc with a TestPeer, call StartBrowsing through Browse, and play the phone's reply on the
 * link: connection details, an error message, or silence. Browse turns the plugin's callback into
 * a task, and each test waits on it for at most ten seconds. The session test then works against
 * the loopback OpenSSH server from SshServer. The last test feeds fixed entries, paths, sizes and
 * dates to BrowserLogic.
 */
using PelteTo.Core.Plugins;
using PelteTo.Core.Protocol;
using PelteTo.Core.Sftp;
using PelteTo.Tests.Support;

namespace PelteTo.Tests;

public class SftpTests
{
    /// <summary>Asks the device to browse and hands the test the outcome of the callback.</summary>
    private static Task<SftpPlugin.SftpEndpoint> Browse(SftpPlugin plugin)
    {
        // The callback completes this once: an error faults the task, and otherwise the endpoint
        // becomes its result. The endpoint is taken as non-null whenever there is no error.
        var outcome = new TaskCompletionSource<SftpPlugin.SftpEndpoint>();
        plugin.StartBrowsing((error, endpoint) =>
        {
            if (error != null) outcome.SetException(error);
            else outcome.SetResult(endpoint!);
        });
        return outcome.Task;
    }

    private static string Read(SftpSession session, string path)
    {
        using var reader = new StreamReader(session.OpenRead(path));
        return reader.ReadToEnd();
    }

    private static void Write(SftpSession session, string path, string text)
    {
        using var writer = new StreamWriter(session.OpenWrite(path));
        writer.Write(text);
    }

    [Fact]
    public void TheDevicesAnswerOpensASessionThatBrowsesItsFiles()
    {
        using var sshd = new SshServer();
        File.WriteAllText(Path.Combine(sshd.Root, "notes.txt"), "from the phone");
        File.WriteAllText(Path.Combine(sshd.Root, ".hidden"), "");
        using var pc = new Pc();
        var (device, link) = pc.Pair(new TestPeer());
        using (link)
        {
            SftpPlugin plugin = device.Plugins.OfType<SftpPlugin>().Single();
            Assert.True(plugin.CanBrowse);
            Task<SftpPlugin.SftpEndpoint> browsing = Browse(plugin);
            // Browsing begins with a request packet whose startBrowsing flag is true, and the peer
            // sends its answer only after seeing that packet.
            Assert.True(link.Expect(SftpPlugin.TypeSftpRequest).GetBoolean("startBrowsing"));
            link.Send(SftpPlugin.TypeSftp, p =>
            {
                p.Set("ip", "127.0.0.1");
                p.Set("port", sshd.Port);
                p.Set("user", SshServer.User);
                p.Set("password", SshServer.Password);
                p.Set("path", sshd.Root);
            });
            // The endpoint built from that answer opens the session below. The ten-second bound
            // makes a lost callback fail the test instead of hanging it.
            SftpPlugin.SftpEndpoint ep = browsing.WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();

            using var session = new SftpSession(ep.Host, ep.Port, ep.User, ep.Password, ep.RootPath);
            string root = session.RootPath;
            // With showHidden false the dot file is left out, so only notes.txt is listed. With
            // showHidden true the dot file appears, flagged as hidden.
            Assert.Equal(["notes.txt"], session.List(root, showHidden: false).Select(e => e.Name));
            Assert.Contains(session.List(root, showHidden: true), e => e is { Name: ".hidden", IsHidden: true });
            Assert.Equal("from the phone", Read(session, root + "/notes.txt"));

            // notes.txt already exists in root, so the first free name puts a counter before the
            // extension: notes (1).txt.
            string copy = session.UniquePath(root, "notes.txt");
            Assert.Equal(root + "/notes (1).txt", copy);
            // A name that cannot be looked up is not taken as free: here the folder may not be searched.
            string locked = Path.Combine(sshd.Root, "locked");
            Directory.CreateDirectory(locked);
            File.SetUnixFileMode(locked, (UnixFileMode)0b111_111_110);
            Assert.ThrowsAny<Exception>(() => session.UniquePath(root + "/locked", "notes.txt"));
            // Writing to the path UniquePath returned creates that file on the server's disk, and
            // the test reads it back straight from sshd.Root.
            Write(session, copy, "written here");
            Assert.Equal("written here", File.ReadAllText(Path.Combine(sshd.Root, "notes (1).txt")));

            session.Mkdir(root + "/folder");
            Write(session, root + "/folder/inside.txt", "x");
            // Renaming a folder keeps its contents. Delete then removes the renamed folder while
            // it still holds inside.txt, and Exists reports false.
            session.Rename(root + "/folder", root + "/renamed");
            Assert.Equal(["inside.txt"], session.List(root + "/renamed", false).Select(e => e.Name));
            session.Delete(root + "/renamed");
            Assert.False(session.Exists(root + "/renamed"));
        }
    }

    [Fact]
    public void AnErrorAnswerAndNoAnswerReachTheCallbackAsErrors()
    {
        using var pc = new Pc();
        var (device, link) = pc.Pair(new TestPeer());
        using (link)
        {
            SftpPlugin plugin = device.Plugins.OfType<SftpPlugin>().Single();
            Task<SftpPlugin.SftpEndpoint> refused = Browse(plugin);
            link.Expect(SftpPlugin.TypeSftpRequest);
            link.Send(SftpPlugin.TypeSftp, p => p.Set("errorMessage", "Storage permission missing"));
            // An answer with errorMessage faults the browse task with an exception that carries
            // that message.
            var error = Assert.ThrowsAny<Exception>(() => refused.WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult());
            Assert.Equal("Storage permission missing", error.Message);

            // AnswerTimeout is static, so it is cut to 300 ms only around this browse and restored
            // in finally for later tests. The ten-second wait only bounds the test; the
            // TimeoutException comes from the plugin.
            TimeSpan usual = SftpPlugin.AnswerTimeout;
            SftpPlugin.AnswerTimeout = TimeSpan.FromMilliseconds(300);
            try
            {
                Task<SftpPlugin.SftpEndpoint> unanswered = Browse(plugin);
                Assert.Throws<TimeoutException>(() => unanswered.WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult());
            }
            finally { SftpPlugin.AnswerTimeout = usual; }
        }
    }

    /// <summary>
    /// Builds a listing entry under /r/, dated daysOld days back. A leading dot marks it hidden.
    /// </summary>
    private static RemoteEntry Entry(string name, long size, int daysOld, bool folder = false) =>
        new(name, "/r/" + name, folder, size, DateTimeOffset.Now.AddDays(-daysOld), name.StartsWith('.'));

    [Fact]
    public void BrowserRulesFilterSortAndNameTheWay()
    {
        RemoteEntry[] entries = [Entry("beta.txt", 300, 1), Entry("Alpha.jpg", 10, 3), Entry("gamma.TXT", 20, 2), Entry("Docs", 0, 9, folder: true)];
        string[] Names(BrowserSortKey key, bool descending, string query = "") =>
            BrowserLogic.ShownEntries(entries, query, key, descending).Select(e => e.Name).ToArray();

        // Docs, the only folder, comes first under every key and direction. Names sort without
        // regard to case, so Alpha comes before beta and gamma. By size the files run 10, 20, 300
        // bytes. By date Alpha is the oldest, at 3 days back.
        Assert.Equal(["Docs", "Alpha.jpg", "beta.txt", "gamma.TXT"], Names(BrowserSortKey.Name, false));
        Assert.Equal(["Docs", "gamma.TXT", "beta.txt", "Alpha.jpg"], Names(BrowserSortKey.Name, true));
        Assert.Equal(["Docs", "Alpha.jpg", "gamma.TXT", "beta.txt"], Names(BrowserSortKey.Size, false));
        Assert.Equal(["Docs", "beta.txt", "gamma.TXT", "Alpha.jpg"], Names(BrowserSortKey.Size, true));
        Assert.Equal(["Docs", "Alpha.jpg", "gamma.TXT", "beta.txt"], Names(BrowserSortKey.Date, false));
        Assert.Equal(["Docs", "beta.txt", "gamma.TXT", "Alpha.jpg"], Names(BrowserSortKey.Date, true));
        // The query " txt" keeps both beta.txt and gamma.TXT, so neither the leading space nor
        // letter case prevents a match. The folder Docs does not match and is dropped.
        Assert.Equal(["beta.txt", "gamma.TXT"], Names(BrowserSortKey.Name, false, " txt"));

        // Crumbs start at the root, named by its last segment, or "/" when the root is "/". Each
        // deeper segment adds one crumb. When the path equals the root, only the root crumb
        // remains.
        Assert.Equal([("storage", "/storage"), ("DCIM", "/storage/DCIM"), ("Camera", "/storage/DCIM/Camera")],
            BrowserLogic.Crumbs("/storage", "/storage/DCIM/Camera"));
        Assert.Equal([("/", "/"), ("sdcard", "/sdcard")], BrowserLogic.Crumbs("/", "/sdcard"));
        Assert.Equal([("storage", "/storage")], BrowserLogic.Crumbs("/storage", "/storage"));

        // 1536 bytes shows as 1.5 KB. 12 × 1024 × 1024 + 300,000 bytes is about 12.29 MB and shows
        // as 12 MB.
        Assert.Equal("512 B", BrowserLogic.FormatBytes(512));
        Assert.Equal("1.5 KB", BrowserLogic.FormatBytes(1536));
        Assert.Equal("12 MB", BrowserLogic.FormatBytes(12 * 1024 * 1024 + 300_000));
        Assert.Equal("—", BrowserLogic.RelativeDate(null));
        // Relative dates step from just now through minutes, hours, yesterday (30 hours back) and
        // days. A date years old falls back to day, short month and year, and null shows a dash.
        Assert.Equal("just now", BrowserLogic.RelativeDate(DateTimeOffset.Now.AddSeconds(-5)));
        Assert.Equal("5 min ago", BrowserLogic.RelativeDate(DateTimeOffset.Now.AddMinutes(-5.5)));
        Assert.Equal("3 h ago", BrowserLogic.RelativeDate(DateTimeOffset.Now.AddHours(-3.2)));
        Assert.Equal("yesterday", BrowserLogic.RelativeDate(DateTimeOffset.Now.AddHours(-30)));
        Assert.Equal("4 days ago", BrowserLogic.RelativeDate(DateTimeOffset.Now.AddDays(-4)));
        Assert.Equal("1 Mar 2020", BrowserLogic.RelativeDate(new DateTimeOffset(2020, 3, 1, 12, 0, 0, TimeSpan.Zero)));
    }
}
