using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using PelteTo.Core.Config;
using PelteTo.Core.Devices;
using PelteTo.Core.Logging;
using PelteTo.Core.Plugins;
using PelteTo.Core.Sftp;
using PelteTo.Core.Win32;

namespace PelteTo.App.ViewModels;

/// <summary>The phone browser navigator: async directory loads, breadcrumbs, the
/// search/sort/view controls, and transfers with visible progress + cancel. All
/// SFTP work stays off the UI thread; observables are marshalled back onto it.</summary>
public sealed class BrowserViewModel : INotifyPropertyChanged
{
    private readonly Dispatcher _dispatcher;
    private readonly SftpSession _session;

    private List<RemoteEntry> _entries = [];
    private readonly List<string> _pathStack;
    private int _loadToken;
    /// <summary>Guards the deferred loading indicator. <c>IsLoading</c> starts
    /// true so the very first browse still shows the spinner; it is held back
    /// as soon as a directory change is requested, and switched on only after
    /// a short grace so a fast load never flashes it.</summary>
    private bool _loadInFlight;

    /// <summary>Id of the in-flight transfer. Stale updates (those carrying an
    /// older id) from a worker from before a cancel/new transfer are dropped,
    /// so a late progress callback can never resurrect the banner.</summary>
    private int _transferToken;
    private volatile bool _transferCancelled;

    /// <summary>Remote-file clipboard, used by Copy/Cut and Paste.</summary>
    private List<RemoteEntry> _clipboard = [];
    private bool _clipboardIsCut;

    public string DeviceName { get; }

    public event Action? Closed;
    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<BrowserItem> Items { get; } = [];
    public ObservableCollection<Crumb> CrumbItems { get; } = [];

    public bool IsLoading { get; private set; } = true;
    public string? StatusMessage { get; private set; }
    public string SearchQuery { get; set; } = "";

    // --- transfer banner (observed by the browser view) ---
    public string? TransferLabel { get; private set; }
    public double TransferFraction { get; private set; }
    public bool HasTransfer => TransferLabel != null;

    // --- derived toolbar state ---
    public bool CanGoUp => _pathStack.Count > 1;
    public bool CanPaste => _clipboard.Count > 0;
    public int ClipboardCount => _clipboard.Count;
    /// <summary>Empty state: shown only when nothing is loading, no status message
    /// explains why the listing is blank, and there are no items.</summary>
    public bool ShowEmpty => !IsLoading && !_loadInFlight && StatusMessage == null
                             && Items.Count == 0;
    public bool ShowGrid => !IsLoading && StatusMessage == null && Items.Count > 0
                            && ViewMode is BrowserViewMode.Grid;
    public bool ShowList => !IsLoading && StatusMessage == null && Items.Count > 0
                            && ViewMode is BrowserViewMode.List;

    /// <summary>The storage root this pane browses.</summary>
    public string RootPath => _session.RootPath;

    public BrowserViewMode ViewMode { get; private set; }
    public BrowserSortKey SortKey { get; private set; }
    public bool SortDescending { get; private set; }
    public bool ShowHidden { get; private set; }

    public string CurrentPath => _pathStack[^1];

    public BrowserViewModel(Dispatcher dispatcher, string deviceName, SftpSession session)
    {
        _dispatcher = dispatcher;
        DeviceName = deviceName;
        _session = session;
        _pathStack = [session.RootPath];

        // Restore the last view/sort/visibility choices (a per-user pane pref).
        var p = Prefs();
        // A missing or unreadable saved value falls back to the grid view and name sort. Sorting
        // is ascending and hidden files are off unless the saved text is exactly "true".
        ViewMode = Enum.TryParse<BrowserViewMode>(p.Get("viewMode"), out var vm) ? vm : BrowserViewMode.Grid;
        SortKey = Enum.TryParse<BrowserSortKey>(p.Get("sortKey"), out var sk) ? sk : BrowserSortKey.Name;
        SortDescending = p.Get("sortDescending") == "true";
        ShowHidden = p.Get("showHidden") == "true";

        OpenDirectory(session.RootPath);
    }

    private static string PrefsPath => Path.Combine(AppConfig.ConfigDir, "browser.properties");
    private static JavaProperties Prefs() => JavaProperties.Load(PrefsPath);

    private void SavePrefs()
    {
        var p = Prefs();
        p.Set("viewMode", ViewMode.ToString());
        p.Set("sortKey", SortKey.ToString());
        p.Set("sortDescending", SortDescending ? "true" : "false");
        p.Set("showHidden", ShowHidden ? "true" : "false");
        p.Store(PrefsPath, "browser");
    }

    // ------------------------------------------------- directory loading

    public void OpenDirectory(string path)
    {
        int token = ++_loadToken;
        // Set before RaiseAll so ShowEmpty stays false while the grace period runs; otherwise the
        // "empty folder" state would flash before the listing arrives.
        _loadInFlight = true;
        StatusMessage = null;
        // A search applies only to the folder it was typed in, so it is cleared on every
        // navigation, including Refresh.
        SearchQuery = "";
        RaiseAll();

        // Show the spinner only if the load is still pending after a short
        // grace, so a fast browse transitions straight to content
        // without the spinner flashing first.
        var graceTimer = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(250),
        };
        graceTimer.Tick += (_, _) =>
        {
            graceTimer.Stop();
            // The timer can fire after a newer navigation has started or after the load has
            // already finished; either way the spinner for this token must stay off.
            if (_loadToken != token || !_loadInFlight) return;
            IsLoading = true;
            RaiseAll();
        };
        graceTimer.Start();

        RunWorker(() =>
        {
            try
            {
                var listed = _session.List(path, true);
                OnMain(() =>
                {
                    // Each navigation bumps _loadToken, so a slow listing that finishes after a
                    // newer OpenDirectory call is dropped here instead of overwriting the newer
                    // folder's entries and path stack.
                    if (_loadToken != token) return; // a newer navigation won
                    // The path stack is updated only once the listing succeeds, so a failed load
                    // leaves CurrentPath and the breadcrumbs on the last good folder. A path
                    // already on the stack truncates everything after it, so clicking a crumb or
                    // going up pops levels instead of pushing a duplicate.
                    int existing = _pathStack.IndexOf(path);
                    if (existing >= 0)                        // breadcrumb back-navigation
                        _pathStack.RemoveRange(existing + 1, _pathStack.Count - existing - 1);
                    else if (_pathStack[^1] != path)          // forward navigation
                        _pathStack.Add(path);
                    _entries = listed;
                    _loadInFlight = false;
                    IsLoading = false;
                    Rebuild();
                });
            }
            catch (Exception ex)
            {
                OnMain(() =>
                {
                    if (_loadToken != token) return;
                    _loadInFlight = false;
                    IsLoading = false;
                    StatusMessage = "Could not load this folder: " + ex.Message;
                    RaiseAll();
                });
            }
        });
    }

    public void GoUp()
    {
        if (_pathStack.Count > 1) OpenDirectory(_pathStack[^2]);
    }

    public void Refresh() => OpenDirectory(CurrentPath);

    /// <summary>Refresh after an operation; Refresh clears the status line, so the operation's failure is set after it.</summary>
    private void RefreshShowing(string? failure)
    {
        Refresh();
        if (failure == null) return;
        StatusMessage = failure;
        RaiseAll();
    }

    // ------------------------------------------------- view state

    public void SetSearch(string query)
    {
        SearchQuery = query;
        Rebuild();
    }

    public void SetSort(BrowserSortKey key)
    {
        // Choosing the active sort key again flips the direction. Choosing a new key always starts
        // ascending.
        if (SortKey == key) SortDescending = !SortDescending;
        else { SortKey = key; SortDescending = false; }
        SavePrefs();
        Rebuild();
    }

    /// <summary>Direct sort control for the "Sort by" menu items. Choosing the same key again
    /// keeps the order instead of toggling Ascending/Descending.</summary>
    public void SetSortKey(BrowserSortKey key)
    {
        SortKey = key;
        SavePrefs();
        Rebuild();
    }

    public void SetSortDescending(bool descending)
    {
        SortDescending = descending;
        SavePrefs();
        Rebuild();
    }

    public void SetViewMode(BrowserViewMode mode)
    {
        ViewMode = mode;
        SavePrefs();
        RaiseAll();
    }

    public void ToggleHidden()
    {
        ShowHidden = !ShowHidden;
        SavePrefs();
        // The hidden-file setting changes what the listing contains, so the folder is loaded again
        // instead of only being re-filtered.
        Refresh();
    }

    private void Rebuild()
    {
        var visible = ShowHidden ? _entries
            : _entries.Where(e => !e.IsHidden);

        var shown = BrowserLogic.ShownEntries(visible, SearchQuery, SortKey, SortDescending);

        Items.Clear();
        foreach (var e in shown)
            Items.Add(new BrowserItem(e));

        CrumbItems.Clear();
        var crumbs = BrowserLogic.Crumbs(_session.RootPath, CurrentPath).ToList();
        for (int i = 0; i < crumbs.Count; i++)
            CrumbItems.Add(new Crumb(i == 0 ? "Root" : crumbs[i].Title, crumbs[i].Path, i == crumbs.Count - 1));

        RaiseAll();
    }

    // ------------------------------------------------ transfer plumbing

    private int BeginTransfer(string label)
    {
        int token = Interlocked.Increment(ref _transferToken);
        // The cancel flag is shared by all workers, so starting a new transfer clears any cancel
        // left over from an earlier one. CancelTransfer therefore affects whichever transfer is
        // current.
        _transferCancelled = false;
        OnMain(() => SetTransfer(token, label, 0, 0));
        return token;
    }

    /// <summary>Marshalled transfer update, ignored unless its token is still
    /// the active one. Without this, a worker that already called
    /// <see cref="EndTransfer"/> (or was rolled off by <see cref="CancelTransfer"/>)
    /// can later deliver a progress update that resurrects the banner for a
    /// finished transfer.</summary>
    private void SetTransfer(int token, string? label, long transferred, long total)
    {
        // Only the newest transfer may touch the banner. BeginTransfer increments the token, so
        // any update still queued from an earlier worker compares unequal and is ignored.
        if (Volatile.Read(ref _transferToken) != token) return;
        TransferLabel = label;
        // The fraction is clamped to 0..1 and is 0 when the total is unknown or zero. For example,
        // 3 MiB of a 12 MiB file gives 0.25, and a file that grew past its listed size still shows
        // 1.
        TransferFraction = total > 0 ? Math.Clamp(transferred / (double)total, 0, 1) : 0;
        Raise(nameof(TransferLabel));
        Raise(nameof(TransferFraction));
        Raise(nameof(HasTransfer));
    }

    private void UpdateTransfer(int token, string label, long transferred, long total)
        => OnMain(() => SetTransfer(token, label, transferred, total));

    private void EndTransfer(int token) => OnMain(() => SetTransfer(token, null, 0, 0));

    public void CancelTransfer() => _transferCancelled = true;

    /// <summary>One file out of SFTP to a chosen local path; deletes its partial
    /// local file at once when the copy fails or is cancelled.</summary>
    private bool Download(RemoteEntry entry, string targetPath, int token, string label)
    {
        try
        {
            using Stream input = _session.OpenRead(entry.Path);
            using FileStream output = File.Create(targetPath);
            CopyWithProgress(input, output, entry.Size, token, label);
            return true;
        }
        catch (Exception ex)
        {
            // The partial local file is removed before anything is reported, so a failed or
            // cancelled download never leaves a truncated file behind. Errors from this delete are
            // ignored because the file may never have been created.
            try { File.Delete(targetPath); } catch { }
            if (ex is not OperationCanceledException)
                OnMain(() => { StatusMessage = "Download failed: " + ex.Message; RaiseAll(); });
            return false;
        }
    }

    private void CopyWithProgress(Stream input, Stream output, long total,
                                   int token, string label)
    {
        byte[] buffer = new byte[512 * 1024];
        long done = 0;
        while (true)
        {
            // Cancellation is checked once per 512 KiB chunk, so a cancel takes effect within one
            // buffer read or write. The exception unwinds to the caller, which deletes the partial
            // file and does not report a failure.
            if (_transferCancelled) throw new OperationCanceledException();
            int n = input.Read(buffer, 0, buffer.Length);
            if (n <= 0) break;
            output.Write(buffer, 0, n);
            done += n;
            UpdateTransfer(token, label, done, total);
        }
    }

    // -------------------------------------------------------- operations

    public void OpenFile(RemoteEntry entry)
    {
        RunWorker(() =>
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "PelteToBrowse");
            Directory.CreateDirectory(tempDir);
            string localPath = Path.Combine(tempDir, entry.Name);
            string label = "Downloading “" + entry.Name + "”…";
            int token = BeginTransfer(label);
            bool ok = Download(entry, localPath, token, label);
            EndTransfer(token);
            if (ok)
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = localPath,
                        UseShellExecute = true,
                    });
                }
                catch (Exception ex) { Log.E("Browser", "Open failed: " + ex.Message); }
            }
        });
    }

    public void SaveToDownloads(IReadOnlyList<RemoteEntry> entries)
    {
        RunWorker(() =>
        {
            string dir = NativeShell.DownloadsDirectory();
            Directory.CreateDirectory(dir);
            foreach (var entry in entries.Where(e => !e.IsDirectory))
            {
                string local = SharePlugin.UniqueDestination(dir, entry.Name);
                string label = "Downloading “" + entry.Name + "”…";
                int token = BeginTransfer(label);
                bool ok = Download(entry, local, token, label);
                EndTransfer(token);
                if (ok) ActivityLog.Record("Saved " + entry.Name + " from " + DeviceName, ActivityKind.Transfer);
                // Stops the remaining files of a multi-file save once the user cancels. Without
                // this check, cancelling would only skip the current file.
                if (_transferCancelled) break;
            }
        });
    }

    public void Upload(IReadOnlyList<string> localPaths)
    {
        RunWorker(() =>
        {
            string? failure = null;
            foreach (var local in localPaths.Where(File.Exists))
            {
                string name = Path.GetFileName(local);
                string label = "Uploading “" + name + "”…";
                int token = BeginTransfer(label);
                string? remote = null;
                try
                {
                    // CurrentPath belongs to the UI thread, so it is read synchronously through
                    // the dispatcher. UniquePath picks a free name so an upload never overwrites
                    // an existing remote file.
                    remote = _session.UniquePath(CurrentPathSnapshot(), name);
                    using FileStream input = File.OpenRead(local);
                    using Stream output = _session.OpenWrite(remote);
                    CopyWithProgress(input, output, input.Length, token, label);
                    ActivityLog.Record("Uploaded " + name + " to " + DeviceName, ActivityKind.Transfer);
                }
                catch (Exception ex)
                {
                    // As with a download, the partial file is removed on a failure or cancel.
                    if (remote != null) try { _session.Delete(remote); } catch { }
                    if (ex is not OperationCanceledException)
                        failure = "Upload failed: " + ex.Message;
                }
                EndTransfer(token);
                // EndTransfer runs before this check so the banner clears even when the loop stops
                // early on cancel.
                if (_transferCancelled) break;
            }
            OnMain(() => RefreshShowing(failure));
        });
    }

    public void Delete(IReadOnlyList<RemoteEntry> entries)
    {
        RunWorker(() =>
        {
            string? failure = null;
            foreach (var entry in entries)
            {
                try { _session.Delete(entry.Path); }
                catch (Exception ex)
                {
                    failure = "Delete failed: " + ex.Message;
                }
            }
            OnMain(() => RefreshShowing(failure));
        });
    }

    // ----------------------------------------------- copy/paste, create, remove

    /// <summary>New folder under the current directory, named by the caller.</summary>
    public void CreateFolder(string name)
    {
        // An empty name or one containing '/' is rejected before any work starts, so a folder name
        // can never reach into another folder.
        if (name.Length == 0 || name.Contains('/')) return;
        string current = CurrentPath;
        RunWorker(() =>
        {
            // Avoids a double slash when the current path already ends in '/', for example at a
            // root of "/".
            string path = current.EndsWith('/') ? current + name : current + "/" + name;
            string? failure = null;
            try { _session.Mkdir(path); }
            catch (Exception ex)
            {
                failure = "New folder failed: " + ex.Message;
            }
            OnMain(() => RefreshShowing(failure));
        });
    }

    /// <summary>Copy (cut=false) or Cut (cut=true) the selection into the app
    /// clipboard, ready for Paste into the current folder.</summary>
    public void CopyToClipboard(IReadOnlyList<RemoteEntry> entries, bool cut)
    {
        _clipboard = entries.ToList();
        _clipboardIsCut = cut;
        Raise(nameof(CanPaste));
    }

    public void Paste()
    {
        // The list and the cut flag are captured on the UI thread. A Copy/Cut done while the paste
        // is running therefore replaces _clipboard without changing what this worker processes.
        var items = _clipboard;
        if (items.Count == 0) return;
        bool isCut = _clipboardIsCut;
        string current = CurrentPath;
        RunWorker(() =>
        {
            string? failure = null;
            foreach (var entry in items)
            {
                try
                {
                    // A folder copied into itself would find its copy among its own entries, without end.
                    if (entry.IsDirectory && (current + "/").StartsWith(entry.Path + "/", StringComparison.Ordinal))
                        throw new IOException("a folder cannot be pasted into itself");
                    string target = _session.UniquePath(current, entry.Name);
                    if (isCut) _session.Rename(entry.Path, target);
                    else CopyRemote(entry, target);
                }
                catch (Exception ex)
                {
                    failure = "Paste failed: " + ex.Message;
                }
            }
            // A cut entry is moved away by Rename, so its old path no longer exists and the
            // clipboard is emptied. A copy keeps the clipboard, so the same entries can be pasted
            // again.
            if (isCut) OnMain(() => { _clipboard = []; Raise(nameof(CanPaste)); });
            OnMain(() => RefreshShowing(failure));
        });
    }

    /// <summary>SFTP has no server-side copy, so copy means read-and-write through
    /// the phone — a directory is made then walked entry-by-entry.</summary>
    private void CopyRemote(RemoteEntry entry, string targetPath)
    {
        if (entry.IsDirectory)
        {
            // Folders are copied recursively: the target folder is made first, then each child is
            // copied under it. Copy progress is not shown and cannot be cancelled.
            _session.Mkdir(targetPath);
            foreach (var child in _session.List(entry.Path, true))
                CopyRemote(child, targetPath + "/" + child.Name);
        }
        else
        {
            using var input = _session.OpenRead(entry.Path);
            using var output = _session.OpenWrite(targetPath);
            input.CopyTo(output, 512 * 1024);
        }
    }

    public void Rename(RemoteEntry entry, string newName)
    {
        // Empty names, unchanged names and names containing '/' are ignored, so a rename can never
        // move the entry into another folder.
        if (newName.Length == 0 || newName == entry.Name || newName.Contains('/')) return;
        RunWorker(() =>
        {
            // Remote paths use '/' as the separator. The entry keeps its parent folder and only
            // its last path segment changes.
            string directory = entry.Path[..entry.Path.LastIndexOf('/')];
            string? failure = null;
            try { _session.Rename(entry.Path, directory + "/" + newName); }
            catch (Exception ex)
            {
                failure = "Rename failed: " + ex.Message;
            }
            OnMain(() => RefreshShowing(failure));
        });
    }

    public void Close()
    {
        // Disposing the session can block on the network, so it runs on a worker. Closed is raised
        // at once so the pane can close without waiting.
        RunWorker(_session.Dispose);
        Closed?.Invoke();
    }

    private string CurrentPathSnapshot()
    {
        string path = "";
        _dispatcher.Invoke(() => path = CurrentPath);
        return path;
    }

    /// <summary>
    /// Each operation gets its own background thread, so a stalled transfer does not stop the
    /// process from exiting.
    /// </summary>
    private static void RunWorker(Action work)
        => new Thread(() => work()) { IsBackground = true, Name = "browser-worker" }.Start();

    /// <summary>
    /// BeginInvoke queues the action and returns at once, so workers never wait for the UI. Queued
    /// updates run in the order they were posted.
    /// </summary>
    private void OnMain(Action action) => _dispatcher.BeginInvoke(action);

    // ------------------------------------------------------------ helpers

    private void Raise([CallerMemberName] string? property = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));

    private void RaiseAll()
    {
        foreach (var p in new[]
        {
            nameof(IsLoading), nameof(StatusMessage), nameof(SearchQuery), nameof(CanGoUp),
            nameof(ViewMode), nameof(SortKey), nameof(SortDescending), nameof(ShowHidden),
            nameof(CanPaste), nameof(CurrentPath), nameof(ShowEmpty), nameof(ShowGrid),
            nameof(ShowList), nameof(ClipboardCount),
        })
            Raise(p);
    }
}

/// <summary>One plugin's enable checkbox for the tree's per-device plugin list.
/// Toggling re-reads the phone's plugin settings from the live connection, so the
/// change takes effect on the next call or share attempt with no re-handshake.</summary>
public sealed class PluginToggle : INotifyPropertyChanged
{
    private readonly Device _device;
    private readonly string _key;

    public PluginToggle(Device device, string key, string label, string iconKey, string meta)
    {
        _device = device;
        _key = key;
        Label = label;
        IconKey = iconKey;
        Meta = meta;
    }

    public string Label { get; }
    public string IconKey { get; }
    public string Meta { get; }

    public bool IsEnabled
    {
        // A plugin counts as enabled unless its key is in this device's disabled set, so a plugin
        // with no saved setting is enabled.
        get => !AppConfig.DisabledPlugins(_device.Id).Contains(_key);
        set
        {
            AppConfig.SetPluginDisabled(_device.Id, _key, !value);
            // The settings are saved before the device reloads its plugins, so the reload sees the
            // new value.
            _device.ReloadPluginsFromSettings();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
