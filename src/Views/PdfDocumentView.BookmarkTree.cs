/*
 * Builds the bookmark panel's tree rows and its context menu. RowFor turns a bookmark and its
 * descendants into nested tree items and writes expansion changes back to the bookmark.
 * BuildBookmarkMenu creates commands that act on the selected bookmark. Each time the menu opens,
 * it re-enables those commands from that bookmark's sibling list, index and parent, as returned by
 * Locate.
 */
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
        /// <summary>
        /// Both pens use the same blue; the minor one is fainter, with alpha 60 against 130.
        /// </summary>
        private static readonly IPen Minor = new Pen(new SolidColorBrush(Color.FromArgb(60, 0, 120, 215)));
        private static readonly IPen Major = new Pen(new SolidColorBrush(Color.FromArgb(130, 0, 120, 215)));
    }

    // ---- Bookmarks ---------------------------------------------------------

    /// A bookmark's row in the tree, with its children under it; the row keeps the
    /// bookmark's open state as it is expanded and collapsed.
    private TreeViewItem RowFor(Bookmark bookmark) {
        TreeViewItem item = new() { Header = Label(bookmark), Tag = bookmark, IsExpanded = bookmark.Open };
        // Only IsExpanded changes are copied, so Open always matches what the user last saw.
        item.PropertyChanged += (_, e) => { if (e.Property == TreeViewItem.IsExpandedProperty) bookmark.Open = item.IsExpanded; };
        // Recurses once per nesting level, so the tree mirrors the bookmark hierarchy exactly.
        foreach (Bookmark child in bookmark.Children) item.Items.Add(RowFor(child));
        return item;
    }

    private void BuildBookmarkMenu() {
        MenuItem go = CreateMenuItem("Bm.GoTo", () => {
            if (SelectedBookmark is { } a) GoToBookmark(a);
        }), addChild = CreateMenuItem("Bm.AddChild", () => AddBookmark(true)),
            rename = CreateMenuItem("Bm.Rename", () => {
                if (SelectedBookmark is { } a) BeginRename(a, false);
            }), here = CreateMenuItem("Bm.SetHere", () => AddBookmark(false)),
            delete = CreateMenuItem("Bm.Delete", () => DeleteSelectedBookmark()),
            up = CreateMenuItem("Bm.MoveUp", () => MoveSelectedBookmark(-1)),
            down = CreateMenuItem("Bm.MoveDown", () => MoveSelectedBookmark(+1)),
            indent = CreateMenuItem("Bm.Indent", IndentSelectedBookmark),
            outdent = CreateMenuItem("Bm.Outdent", OutdentSelectedBookmark);
        System.ComponentModel.CancelEventHandler opening = (_, _) => {
            Bookmark? b = SelectedBookmark;
            (List<Bookmark> list, int at, Bookmark? parent) = b is null ? (_bookmarks, -1, null!) : Locate(b);
            // Going somewhere needs a non-negative page or a URI.
            go.IsEnabled = b is { } && (b.Page >= 0 || b.Uri is not null);
            addChild.IsEnabled = rename.IsEnabled = here.IsEnabled = delete.IsEnabled = b is not null;
            up.IsEnabled = b is { } && at > 0;
            // In a list of 3, at = 2 is last, so Move Down is disabled.
            down.IsEnabled = b is { } && at >= 0 && at < list.Count - 1;
            indent.IsEnabled = b is { } && at > 0;
            // Outdent needs a parent, so top-level bookmarks cannot be outdented.
            outdent.IsEnabled = b is { } && parent is not null;
        };
        _bookmarkTree.ContextMenu = new ContextMenu {
            Items = { go, new Separator(), addChild, rename, here, delete,
                new Separator(), up, down, indent, outdent }
        };
        _bookmarkTree.ContextMenu.Opening += opening;
    }
}
