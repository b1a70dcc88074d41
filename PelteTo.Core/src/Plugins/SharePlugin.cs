using System.Diagnostics;
using PelteTo.Core.Devices;
using PelteTo.Core.Logging;
using PelteTo.Core.Protocol;
using PelteTo.Core.Win32;
using ActivityKind = PelteTo.Core.Logging.ActivityKind;

namespace PelteTo.Core.Plugins;

/// <summary>
/// Share (KDE Connect v6): receive files, URLs and text from the phone, and send files and
/// clipboard text to it.
/// </summary>
public sealed class SharePlugin : DevicePlugin
{
    /// <summary>
    /// Transferred and Total are byte counts; Incoming is true for files coming from the phone and
    /// false for files this PC sends.
    /// </summary>
    public sealed record TransferStatus(string FileName, long Transferred, long Total, bool Incoming);

    /// <summary>The file transfer in progress on this device, or null.</summary>
    public TransferStatus? ActiveTransfer { get; private set; }

    public SharePlugin(Device device, DeviceManager manager) : base(device, manager) { }

    public override bool OnPacketReceived(NetworkPacket packet)
    {
        // Returning false leaves the packet for another plugin; every share request is claimed
        // below, even one with no payload, url or text.
        if (packet.Type != NetworkPacket.TypeShareRequest)
            return false;

        string url = packet.GetString("url");
        string text = packet.GetString("text");

        // A payload takes precedence, so a packet that also carries a url or text is handled only
        // as a file.
        if (packet.HasPayload())
            ReceiveFile(packet);
        else if (url.Length > 0)
        {
            // A browsable http(s) link opens in the browser; anything else is copied instead of being run.
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                try
                {
                    // UseShellExecute hands the link to the default browser instead of starting it
                    // as a program.
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Log.E("SharePlugin", "Open url failed: " + ex.Message);
                }
            }
            else
            {
                ClipboardMonitor.Instance.SetText(url);
                Manager.ShowNotification(Device.Name, "Text received", "Copied to clipboard");
            }
        }
        else if (text.Length > 0)
        {
            // Text that arrives alongside a url is ignored; it is used only when the url is empty.
            ClipboardMonitor.Instance.SetText(text);
            Manager.ShowNotification(Device.Name, "Text received", "Copied to clipboard");
        }
        return true;
    }

    /// <summary>
    /// Returns the path for <paramref name="name"/> in <paramref name="directory"/>; a name that already exists
    /// gets a " (1)" style suffix instead of silently overwriting.
    /// </summary>
    public static string UniqueDestination(string directory, string name)
    {
        // With no clash, the plain name comes back unchanged.
        string candidate = Path.Combine(directory, name);
        int copy = 1;
        while (File.Exists(candidate))
        {
            // The split is at the last dot, so "a.tar.gz" becomes "a.tar (1).gz" and a file with
            // no dot becomes "a (1)".
            int dot = name.LastIndexOf('.');
            string stem = dot < 0 ? name : name[..dot];
            string ext = dot < 0 ? "" : name[(dot + 1)..];
            // The count keeps climbing until a free name turns up, so with "x.txt" and "x (1).txt"
            // taken the result is "x (2).txt".
            candidate = Path.Combine(directory, ext.Length == 0 ? $"{stem} ({copy})" : $"{stem} ({copy}).{ext}");
            copy++;
        }
        return candidate;
    }

    private void ReceiveFile(NetworkPacket packet)
    {
        // Keep only the last path component so the file lands in the Downloads folder itself.
        string name = Path.GetFileName(packet.GetString("filename", "file"));
        // A name of only dots or spaces, such as "..", would not be a usable file name, so it
        // falls back to "file".
        if (name.Trim('.', ' ').Length == 0)
            name = "file";
        long total = packet.PayloadSize;
        // The read runs on its own thread so that a large download does not hold up the thread
        // that delivers packets.
        new Thread(() =>
        {
            string dir = NativeShell.DownloadsDirectory();
            Directory.CreateDirectory(dir);
            // The name is picked just before the file is created, so two transfers of the same
            // name that overlap can both choose the same path.
            string dest = UniqueDestination(dir, name);
            try
            {
                Stream? stream = packet.Payload?.InputStream;
                // No stream means the payload socket could not be opened; the finally block still
                // clears the progress.
                if (stream == null)
                    return;
                using (var fs = File.Create(dest))
                {
                    byte[] buf = new byte[65536];
                    long done = 0;
                    while (true)
                    {
                        int n = stream.Read(buf, 0, buf.Length);
                        if (n <= 0)
                            break;
                        fs.Write(buf, 0, n);
                        done += n;
                        ActiveTransfer = new TransferStatus(name, done, total, true);
                        Manager.OnDeviceChanged(Device);
                        // When the size is known, reading stops at that many bytes rather than
                        // waiting for the sender to close; with a size of 0 or less, only end of
                        // stream ends the read.
                        if (total >= 1 && done >= total)
                            break;
                    }
                    // A sender that closed short of the size it announced sent only part of the file.
                    if (total >= 1 && done < total)
                        throw new IOException($"connection closed after {done} of {total} bytes");
                }
                Manager.ShowNotification(Device.Name, "File received", Path.GetFileName(dest));
                ActivityLog.Record("Received " + Path.GetFileName(dest) + " from " + Device.Name, ActivityKind.Transfer);
            }
            catch (Exception ex)
            {
                Log.E("SharePlugin", "Receive failed: " + ex.Message);
                ActivityLog.Record(
                    $"Receiving {name} from {Device.Name} failed", ActivityKind.Warn);
                try
                {
                    // A partly written file is removed so it cannot be mistaken for a complete
                    // one.
                    File.Delete(dest);
                }
                catch
                {
                }
            }
            finally
            {
                packet.Payload?.Dispose();
                // The progress is cleared on every path, including failure, so the device view
                // never shows a transfer that is stuck.
                ActiveTransfer = null;
                Manager.OnDeviceChanged(Device);
            }
        })
        { IsBackground = true, Name = "share-receive" }.Start();
    }

    /// <summary>Sends the given files to the device (KDE Connect v6 multi-file transfer).</summary>
    public void SendFiles(IReadOnlyList<string> paths)
    {
        // The files go one after another on a single background thread, so only one transfer is
        // ever reported at a time.
        new Thread(() =>
        {
            foreach (string path in paths)
            {
                // Paths that have gone missing since they were chosen are skipped without any
                // warning.
                if (!File.Exists(path))
                    continue;
                var info = new FileInfo(path);
                var p = new NetworkPacket(NetworkPacket.TypeShareRequest);
                p.Set("filename", info.Name);
                // Each file is sent as its own one-file transfer, so these counts describe only
                // this file.
                p.Set("numberOfFiles", 1);
                p.Set("totalPayloadSize", info.Length);
                p.Payload = new Payload(File.OpenRead(path), info.Length);
                ActiveTransfer = new TransferStatus(info.Name, 0, info.Length, false);
                Manager.OnDeviceChanged(Device);
                long lastNotified = 0;
                // Progress drives the device view; repainting on every 64 KB would repaint constantly, so the
                // panel updates at most once per megabyte (and always on the last byte).
                p.OnPayloadProgress = transferred =>
                {
                    ActiveTransfer = new TransferStatus(info.Name, transferred, info.Length, false);
                    // Each megabyte sent brings another update; a 2.5 MB file, for example,
                    // repaints at roughly 1, 2 and 2.5 MB.
                    if (transferred - lastNotified >= 1_000_000 || transferred == info.Length)
                    {
                        lastNotified = transferred;
                        Manager.OnDeviceChanged(Device);
                    }
                };
                // This call returns only after the whole payload has been pumped, so
                // ActiveTransfer is valid until it does.
                bool ok = Device.SendPacket(p);
                ActivityLog.Record(ok ? "Sent " + info.Name + " to " + Device.Name : $"Sending {info.Name} to {Device.Name} failed",
                    ok ? ActivityKind.Transfer : ActivityKind.Warn);
                ActiveTransfer = null;
                Manager.OnDeviceChanged(Device);
            }
        })
        { IsBackground = true, Name = "share-send" }.Start();
    }
}
