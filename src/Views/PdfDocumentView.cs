/*
 * Backs the document view's comment and annotation side: it edits caret notes, completes callouts,
 * saves attachments, and builds the comments pane. It also handles page navigation and zoom.
 * Annotations live in _annotations, and comments already stored in the file are read once into
 * _fileComments, page by page under the shared Pdfium lock. CommentsChanged gathers repeated
 * change notices into one refresh, posted at Background priority, of whichever side pane is open.
 * Zoom and visibility changes relayout or redraw the pages and raise StateChanged so the host can
 * record the view.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Threading;
using PdfApp.Localization;

namespace PdfApp.Views;

public sealed partial class PdfDocumentView : UserControl, IDisposable
{
    /// <summary>
    /// Opens an editing flyout over the caret and commits the trimmed text when it closes. The
    /// early return skips carets that were removed already or a view that has been disposed.
    /// </summary>
    private void EditCaret(CaretAnnotation caret, bool isNew = false)
    {
        if (_disposed || !_annotations.Contains(caret)) return;
        var box = new TextBox
        {
            Text = caret.Text,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Width = 240,
            MinHeight = 60
        };
        Loc.Bind(box, TextBox.PlaceholderTextProperty, "Caret.Placeholder");
        var flyout = new Flyout { Content = box, Placement = PlacementMode.BottomEdgeAlignedLeft };
        // Focus is posted rather than set directly, so it runs after the flyout has finished
        // opening.
        flyout.Opened += (_, _) => Dispatcher.UIThread.Post(() => box.Focus(), DispatcherPriority.Input);
        flyout.Closed += (_, _) =>
        {
            string text = (box.Text ?? string.Empty).Trim();
            // A caret created just now and closed with no text is removed, so a stray click leaves
            // no empty caret behind.
            if (isNew && text.Length == 0)
            {
                Remove(caret);
                return;
            }
            // Unchanged text returns before MarkChanged, so opening and closing the flyout without
            // edits does not mark the document changed.
            if (text == caret.Text) return;
            caret.Text = text;
            // A null tip clears the tooltip instead of showing an empty one.
            ToolTip.SetTip(caret.Visual, text.Length == 0 ? null : text);
            MarkChanged();
        };
        flyout.ShowAt(caret.Visual);
    }

    /// <summary>
    /// Turns a drawn arrow into a callout by pairing it with a new text box. An arrow shorter than
    /// 12 units, such as a bare click, gets its tail moved: a head at (100,200) gives a tail at
    /// (140,170), clamped to the page.
    /// </summary>
    private void FinishCallout(ArrowAnnotation arrow)
    {
        int page = arrow.Page;
        if (((Vector)(arrow.To - arrow.From)).Length < 12)
        {
            arrow.From = ClampToPage(page, arrow.To + new Vector(40, -30));
            arrow.UpdateVisual();
        }
        // A fresh object serves as the group identity. RefreshComments lists the group once, and
        // Describe labels a text box group with more than one member as a Callout.
        object group = new object();
        arrow.Group = group;
        // When the tail lies left of the head, the box starts 60 units further left of the tail.
        // Otherwise it starts at the tail. Its top sits 10.8 above the tail.
        double left = arrow.From.X < arrow.To.X ? arrow.From.X - 60 : arrow.From.X;
        Point origin = ClampToPage(page, new Point(left, arrow.From.Y - 10.8));
        AddTextBox(page, origin, true, group, AnnotationTool.Callout, null);
        MarkChanged();
    }

    private Task SaveAttachmentAsync(FileAnnotation file) => SaveAttachmentAsync(file.Name, file.Data);

    /// <summary>
    /// Without a top level, or if the user cancels the picker, nothing is written. Write failures
    /// are reported through Message and are not thrown.
    /// </summary>
    private async Task SaveAttachmentAsync(string name, byte[] data)
    {
        TopLevel? topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;
        IStorageFile? target = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Cmd.SaveAttachment"),
            SuggestedFileName = name
        });
        if (target == null) return;
        try
        {
            await using (Stream stream = await target.OpenWriteAsync())
            {
                await stream.WriteAsync(data);
                Message?.Invoke(this, Loc.F("Msg.AttachmentSaved", target.Name));
            }
        }
        catch (Exception ex)
        {
            Message?.Invoke(this, Loc.F("Msg.AttachFailed", ex.Message));
        }
    }

    public bool CommentsVisible { get; private set; }

    /// <summary>
    /// Setting the current value does nothing. Any shape in progress is finished before visuals
    /// change. Hiding also clears the selection. Field and redaction visuals are left as they are,
    /// because they are not comments.
    /// </summary>
    public void SetCommentsVisible(bool visible)
    {
        if (CommentsVisible == visible) return;
        CommentsVisible = visible;
        FinishShape();
        if (!visible) SelectAnnotation(null);
        foreach (PageAnnotation annotation in _annotations.Where(a => a is not FieldAnnotation && a is not RedactAnnotation))
            annotation.Visual.IsVisible = visible;
        RedrawAllPages();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The empty-list hint is docked to the top and the list, as the last child, fills the rest.
    /// The cast requires that PaneButton puts a PathIcon in the button's Content.
    /// </summary>
    private Control CreateCommentsPane()
    {
        _commentList = new ListBox { Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        _commentsEmpty = new TextBlock
        {
            Margin = new Thickness(12, 4),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11.5,
            Opacity = 0.7
        };
        Loc.Bind(_commentsEmpty, TextBlock.TextProperty, "Comments.None");
        _commentsTotal = new TextBlock();
        Button showButton = PaneButton("IconEye", "Tip.ShowComments", () => SetCommentsVisible(!CommentsVisible), 16);
        _showCommentsIcon = (PathIcon)showButton.Content!;
        _deleteCommentButton = PaneButton("IconDelete", "Pane.DeleteComment", () => DeleteSelected(), 16);
        var body = new DockPanel();
        DockPanel.SetDock(_commentsEmpty, Dock.Top);
        body.Children.Add(_commentsEmpty);
        body.Children.Add(_commentList);
        return PaneFrame(SidePane.Comments, "Comments.Title", null,
            PaneTools(_commentsTotal, new Control[] { showButton, _deleteCommentButton }), body);
    }

    /// <summary>
    /// Acts only while the Comments or Attachments pane is open. The queued flag means many changes
    /// in one dispatcher turn produce a single refresh. The flag is cleared before the disposed
    /// check, so later changes can queue again.
    /// </summary>
    private void CommentsChanged()
    {
        if (Pane is not (SidePane.Comments or SidePane.Attachments) || _commentsRefreshQueued) return;
        _commentsRefreshQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _commentsRefreshQueued = false;
            if (_disposed) return;
            if (Pane == SidePane.Comments)
                RefreshComments();
            else if (Pane == SidePane.Attachments)
                RefreshAttachments();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Runs once. The flag stops a second, overlapping load. Each page is read on the thread pool
    /// under PdfiumGate, and the renderer is created from _renderBytes on first use. If the view is
    /// disposed midway, the method returns without setting _fileComments.
    /// </summary>
    private async Task LoadFileCommentsAsync()
    {
        if (_fileComments != null || _loadingFileComments) return;
        _loadingFileComments = true;
        var comments = new List<PdfComment>();
        for (int page = 0; page < PageCount; page++)
        {
            // Gives the lambda its own copy of the page number to read.
            int index = page;
            List<PdfComment> pageComments = await Task.Run(() =>
            {
                lock (PdfiumGate)
                {
                    if (_disposed) return new List<PdfComment>();
                    _renderer ??= new PdfiumDocument(_renderBytes, null);
                    return _renderer.Comments(index);
                }
            });
            if (_disposed) return;
            comments.AddRange(pageComments);
        }
        _fileComments = comments;
        _loadingFileComments = false;
        RefreshComments();
    }

    /// <summary>
    /// Merges in-memory annotations with the file's own comments into one list sorted by page and
    /// then by vertical position. Links, fields and redactions are skipped.
    /// </summary>
    private void RefreshComments()
    {
        var entries = new List<CommentEntry>();
        var groups = new HashSet<object>();
        foreach (PageAnnotation annotation in _annotations)
        {
            if (annotation is LinkAnnotation or FieldAnnotation or RedactAnnotation) continue;
            // Only the first member seen from a group makes an entry, and that entry describes
            // every member through Members.
            if (annotation.Group != null && !groups.Add(annotation.Group)) continue;
            List<PageAnnotation> members = Members(annotation).ToList();
            var (kind, text) = Describe(members);
            if (kind == null) continue;
            // Top is stored as a fraction of page height, matching file comments: a top of 396 on
            // a 792-point page gives 0.5.
            double top = members.Min(m => m.Bounds.Top) / _heightPoints[annotation.Page];
            entries.Add(new CommentEntry(annotation.Page, top, kind, text, null, annotation));
        }
        foreach (PdfComment comment in _fileComments ?? new List<PdfComment>())
        {
            // A kind with no translation comes back from Loc.T as its key, which is caught here
            // and shown as Kind.Other. Blank authors are dropped.
            string key = "Kind." + comment.Kind;
            string kind = Loc.T(key);
            entries.Add(new CommentEntry(comment.Page, comment.Top, kind == key ? Loc.T("Kind.Other") : kind, comment.Text,
                string.IsNullOrWhiteSpace(comment.Author) ? null : comment.Author, null));
        }

        var items = new List<ListBoxItem>();
        foreach (CommentEntry entry in entries.OrderBy(e => e.Page).ThenBy(e => e.Top))
        {
            var content = new StackPanel { Spacing = 2 };
            content.Children.Add(new TextBlock
            {
                Text = Loc.F("Comments.Entry", entry.Kind, entry.Page + 1),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold
            });
            if (!string.IsNullOrWhiteSpace(entry.Text))
                content.Children.Add(new TextBlock
                {
                    Text = entry.Text.Trim(),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    MaxLines = 4,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            if (entry.Author != null)
                content.Children.Add(new TextBlock { Text = entry.Author, FontSize = 11, Opacity = 0.7 });
            var item = new ListBoxItem { Content = content, Padding = new Thickness(12, 6) };
            // Each item keeps its entry, and tapping it jumps to that comment.
            item.Tapped += (_, _) => ShowComment(entry);
            items.Add(item);
        }
        _commentList.ItemsSource = items;
        _commentsEmpty.IsVisible = items.Count == 0;
        _commentsTotal.Text = Loc.F("Pane.Total", items.Count);
    }

    /// <summary>
    /// Checks in order of priority. A caret with highlights in its group is a Replace, and its text
    /// is the marked words, an arrow, then the inserted text. Otherwise any text box decides the
    /// kind, and a blank box returns a null kind so the entry is skipped. Otherwise the first
    /// member's type decides.
    /// </summary>
    private (string? Kind, string Text) Describe(List<PageAnnotation> members)
    {
        CaretAnnotation? caret = members.OfType<CaretAnnotation>().FirstOrDefault();
        List<HighlightAnnotation> marks = members.OfType<HighlightAnnotation>().ToList();
        if (caret != null && marks.Count > 0)
            return (Loc.T("Kind.Replace"), JoinText(MarkedText(marks), caret.Text));

        TextAnnotation? textBox = members.OfType<TextAnnotation>().FirstOrDefault();
        if (textBox != null)
        {
            string text = ((TextBox)textBox.Visual).Text ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text)) return (null, string.Empty);
            return (Loc.T(members.Count > 1 ? "Kind.Callout" : textBox.Framed ? "Kind.FreeText" : "Kind.Typewriter"), text);
        }

        // The measured-poly case comes before the plain-poly case and matches only when Measure
        // holds a MeasureKind. Highlight text covers every highlight in the group.
        return members[0] switch
        {
            HighlightAnnotation highlight => (Loc.T(highlight.Kind switch
            {
                MarkupKind.Underline => "Kind.Underline",
                MarkupKind.Strikeout => "Kind.StrikeOut",
                MarkupKind.Squiggly => "Kind.Squiggly",
                _ => "Kind.Highlight"
            }), MarkedText(marks)),
            NoteAnnotation note => (Loc.T("Kind.Text"), note.Text),
            InkAnnotation ink => (Loc.T(ink.Marker ? "Kind.Marker" : "Kind.Ink"), string.Empty),
            RectangleAnnotation rectangle => (Loc.T(rectangle.Round ? "Kind.Circle" : "Kind.Square"), string.Empty),
            ArrowAnnotation arrow => (Loc.T(arrow.Head ? "Kind.Arrow" : "Kind.Line"), string.Empty),
            PolyAnnotation { Measure: MeasureKind measure } measured => (Loc.T(measure switch
            {
                MeasureKind.Distance => "Cmd.MeasureDistance",
                MeasureKind.Perimeter => "Cmd.MeasurePerimeter",
                _ => "Cmd.MeasureArea"
            }), measured.MeasureText),
            PolyAnnotation poly => (Loc.T(poly.Closed ? "Kind.Polygon" : "Kind.PolyLine"), string.Empty),
            CaretAnnotation single => (Loc.T("Kind.Caret"), single.Text),
            FileAnnotation file => (Loc.T("Kind.FileAttachment"), file.Name),
            ImageAnnotation image => (Loc.T(image.Label != null ? "Kind.Stamp" : "Kind.Picture"), image.Label ?? string.Empty),
            _ => (null, string.Empty)
        };
    }

    /// <summary>
    /// ("old","new") gives "old → new", ("","new") gives "new" and ("old","") gives "old".
    /// </summary>
    private static string JoinText(string marked, string inserted)
    {
        if (marked.Length == 0) return inserted;
        return inserted.Length == 0 ? marked : marked + " → " + inserted;
    }

    /// <summary>
    /// Gathers the characters whose box centres fall inside each mark's area, using the first
    /// mark's page for all marks. If that page's text is not loaded, it starts loading it and
    /// returns empty. When loading completes, CommentsChanged refreshes the list.
    /// </summary>
    private string MarkedText(List<HighlightAnnotation> marks)
    {
        if (marks.Count == 0) return string.Empty;
        int page = marks[0].Page;
        TextPage? text = LoadedText(page);
        if (text == null)
        {
            LoadTextAsync(page).ContinueWith(_ => Dispatcher.UIThread.Post(CommentsChanged));
            return string.Empty;
        }
        double width = _widthPoints[page];
        double height = _heightPoints[page];
        var builder = new StringBuilder();
        foreach (HighlightAnnotation mark in marks)
        {
            // Text from separate marks is joined with one space.
            if (builder.Length > 0) builder.Append(' ');
            bool inside = false;
            for (int i = 0; i < text.Boxes.Length; i++)
            {
                Rect box = text.Boxes[i];
                // Zero-width boxes add no characters themselves. A whitespace one adds a single
                // space, but only inside a mark and never twice in a row.
                if (box.Width <= 0)
                {
                    if (inside && char.IsWhiteSpace(text.Text[i]) && builder.Length > 0 && builder[builder.Length - 1] != ' ')
                        builder.Append(' ');
                    continue;
                }
                // Boxes are stored as page fractions: X 0.1 and Width 0.02 on a 612-point page
                // give a centre x of 67.32 points.
                var centre = new Point((box.X + box.Width / 2) * width, (box.Y + box.Height / 2) * height);
                inside = mark.Area.Contains(centre);
                if (inside) builder.Append(text.Text[i]);
            }
        }
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Switches to the comment's row in paged mode, then scrolls so the comment sits 60 above the
    /// viewport top, never below offset 0. The annotation is selected only if it still exists and
    /// comments are shown.
    /// </summary>
    private void ShowComment(CommentEntry entry)
    {
        int page = entry.Page;
        if (Paged && _rowOf[page] != _shownRow) ShowRow(_rowOf[page]);
        double top = Math.Max(0, TopOfPage(page) + ScreenOffsetY(page, 0.5, entry.Top) - 60);
        _scroll.Offset = new Vector(_scroll.Offset.X, top);
        UpdateVisiblePages();
        PageAnnotation? annotation = entry.Annotation;
        if (annotation != null && _annotations.Contains(annotation) && CommentsVisible)
        {
            if (Tool is not (AnnotationTool.Pan or AnnotationTool.SelectAnnotations))
                SetTool(_baseTool == AnnotationTool.SelectText ? AnnotationTool.Pan : _baseTool);
            SelectAnnotation(annotation);
        }
    }

    /// <summary>
    /// Every Pdfium call in this view locks this same object, the one PdfiumDocument exposes.
    /// </summary>
    internal static object PdfiumGate => PdfiumDocument.Gate;

    /// <summary>
    /// Reads the whole file synchronously before the view is built.
    /// </summary>
    public PdfDocumentView(string filePath) : this(filePath, File.ReadAllBytes(filePath), null)
    {
    }

    public string FilePath { get; }
    internal byte[] Bytes => _fileBytes;
    internal byte[] SavedBytes { get; set; }
    internal Stack<byte[]> PageHistory { get; }

    /// <summary>
    /// A reference comparison: it reports a change whenever a different array is assigned, even if
    /// the contents are equal.
    /// </summary>
    public bool PagesChanged => _fileBytes != SavedBytes;

    public event EventHandler<string>? PageCommand;

    /// <summary>
    /// Indexes are filtered to valid pages, made distinct and sorted. An empty selection falls back
    /// to the current page.
    /// </summary>
    public IReadOnlyList<int> SelectedPages => _thumbnails.Selection.SelectedIndexes.Where(i => i >= 0 && i < PageCount).Distinct().Order().ToList() is { Count: > 0 } pages
        ? pages : [CurrentPage];

    /// <summary>
    /// Menu items do no page work themselves. They raise PageCommand with a command string for the
    /// host to handle.
    /// </summary>
    private ContextMenu CreateThumbnailMenu()
    {
        MenuItem Item(string key, string command)
        {
            var item = new MenuItem();
            Loc.Bind(item, HeaderedSelectingItemsControl.HeaderProperty, key);
            item.Click += (_, _) => PageCommand?.Invoke(this, command);
            return item;
        }
        return new ContextMenu { ItemsSource = new object[]
        {
            Item("Pages.RotateRight", "rotate-right"), Item("Pages.RotateLeft", "rotate-left"),
            new Separator(),
            Item("Pages.InsertBlank", "insert-blank"), Item("Cmd.Extract", "extract"),
            new Separator(),
            Item("Cmd.Delete", "delete")
        }};
    }

    public int PageCount { get; }
    public int CurrentPage { get; private set; }
    public double Zoom { get; private set; } = 1.0;
    public int ViewRotation => _viewRotation;

    public string? Error { get; private set; }

    // What the desk needs to restore this tab when it comes back.
    public event EventHandler? StateChanged;

    /// <summary>
    /// Requires at least one page, because Math.Clamp throws when PageCount - 1 is below 0. History
    /// is recorded only after start-up, outside a view restore, and when the page actually changes.
    /// </summary>
    public void GoToPage(int index)
    {
        index = Math.Clamp(index, 0, PageCount - 1);
        if (!_restoringView && index != CurrentPage && _started) RememberView();
        if (Paged && _rowOf[index] != _shownRow) ShowRow(_rowOf[index]);
        // Scrolls so the page top sits 8 below the viewport top. The preferred page and offset are
        // kept for later layout passes.
        double top = Math.Max(0, TopOfPage(index) - 8);
        _scroll.Offset = new Vector(_scroll.Offset.X, top);
        _preferredPage = index;
        _preferredOffsetY = _scroll.Offset.Y;
        UpdateVisiblePages();
    }

    /// <summary>
    /// Steps by row, so in a multi-page row it lands on the first page of the next row.
    /// </summary>
    public void NextPage()
    {
        int row = _rowOf[Math.Clamp(CurrentPage, 0, PageCount - 1)];
        if (row + 1 < _rows.Length) GoToPage(_rows[row + 1][0]);
    }

    public void PreviousPage()
    {
        int row = _rowOf[Math.Clamp(CurrentPage, 0, PageCount - 1)];
        if (row > 0) GoToPage(_rows[row - 1][0]);
    }

    public void FirstPage() => GoToPage(0);
    /// <summary>
    /// Lands on the first page of the last row, which may not be the final page.
    /// </summary>
    public void LastPage() => GoToPage(_rows[^1][0]);

    public void ZoomIn() => SetZoom(Zoom * ZoomStep);
    public void ZoomOut() => SetZoom(Zoom / ZoomStep);

    public void SetZoom(double zoom) => SetZoom(zoom, default);

    /// <summary>
    /// Clamps the zoom, ignores changes under 0.0005, relays out the pages, and then scales the
    /// scroll offset around the anchor so the anchored point stays put. With offset 100, anchor 50
    /// and ratio 2, the new offset is (100+50)×2−50 = 250.
    /// </summary>
    private void SetZoom(double zoom, Point anchor)
    {
        zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        if (Math.Abs(zoom - Zoom) < 0.0005) return;
        double ratio = zoom / Zoom;
        Vector oldOffset = _scroll.Offset;
        Zoom = zoom;
        // Clearing the preferred page stops later layout from snapping back to an earlier
        // GoToPage.
        _preferredPage = -1;
        LayoutAllPages();
        // The offset is applied at Loaded priority, after layout has updated the scroll extent, so
        // it is not clamped against the old size.
        Dispatcher.UIThread.Post(() =>
        {
            if (_disposed) return;
            _scroll.Offset = new Vector(Math.Max(0, (oldOffset.X + anchor.X) * ratio - anchor.X),
                                        Math.Max(0, (oldOffset.Y + anchor.Y) * ratio - anchor.Y));
            UpdateVisiblePages();
        }, DispatcherPriority.Loaded);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The zoom is captured once, while _pinchZoom is unset, and each pinch scale multiplies that
    /// fixed base rather than compounding.
    /// </summary>
    private void OnPinch(object? sender, PinchEventArgs e)
    {
        if (_pinchZoom <= 0) _pinchZoom = Zoom;
        SetZoom(_pinchZoom * e.Scale, e.ScaleOrigin);
        e.Handled = true;
    }

    /// <summary>
    /// Zooms so the current page's row fits the viewport width, minus margins, a further 20 and the
    /// row's extra width. The zoom is available divided by the row's width in pixels at zoom 1.
    /// Views narrower than 50 are left unchanged.
    /// </summary>
    public void FitWidth()
    {
        int page = Math.Clamp(CurrentPage, 0, PageCount - 1);
        var (pageWidth, _, extra) = FitSizePoints(_rowOf[page]);
        if (pageWidth <= 0) return;
        double available = _scroll.Bounds.Width - PageMargin * 2 - 20 - extra;
        if (available < 50) return;
        SetZoom(available / (pageWidth * PointsToPixels));
        // Centres the pages once the zoomed width is measured.
        Dispatcher.UIThread.Post(() => { if (!_disposed) _scroll.Offset = new Vector(Math.Max(0, (_scroll.Extent.Width - _scroll.Viewport.Width) / 2), _scroll.Offset.Y); }, DispatcherPriority.Background);
    }

    public void FitPage()
    {
        // Fit the page in view — see both dimensions, so a tall page actually fits on screen.
        int page = Math.Clamp(CurrentPage, 0, PageCount - 1);
        var (width, height, extra) = FitSizePoints(_rowOf[page]);
        double viewWidth = _scroll.Bounds.Width - PageMargin * 2 - 20 - extra;
        double viewHeight = _scroll.Bounds.Height - PageMargin * 2;
        if (viewWidth < 50 || viewHeight < 50 || width <= 0 || height <= 0) return;
        // The smaller of the width and height ratios wins, and the page is brought to the top once
        // the new layout has loaded.
        SetZoom(Math.Min(viewWidth / (width * PointsToPixels), viewHeight / (height * PointsToPixels)));
        Dispatcher.UIThread.Post(() => { if (!_disposed) GoToPage(page); }, DispatcherPriority.Loaded);
    }
}
