using Avalonia;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media.Imaging;
using Avalonia.Rendering;

namespace PdfApp.Views;

public sealed partial class PdfDocumentView : UserControl, IDisposable {
    private sealed partial class GridLines : Control {
        private static readonly IPen Minor = new Pen(new SolidColorBrush(Color.FromArgb(60, 0, 120, 215)));
        private static readonly IPen Major = new Pen(new SolidColorBrush(Color.FromArgb(130, 0, 120, 215)));
    }

    // ---- Bookmarks ---------------------------------------------------------

    public void RebuildBookmarkTree(Bookmark? select) {
        _bookmarkTree.SelectedItem = null;
        _bookmarkTree.Items.Clear();
        _selectedBookmarkItem = null;
        TreeViewItem? selected = null;
        TreeViewItem Make(Bookmark bookmark) {
            TreeViewItem item = new() { Header = Label(bookmark), Tag = bookmark, IsExpanded = bookmark.Open };
            item.PropertyChanged += (_, e) => { if (e.Property == TreeViewItem.IsExpandedProperty) bookmark.Open = item.IsExpanded; };
            foreach (Bookmark child in bookmark.Children) item.Items.Add(Make(child));
            if (ReferenceEquals(bookmark, select))
                selected = item;
            return item;
        }
        foreach (Bookmark root in _bookmarks) _bookmarkTree.Items.Add(Make(root));
        if (selected is not null) {
            _selectedBookmarkItem = selected;
            Dispatcher.UIThread.Post(() => selected.BringIntoView());
        }
    }

    private void BuildBookmarkMenu() {
        MenuItem go = Item("Go to page", () => {
            if (SelectedBookmark is { } a) GoToBookmark(a);
        }), addChild = Item("Add child bookmark", () => AddBookmark(true)),
            rename = Item("Rename", () => {
                if (SelectedBookmark is { } a) BeginRename(a, false);
            }), here = Item("Set to current view", () => AddBookmark(false)),
            delete = Item("Delete", () => DeleteSelectedBookmark()),
            up = Item("Move up", () => MoveSelectedBookmark(-1)),
            down = Item("Move down", () => MoveSelectedBookmark(+1)),
            indent = Item("Indent (child of previous sibling)", () => IndentSelectedBookmark(true)),
            outdent = Item("Outdent", () => IndentSelectedBookmark(false));
        System.ComponentModel.CancelEventHandler opening = (_, _) => {
            Bookmark? b = SelectedBookmark;
            (List<Bookmark> list, int at, Bookmark? parent) = b is null ? (_bookmarks, -1, null!) : Locate(b);
            go.IsEnabled = b is { } && (b.Page >= 0 || b.Uri is not null);
            addChild.IsEnabled = rename.IsEnabled = here.IsEnabled = delete.IsEnabled = b is not null;
            up.IsEnabled = b is { } && at > 0;
            down.IsEnabled = b is { } && at >= 0 && at < list.Count - 1;
            indent.IsEnabled = b is { } && at > 0;
            outdent.IsEnabled = b is { } && parent is not null;
        };
        _bookmarkTreeHost.ContextMenu = new ContextMenu {
            Items = { go, new Separator(), addChild, rename, here, delete,
                new Separator(), up, down, indent, outdent }
        };
        _bookmarkTreeHost.ContextMenu.Opening += opening;
    }

    /// Renames a bookmark in place: the tree row's header becomes a text box. Enter keeps
    /// (what's typed becomes the title), Esc cancels, leaving (losing focus) keeps. Pass isNew
    /// for a bookmark just added: its title is then set directly rather than as a bookmark change.
    private void BeginRename(Bookmark bookmark, bool isNew) {
        if (_bookmarkTree.ContainerFromItem(bookmark) is not TreeViewItem item) return;
        bool finished = false;
        TextBox box = new() {
            Text = bookmark.Title, FontSize = BookmarkFontSize, BorderThickness = new Thickness(0),
            Background = Brushes.Transparent, Padding = new Thickness(0, 0, 0, 0),
            MinWidth = 80, Foreground = Brushes.Black
        };
        void Finish(bool keep) {
            if (finished) return;
            finished = true;
            string title = string.Join(' ', (box.Text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            if (!keep || title.Length == 0 || title == bookmark.Title) {
                item.Header = Label(bookmark);
                _bookmarkTree.Focus();
                return;
            }
            if (isNew) {
                bookmark.Title = title;
                RebuildBookmarkTree(bookmark);
                StateChanged?.Invoke(this, EventArgs.Empty);
            } else ChangeBookmarks(() => bookmark.Title = title, bookmark);
            _bookmarkTree.Focus();
        }
        box.KeyDown += (_, e) => {
            if (e.Key == Key.Enter) { Finish(true); e.Handled = true; }
            else if (e.Key == Key.Escape) { Finish(false); e.Handled = true; }
        };
        box.LostFocus += (_, _) => Finish(true);
        item.Header = box;
        void Focus() {
            if (finished) return;
            box.Focus();
            box.SelectAll();
        }
        Dispatcher.UIThread.Post(Focus, DispatcherPriority.Loaded);
        Dispatcher.UIThread.Post(Focus, DispatcherPriority.Background);
    }
}
