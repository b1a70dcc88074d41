/*
 * Code-behind for a WPF user control that shows a remote file listing bound to a view model, and
 * turns clicks, taps, menus, drag-and-drop and prompts into calls on that model. The model does
 * the file work. This control builds menus on demand, picks targets from the selection of
 * whichever list is visible, and asks the user through prompts that are modal to the hosting
 * window. Closing runs one way: Shutdown asks the model to close, the model's Closed event is
 * queued onto the dispatcher, and NotifyClosed reports to the window once, guarded by a flag it
 * shares with Shutdown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelteTo.App.ViewModels;
using PelteTo.Core.Sftp;

namespace PelteTo.App.Windows;

// The file browser pane. The pane cannot close itself — its view model has no window
// to close — so we subscribe and notify the window.
public partial class BrowserPane : UserControl
{
    private readonly BrowserViewModel _model;
    private readonly Action _onClosed;
    /// <summary>
    /// Set only in NotifyClosed. Once the window has been told, Shutdown no longer asks the model
    /// to close again.
    /// </summary>
    private bool _closed;

    public BrowserPane(BrowserViewModel model, Action onClosed)
    {
        _model = model;
        _onClosed = onClosed;

        InitializeComponent();

        DataContext = model;

        // BeginInvoke queues NotifyClosed on the pane's dispatcher instead of calling it inline.
        // The window callback therefore runs on the UI thread, after the model's Closed handlers
        // return.
        model.Closed += () => Dispatcher.BeginInvoke(NotifyClosed);
    }

    // The control center leaves the browser.
    public void Shutdown()
    {
        if (_closed) return;
        // The pane is not marked closed here. The flag is set only when the model's Closed event
        // comes back, so the window hears of the close through that single path.
        _model.Close();
    }

    // Call back into the window at most once.
    private void NotifyClosed()
    {
        if (_closed) return;
        _closed = true;
        _onClosed();
    }

    // The window hosting this pane. Prompts and the delete confirmation are modal to it; without
    // a window they are not shown.
    private Window? Owner => Window.GetWindow(this);

    // The list being viewed: the icon grid or the detailed list.
    private ListBox ActiveList => ListList.IsVisible ? ListList : GridList;

    /// <summary>
    /// A new list, so later selection changes do not alter a target list already handed to a
    /// command.
    /// </summary>
    private List<BrowserItem> Selection => ActiveList.SelectedItems.Cast<BrowserItem>().ToList();

    // What a command applies to: the selection when it includes the item it was invoked on,
    // otherwise that item alone — right-clicking an unselected item acts on it.
    private List<BrowserItem> Targets(BrowserItem? clicked)
    {
        var selection = Selection;
        if (clicked is null) return selection;
        // With a and b selected, right-clicking b acts on both, while right-clicking an unselected
        // c acts on c alone. With no clicked item the selection is returned as is, and it may be
        // empty.
        return selection.Contains(clicked) ? selection : [clicked];
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => Shutdown();

    private void OnSearchToggle(object sender, RoutedEventArgs e)
    {
        // Hiding the box also clears its text and the model's filter, so the listing is not left
        // filtered with no visible search.
        var show = SearchHolder.Visibility != Visibility.Visible;
        SearchHolder.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show) SearchBox.Focus();
        else { SearchBox.Text = ""; _model.SetSearch(""); }
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e) => _model.SetSearch(SearchBox.Text);

    private void OnMenuClick(object sender, RoutedEventArgs e)
    {
        // The menu is built anew on each click, so the paste count, the enabled state and every
        // check mark reflect the model at that moment.
        var menu = new ContextMenu { PlacementTarget = MenuButton };

        var paste = new MenuItem
        {
            Header = _model.ClipboardCount > 0 ? $"Paste ({_model.ClipboardCount})" : "Paste",
            IsEnabled = _model.CanPaste,
        };
        paste.Click += (_, _) => _model.Paste();
        menu.Items.Add(paste);

        var newFolder = new MenuItem { Header = "New folder" };
        newFolder.Click += (_, _) => OnNewFolder();
        menu.Items.Add(newFolder);

        menu.Items.Add(new Separator());

        var view = new MenuItem { Header = "Display as" };
        view.Items.Add(CheckItem("Icons", _model.ViewMode == BrowserViewMode.Grid, () => _model.SetViewMode(BrowserViewMode.Grid)));
        view.Items.Add(CheckItem("List", _model.ViewMode == BrowserViewMode.List, () => _model.SetViewMode(BrowserViewMode.List)));
        menu.Items.Add(view);

        var sort = new MenuItem { Header = "Sort by" };
        sort.Items.Add(CheckItem("Name", _model.SortKey == BrowserSortKey.Name, () => _model.SetSortKey(BrowserSortKey.Name)));
        sort.Items.Add(CheckItem("Size", _model.SortKey == BrowserSortKey.Size, () => _model.SetSortKey(BrowserSortKey.Size)));
        sort.Items.Add(CheckItem("Date", _model.SortKey == BrowserSortKey.Date, () => _model.SetSortKey(BrowserSortKey.Date)));
        menu.Items.Add(sort);
        // Passes the negation of the current value, so each click flips the order.
        menu.Items.Add(CheckItem("Descending", _model.SortDescending, () => _model.SetSortDescending(!_model.SortDescending)));

        menu.Items.Add(CheckItem("Show hidden files", _model.ShowHidden, _model.ToggleHidden));

        menu.Items.Add(new Separator());

        var refresh = new MenuItem { Header = "Refresh" };
        refresh.Click += (_, _) => _model.Refresh();
        menu.Items.Add(refresh);

        menu.IsOpen = true;
    }

    /// <summary>
    /// IsChecked is set once when the item is built, and the item is not checkable, so clicking
    /// does not flip the mark itself. The new state shows the next time the menu is built.
    /// </summary>
    private static MenuItem CheckItem(string header, bool isChecked, Action onClick)
    {
        var item = new MenuItem { Header = header, IsChecked = isChecked };
        item.Click += (_, _) => onClick();
        return item;
    }

    private void OnHomeClick(object sender, RoutedEventArgs e) => _model.OpenDirectory(_model.RootPath);

    // A breadcrumb segment; what it navigates to is carried in its tag.
    private void OnCrumbClick(object sender, RoutedEventArgs e)
    {
        // Senders that are not buttons, or whose tag is not a string, are ignored.
        if (sender is Button { Tag: string path }) _model.OpenDirectory(path);
    }

    private void OnItemDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Opens the selected item rather than the one under the pointer, which after a double
        // click is normally the same.
        if (ActiveList.SelectedItem is not BrowserItem item) return;
        Open(item);
    }

    // Double-tap opens: a touch never double-clicks. The platform recognizes no double tap, so
    // two taps on the same item in quick succession stand in for one. TouchUp, not TouchDown:
    // TouchUp is a delivery path the list does not mark handled for itself.
    private BrowserItem? _lastTapItem;
    private long _lastTapTick;
    /// <summary>
    /// In milliseconds. Tap item A at tick 1000 and again at 1600: the gap is 600, within 900, so A
    /// opens. A second tap at 2000 gives 1000, over the limit, so it becomes a new first tap.
    /// </summary>
    private const long DoubleTapWindowMs = 900;

    private void OnItemTouchUp(object? sender, TouchEventArgs e)
    {
        var list = (ListBox)sender!;
        // Falls back to the touched element's data context when the hit test finds no row
        // container.
        var item = ItemAtPoint(list, e.GetTouchPoint(list).Position)
            ?? (e.OriginalSource as FrameworkElement)?.DataContext as BrowserItem;
        if (item is null) return;

        var now = Environment.TickCount64;
        if (item.Equals(_lastTapItem) && now - _lastTapTick <= DoubleTapWindowMs)
        {
            // Clearing the last item means a third quick tap starts a new pair instead of opening
            // the item again.
            _lastTapItem = null;
            Open(item);
        }
        else
        {
            _lastTapItem = item;
            _lastTapTick = now;
        }
    }

    // The item under a point in the list, or null between rows.
    private static BrowserItem? ItemAtPoint(ListBox list, Point point)
    {
        var hit = list.InputHitTest(point) as DependencyObject;
        // Walks up from the hit element until it reaches a row container or runs out of parents.
        // Visual nodes use the visual tree; content elements that are not visuals, such as text
        // runs, need the logical tree.
        while (hit is not null and not ListBoxItem)
        {
            hit = hit is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(hit)
                : LogicalTreeHelper.GetParent(hit);
        }
        return (hit as ListBoxItem)?.DataContext as BrowserItem;
    }

    private void Open(BrowserItem item)
    {
        if (item.IsDirectory)
        {
            // Directories navigate by path, while files are handed over as whole entries.
            _model.OpenDirectory(item.Entry.Path);
        }
        else
        {
            _model.OpenFile(item.Entry);
        }
    }

    // The selection count, shown when more than one item is selected.
    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var count = ActiveList.SelectedItems.Count;
        SelectionCount.Text = $"{count} selected";
        // The text is always updated but is shown only for two or more items, since a single
        // selection needs no count.
        SelectionCount.Visibility = count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var list = (ListBox)sender;
        // Right-clicking empty space yields null here, because the source's data context is not a
        // BrowserItem.
        var clicked = (e.OriginalSource as FrameworkElement)?.DataContext as BrowserItem;
        var targets = Targets(clicked);
        // Right-clicking empty space with nothing selected has no target: no menu.
        if (targets.Count == 0)
        {
            // Marking the event handled stops the list's context menu from opening.
            e.Handled = true;
            return;
        }

        var count = targets.Count > 1 ? $" ({targets.Count})" : "";
        var entries = targets.Select(t => t.Entry).ToList();
        // Non-null only for exactly one target. Rename and Properties are offered only then.
        var single = targets.Count == 1 ? targets[0] : null;

        var menu = list.ContextMenu;
        // Reuses the list's own context menu and rebuilds its items each time it opens.
        menu.Items.Clear();

        // Open and Save appear only when the clicked item is a file. Open acts on that file alone,
        // but Save applies to every target.
        if (clicked is not null && !clicked.IsDirectory)
        {
            var open = new MenuItem { Header = "Open" };
            open.Click += (_, _) => _model.OpenFile(clicked.Entry);
            menu.Items.Add(open);

            var download = new MenuItem { Header = $"Save to Downloads{count}" };
            download.Click += (_, _) => _model.SaveToDownloads(entries);
            menu.Items.Add(download);

            menu.Items.Add(new Separator());
        }

        if (single is not null)
        {
            var rename = new MenuItem { Header = "Rename" };
            rename.Click += (_, _) => OnRename(single.Entry);
            menu.Items.Add(rename);
        }

        var copy = new MenuItem { Header = $"Copy{count}" };
        copy.Click += (_, _) => _model.CopyToClipboard(entries, cut: false);
        menu.Items.Add(copy);

        var cut = new MenuItem { Header = $"Cut{count}" };
        cut.Click += (_, _) => _model.CopyToClipboard(entries, cut: true);
        menu.Items.Add(cut);

        var delete = new MenuItem { Header = $"Delete{count}" };
        delete.Click += (_, _) => OnDelete(entries);
        menu.Items.Add(delete);

        menu.Items.Add(new Separator());

        if (single is not null)
        {
            var properties = new MenuItem { Header = "Properties" };
            properties.Click += (_, _) => OnProperties(single.Entry);
            menu.Items.Add(properties);
        }
    }

    private void OnRename(RemoteEntry entry)
    {
        var owner = Owner;
        if (owner is null) return;

        var name = PromptWindow.Prompt(owner, "Rename", "Name:", entry.Name)?.Trim();
        // Returns on a cancelled prompt, a blank name, or a name containing '/', which would not
        // be a single path segment.
        if (string.IsNullOrEmpty(name) || name.Contains('/')) return;
        _model.Rename(entry, name);
    }

    private void OnNewFolder()
    {
        var owner = Owner;
        if (owner is null) return;

        var name = PromptWindow.Prompt(owner, "New folder", "Name:", "")?.Trim();
        if (string.IsNullOrEmpty(name) || name.Contains('/')) return;
        _model.CreateFolder(name);
    }

    // Confirmation names the count — deletion is the one operation that must not be casual.
    private void OnDelete(IReadOnlyList<RemoteEntry> targets)
    {
        var owner = Owner;
        // Nothing is shown or deleted without a hosting window or without targets.
        if (owner is null || targets.Count == 0) return;

        var title = targets.Count == 1 ? "Delete 1 item?" : $"Delete {targets.Count} items?";
        var text = targets.Count == 1
            ? "This deletes it from the other device and cannot be undone."
            : "This deletes them from the other device and cannot be undone.";
        if (MessageBox.Show(owner, text, title, MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        _model.Delete(targets);
        // Clears the selection after the request so no deleted entries stay selected.
        ActiveList.SelectedItems.Clear();
    }

    private void OnProperties(RemoteEntry entry)
    {
        var owner = Owner;
        if (owner is null) return;

        // An entry with no modification time shows a dash. The "g" format is the short date and
        // time of the current culture.
        var modified = entry.Modified?.LocalDateTime.ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? "—";
        var size = entry.IsDirectory ? "—" : BrowserLogic.FormatBytes(entry.Size);
        MessageBox.Show(
            owner,
            $"Path: {entry.Path}\nType: {(entry.IsDirectory ? "Folder" : "File")}\n" +
            $"Size: {size}\nModified: {modified}",
            entry.Name,
            MessageBoxButton.OK,
            MessageBoxImage.None);
    }

    // Files dropped onto either list are uploaded.
    private void OnDragOverUpload(object sender, DragEventArgs e)
    {
        // Only file drops get the Copy effect. Marking the event handled keeps the list's default
        // handling from overriding it.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDropUpload(object sender, DragEventArgs e)
    {
        // The dropped local paths go to the model for upload. Drops that carry no files do
        // nothing.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
        {
            _model.Upload(paths);
        }
    }

    private void OnCancelTransferClick(object sender, RoutedEventArgs e) => _model.CancelTransfer();
}
