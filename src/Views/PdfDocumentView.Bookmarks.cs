using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PdfApp.Localization;

namespace PdfApp.Views;

public sealed partial class PdfDocumentView : UserControl, IDisposable
{
    // --- Bookmarks --------------------------------------------------------

    /// <summary>
    /// The document's bookmarks, read on a worker thread under the Pdfium lock.
    /// What was read is also what the next Save compares against, and the pane
    /// opens on them when the reader has not chosen a pane yet.
    /// </summary>
    private async Task LoadBookmarksAsync()
    {
        byte[] bytes = _fileBytes;
        List<Bookmark> found;
        try
        {
            found = await Task.Run(() =>
            {
                lock (PdfiumGate)
                {
                    if (_disposed) return new List<Bookmark>();
                    using PdfiumDocument doc = new(bytes, null);
                    return doc.Bookmarks();
                }
            });
        }
        catch (Exception) { found = new List<Bookmark>(); }

        if (_disposed) return;
        _bookmarks = found;
        _bookmarksSaved = _bookmarksInFile = Bookmark.Signature(found);
        _bookmarksLoaded = true;
        RebuildBookmarkTree();
        if (!_paneChosen && !Compact && found.Count > 0) ShowPaneCore(SidePane.Bookmarks);
    }

    /// <summary>
    /// The whole tree, drawn fresh from the model — called whenever a bookmark
    /// is added, removed, moved, renamed or read off disk. Each node's
    /// `Tag` is its bookmark, so the tree is never something that has to be
    /// kept in step.
    /// </summary>
    private void RebuildBookmarkTree(Bookmark? select = null)
    {
        _bookmarkTree.Items.Clear();
        TreeViewItem? selected = null;
        foreach (Bookmark bookmark in _bookmarks)
        {
            TreeViewItem item = RowFor(bookmark);
            _bookmarkTree.Items.Add(item);
        }
        if (select is not null) selected = ItemFor(select);
        _bookmarksEmpty.IsVisible = _bookmarks.Count == 0;

        // Expand the path down to the one to select: a tree leaves it folded
        // away otherwise.
        if (selected is not null)
        {
            for (StyledElement? up = selected.Parent; up is TreeViewItem parent; up = parent.Parent)
                parent.IsExpanded = true;
            _bookmarkTree.SelectedItem = selected;
            // It is only in the tree once this pass is over; the scroll waits.
            Dispatcher.UIThread.Post(() => selected.BringIntoView(), DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// A bookmark's tree item header: its label, under a `Border` that carries
    /// the drop marks of a reorder.
    /// </summary>
    private static Control Label(Bookmark bookmark) => new Border
    {
        Child = LabelText(bookmark),
        BorderThickness = new Thickness(0, 2),
        BorderBrush = Brushes.Transparent
    };

    /// <summary>The label on its own — inline editing puts the editor in this one's place.</summary>
    private static TextBlock LabelText(Bookmark bookmark)
    {
        // The title is wrapped in isolates so a RTL mark anywhere inside cannot
        // reach the rest of the row (UAX #9 resolves the whole string as one
        // paragraph otherwise).
        TextBlock label = new()
        {
            Text = bookmark.Title.Length > 0 ? "\u2068" + bookmark.Title + "\u2069" : "—",
            TextTrimming = TextTrimming.CharacterEllipsis,
            // One that goes nowhere is still there to be seen and renamed.
            Opacity = bookmark.Page >= 0 || bookmark.Uri is not null ? 1 : 0.6
        };
        ToolTip.SetTip(label, bookmark.Page >= 0
            ? bookmark.Title + "\n" + Loc.F("Bm.GoesToPage", bookmark.Page + 1)
            : bookmark.Uri is not null ? bookmark.Title + "\n\u2066" + bookmark.Uri + "\u2069" : bookmark.Title);
        return label;
    }

    private Bookmark? SelectedBookmark
        => (_bookmarkTree.SelectedItem as TreeViewItem)?.Tag as Bookmark;

    /// <summary>The tree's item for a bookmark.</summary>
    private TreeViewItem? ItemFor(Bookmark bookmark)
    {
        BookmarkItemSearch search = new() { Target = bookmark };
        return FindBookmarkItem(_bookmarkTree.Items, ref search);
    }

    /// <summary>Where a bookmark lives: its parent's list (or the document's) and its index there.</summary>
    private (List<Bookmark> list, int index, Bookmark? parent) Locate(Bookmark bookmark)
    {
        BookmarkSlotSearch search = new() { Target = bookmark };
        return FindBookmarkSlot(_bookmarks, null, ref search) ?? (_bookmarks, -1, null);
    }

    /// <summary>
    /// The tree item an event's source lies in, or none. The event's `Source`
    /// is where the pointer actually went down, whichever part of the row it is.
    /// </summary>
    private static TreeViewItem? ItemFromSource(object? source)
        => source is Visual visual ? visual.FindAncestorOfType<TreeViewItem>(true) : null;

    private void OnBookmarkTapped(object? sender, TappedEventArgs e)
    {
        // An end of press that was a drag — this is still the tap it sits under.
        if (_bookmarkDragEnded)
        {
            _bookmarkDragEnded = false;
            return;
        }
        if (e.Source is Visual v && v.FindAncestorOfType<ToggleButton>(true) is not null) return;
        if (ItemFromSource(e.Source)?.Tag is not Bookmark b) return;
        if (e.Source is Visual src && src.FindAncestorOfType<TextBox>(true) is not null) return;
        GoToBookmark(b);
        LeavePaneWhenCompact();
    }

    private void OnBookmarkDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (e.Source is Visual v && v.FindAncestorOfType<ToggleButton>(true) is not null) return;
        if (ItemFromSource(e.Source)?.Tag is Bookmark b) BeginRename(b);
    }

    private void OnBookmarkPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _bookmarkDragEnded = false;
        PointerPoint point = e.GetCurrentPoint(_bookmarkTree);
        // The context menu acts on the selection, so a right-press selects the
        // row under the pointer.
        if (point.Properties.IsRightButtonPressed && ItemFromSource(e.Source) is { } t)
            _bookmarkTree.SelectedItem = t;
        _bookmarkPressed = null;
        if (!point.Properties.IsLeftButtonPressed || Compact) return;
        if (e.Source is Visual v && v.FindAncestorOfType<ToggleButton>(true) is not null) return;
        if (e.Source is Visual src && src.FindAncestorOfType<TextBox>(true) is not null) return;
        if (ItemFromSource(e.Source)?.Tag is Bookmark b)
        {
            _bookmarkPressed = b;
            _bookmarkPressAt = point.Position;
        }
    }

    /// <summary>
    /// Follows the pointer — by hit testing, since the pointer is captured and
    /// `Source` still names where the press began.
    /// </summary>
    private void OnBookmarkPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_bookmarkPressed is not { } dragging) return;
        Point at = e.GetPosition(_bookmarkTree);
        if (!_bookmarkDragging)
        {
            // A press that barely moves is a click, not a drag.
            if (Math.Abs(at.X - _bookmarkPressAt.X) + Math.Abs(at.Y - _bookmarkPressAt.Y) < DragThreshold
                || !CanEditBookmarks()) return;
            _bookmarkDragging = true;
            e.Pointer.Capture(_bookmarkTree);
        }
        e.Handled = true;
        ShowBookmarkDrop(null);
        if ((_bookmarkTree.InputHitTest(at) as Visual) is { } hit
            && ItemFromSource(hit) is { } row && row.Tag is Bookmark target
            && row.Header is Border mark && !ReferenceEquals(target, dragging) && !Contains(dragging, target))
        {
            double y = e.GetPosition(mark).Y;
            DropPlace place = y < mark.Bounds.Height * 0.25 ? DropPlace.Above
                : y > mark.Bounds.Height * 0.75 ? DropPlace.Below : DropPlace.Under;
            ShowBookmarkDrop((target, place, mark));
        }
    }

    private void OnBookmarkPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        Bookmark? dragging = _bookmarkPressed;
        (Bookmark target, DropPlace place, Border mark)? drop = _bookmarkDrop;
        bool wasDragging = _bookmarkDragging;
        EndBookmarkDrag();
        if (!wasDragging || dragging is null) return;
        e.Pointer.Capture(null);
        e.Handled = true;
        // The tap that follows this release is a drag's end, not a click on the row.
        _bookmarkDragEnded = true;
        if (drop is { } d) MoveBookmark(dragging, d.target, d.place);
    }

    /// <summary>
    /// Clears the drop mark and the press — the shared half of cancelling and
    /// of finishing a drag.
    /// </summary>
    private void EndBookmarkDrag()
    {
        ShowBookmarkDrop(null);
        _bookmarkPressed = null;
        _bookmarkDragging = false;
    }

    /// <summary>Marks a drop point: a whole row when into it, its top or bottom edge when between.</summary>
    private void ShowBookmarkDrop((Bookmark bookmark, DropPlace place, Border item)? drop)
    {
        if (_bookmarkDrop is { } before)
        {
            before.Row.BorderBrush = Brushes.Transparent;
            before.Row.Background = null;
        }
        _bookmarkDrop = drop;
        if (drop is not { } shown) return;
        var (_, place, mark) = shown;
        SolidColorBrush accent = new(Color.FromRgb(0x0f, 0x76, 0x6e));
        if (place == DropPlace.Under)
        {
            mark.Background = new SolidColorBrush(Color.FromArgb(45, 0x0f, 0x76, 0x6e));
            return;
        }
        mark.BorderBrush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops = place != DropPlace.Above
                ? new GradientStops { new GradientStop(Colors.Transparent, 0.5), new GradientStop(accent.Color, 0.5), new GradientStop(accent.Color, 1) }
                : new GradientStops { new GradientStop(accent.Color, 0), new GradientStop(accent.Color, 0.5), new GradientStop(Colors.Transparent, 0.5) }
        };
    }

    /// <summary>Whether one bookmark lies anywhere under another: a subtree cannot be dropped inside itself.</summary>
    private static bool Contains(Bookmark outer, Bookmark inner)
        => outer.Children.Any(child => ReferenceEquals(child, inner) || Contains(child, inner));

    private void MoveBookmark(Bookmark bookmark, Bookmark target, DropPlace place)
    {
        if (ReferenceEquals(bookmark, target) || Contains(bookmark, target) || !CanEditBookmarks()) return;
        ChangeBookmarks(() =>
        {
            var (list, index, _) = Locate(bookmark);
            if (index < 0) return;
            list.RemoveAt(index);
            if (place == DropPlace.Under)
            {
                target.Children.Insert(0, bookmark);
                target.Open = true;
                return;
            }
            // Locate again: taking its own out has moved what was below it up.
            var (newList, targetIndex, _) = Locate(target);
            newList.Insert(place == DropPlace.Above ? targetIndex : targetIndex + 1, bookmark);
        }, bookmark);
    }

    /// <summary>Keys on a bookmark: Enter goes to it, F2 renames it, Delete deletes it.</summary>
    private void OnBookmarkKeyDown(object? sender, KeyEventArgs e)
    {
        // The rename box keeps its own keys.
        if (e.Source is TextBox) return;
        if (SelectedBookmark is not { } selected) return;
        switch (e.Key)
        {
            case Key.Enter: GoToBookmark(selected); e.Handled = true; break;
            case Key.F2: BeginRename(selected); e.Handled = true; break;
            case Key.Delete: DeleteSelectedBookmark(); e.Handled = true; break;
        }
    }

    /// <summary>
    /// The bookmark pane's right button: the same commands as the keys and the
    /// toolbar, on what is selected.
    /// </summary>
    private ContextMenu CreateBookmarkMenu()
    {
        MenuItem Item(string key, Action action)
        {
            MenuItem item = new();
            Loc.Bind(item, HeaderedSelectingItemsControl.HeaderProperty, key);
            item.Click += (_, _) => action();
            return item;
        }

        MenuItem go = Item("Bm.GoTo", () => { if (SelectedBookmark is { } bookmark) GoToBookmark(bookmark); });
        MenuItem add = Item("Bm.Add", () => AddBookmark(false));
        MenuItem addChild = Item("Bm.AddChild", () => AddBookmark(true));
        MenuItem rename = Item("Bm.Rename", () => { if (SelectedBookmark is { } bookmark) BeginRename(bookmark); });
        MenuItem here = Item("Bm.SetHere", SetSelectedBookmarkHere);
        MenuItem up = Item("Bm.MoveUp", () => MoveSelectedBookmark(-1));
        MenuItem down = Item("Bm.MoveDown", () => MoveSelectedBookmark(1));
        MenuItem indent = Item("Bm.Indent", IndentSelectedBookmark);
        MenuItem outdent = Item("Bm.Outdent", OutdentSelectedBookmark);
        MenuItem delete = Item("Bm.Delete", DeleteSelectedBookmark);

        ContextMenu menu = new()
        {
            ItemsSource = new object[]
            {
                go, new Separator(),
                add, addChild, rename, here, new Separator(),
                up, down, indent, outdent, new Separator(),
                delete
            }
        };
        menu.Opening += (_, _) =>
        {
            Bookmark? bookmark = SelectedBookmark;
            var (list, index, parent) = bookmark is null
                ? (_bookmarks, -1, (Bookmark?)null)
                : Locate(bookmark);
            go.IsEnabled = bookmark is { } b && (b.Page >= 0 || b.Uri is not null);
            addChild.IsEnabled = rename.IsEnabled = here.IsEnabled = delete.IsEnabled = bookmark is not null;
            up.IsEnabled = bookmark is not null && index > 0;
            down.IsEnabled = bookmark is not null && index >= 0 && index < list.Count - 1;
            indent.IsEnabled = bookmark is not null && index > 0;
            outdent.IsEnabled = bookmark is not null && parent is not null;
        };
        return menu;
    }

    /// <summary>
    /// Goes to a bookmark's place. One whose page is not in the document
    /// follows its link instead, or says that it goes nowhere.
    /// </summary>
    private void GoToBookmark(Bookmark bookmark)
    {
        if (bookmark.Page < 0 || bookmark.Page >= PageCount)
        {
            if (bookmark.Uri is not null) FollowLink(bookmark.Uri, -1);
            else Message?.Invoke(this, Loc.T("Bm.NoTarget"));
            return;
        }
        int page = bookmark.Page;
        GoToPage(page);
        if (bookmark.Top is { } place && place > 0.001)
        {
            double target = TopOfPage(page) + ScreenOffsetY(page, 0, place) - 8;
            _scroll.Offset = new Vector(_scroll.Offset.X, Math.Max(0, target));
            _preferredPage = -1;            // the reader is here now, not on any other page
            UpdateVisiblePages();
        }
    }

    /// <summary>
    /// Where the reader is now: the current page and, across it, how far down
    /// the view's top is — the thing a bookmark is saved as, so it stays where
    /// the reader was rather than going back to the top of the page.
    ///
    /// A rotated view saves no place across the page: which way down runs
    /// depends on the angle there.
    /// </summary>
    private (int page, double? top) BookmarkPlace()
    {
        int page = Math.Clamp(CurrentPage, 0, PageCount - 1);
        if (_viewRotation != 0) return (page, null);
        double height = _boxHeight[page];
        if (height <= 0) return (page, 0);
        double across = (_scroll.Offset.Y - TopOfPage(page)) / height;
        return (page, Math.Clamp(Math.Round(across, 4), 0, 1));
    }

    /// <summary>Bookmarks can be edited once they are read and the document allows it.</summary>
    private bool CanEditBookmarks()
    {
        if (!_bookmarksLoaded) return false;
        return Can(PdfRights.Assemble) || !RefusedBy(PdfRights.Change);
    }

    /// <summary>
    /// Makes one change to the bookmarks, as one undo step when it changed
    /// anything, then redraws the tree with the given bookmark selected.
    /// </summary>
    private void ChangeBookmarks(Action change, Bookmark? select)
    {
        List<Bookmark> before = Bookmark.CloneAll(_bookmarks);
        string signature = Bookmark.Signature(_bookmarks);
        change();
        if (Bookmark.Signature(_bookmarks) != signature)
            _undo.Add(new UndoStep(new List<PageAnnotation>(), false, before, default(Vector)));
        RebuildBookmarkTree(select);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Puts back bookmarks an undo kept, and shows them.</summary>
    private void RestoreBookmarks(List<Bookmark> bookmarks)
    {
        _bookmarks = bookmarks;
        RebuildBookmarkTree();
        if (!BookmarksVisible) ShowPaneCore(SidePane.Bookmarks);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Adds a bookmark at the place being looked at — after the selected one or
    /// as its child — titled by the selected text or the page, and opens its
    /// title for editing.
    /// </summary>
    public void AddBookmark(bool child)
    {
        if (!CanEditBookmarks()) return;
        if (!BookmarksVisible) SetBookmarksVisible(true);
        var (page, top) = BookmarkPlace();
        string selection = SelectedText;
        string title = string.IsNullOrWhiteSpace(selection)
            ? Loc.F("Bm.PageTitle", page + 1)
            // A selection over a few lines is a paragraph; the title needs a line.
            : string.Join(' ', selection.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (title.Length > 120) title = title[..120].TrimEnd() + "…";
        Bookmark bookmark = new() { Title = title, Page = page, Top = top };
        Bookmark? selected = SelectedBookmark;
        ChangeBookmarks(() =>
        {
            if (selected is null) { _bookmarks.Add(bookmark); return; }
            if (child) { selected.Children.Add(bookmark); selected.Open = true; return; }
            var (list, index, _) = Locate(selected);
            list.Insert(index + 1, bookmark);
        }, bookmark);
        Message?.Invoke(this, Loc.F("Bm.Added", page + 1));
        BeginRename(bookmark, isNew: true);
    }

    /// <summary>
    /// Puts an inline editor in place of a bookmark's label. Enter or leaving
    /// the editor keeps the new title; Escape leaves the bookmark as it was.
    /// A new bookmark's editor is opened without asking again whether the
    /// document may be edited.
    /// </summary>
    private void BeginRename(Bookmark bookmark, bool isNew = false)
    {
        if (!isNew && !CanEditBookmarks()) return;
        if (ItemFor(bookmark) is not { } item) return;
        TextBox box = new()
        {
            Text = bookmark.Title,
            MinHeight = 0,          // the template's cut-off is tighter than a line
            Padding = new Thickness(4, 2),
            MinWidth = 120
        };
        item.Header = box;
        bool finished = false;

        void Commit()
        {
            if (finished) return;
            finished = true;
            string title = box.Text is { } text && text.Trim().Length > 0 ? text.Trim() : Loc.T("Bm.Untitled");
            bookmark.SerializedTitle = null;
            if (ReferenceEquals(bookmark.Title, title) || bookmark.Title == title) ReturnLabel();
            else ChangeBookmarks(() => bookmark.Title = title, bookmark);
        }

        void ReturnLabel()
        {
            item.Header = Label(bookmark);
            PostView();
            _bookmarkTree.Focus();
        }

        // Keys are captured before the tree handles them, so a Commit on Enter
        // also takes the tree's own open-on-Enter this once; Escape needs no
        // such care.
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { Commit(); e.Handled = true; }
            else if (e.Key == Key.Escape) { finished = true; ReturnLabel(); e.Handled = true; }
        };
        box.LostFocus += (_, _) => Commit();
        // Focus after the tree's own handling of what made the item a label again.
        Dispatcher.UIThread.Post(() => { box.Focus(); box.SelectAll(); }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Deletes the selected bookmark and everything under it. The selection
    /// moves to the one below it, else the one above, else its parent.
    /// </summary>
    private void DeleteSelectedBookmark()
    {
        if (SelectedBookmark is not { } bookmark || !CanEditBookmarks()) return;
        var (list, index, parent) = Locate(bookmark);
        if (index < 0) return;
        Bookmark? select = index + 1 < list.Count ? list[index + 1] : index > 0 ? list[index - 1] : parent;
        int count = 1 + CountAll(bookmark.Children);
        ChangeBookmarks(() => list.RemoveAt(index), select);
        Message?.Invoke(this, count == 1 ? Loc.T("Bm.Deleted") : Loc.F("Bm.DeletedMany", count));
    }

    private static int CountAll(List<Bookmark> items)
        => items.Sum(b => 1 + CountAll(b.Children));

    /// <summary>
    /// Points the selected bookmark at the place being looked at — the same
    /// place `BookmarkPlace` names for a new one.
    /// </summary>
    private void SetSelectedBookmarkHere()
    {
        if (SelectedBookmark is not { } bookmark || !CanEditBookmarks()) return;
        var (page, top) = BookmarkPlace();
        // A link it had is dropped: it goes to this place now.
        ChangeBookmarks(() => { bookmark.Page = page; bookmark.Top = top; bookmark.Uri = null; }, bookmark);
        Message?.Invoke(this, Loc.F("Bm.SetHereDone", page + 1));
    }

    /// <summary>Moves the selected bookmark above or below its neighbour among its siblings.</summary>
    private void MoveSelectedBookmark(int step)
    {
        if (SelectedBookmark is not { } bookmark || !CanEditBookmarks()) return;
        var (list, index, _) = Locate(bookmark);
        int target = index + step;
        if (index < 0 || target < 0 || target >= list.Count) return;
        ChangeBookmarks(() => { list.RemoveAt(index); list.Insert(target, bookmark); }, bookmark);
    }

    /// <summary>
    /// Nests the selected bookmark as the last child of the one above it at its
    /// own level.
    /// </summary>
    private void IndentSelectedBookmark()
    {
        if (SelectedBookmark is not { } bookmark || !CanEditBookmarks()) return;
        var (list, index, _) = Locate(bookmark);
        if (index <= 0) return;                 // nothing above it to take it in
        Bookmark above = list[index - 1];
        ChangeBookmarks(() => { list.RemoveAt(index); above.Children.Add(bookmark); above.Open = true; }, bookmark);
    }

    /// <summary>
    /// Moves the selected bookmark out to its parent's level, just after the parent.
    /// </summary>
    private void OutdentSelectedBookmark()
    {
        if (SelectedBookmark is not { } bookmark || !CanEditBookmarks()) return;
        var (list, index, parent) = Locate(bookmark);
        if (parent is null || index < 0) return;
        var (outer, parentIndex, _) = Locate(parent);
        ChangeBookmarks(() => { list.RemoveAt(index); outer.Insert(parentIndex + 1, bookmark); }, bookmark);
    }
}
