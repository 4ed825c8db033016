/*
 * Handles the text and clipboard side of the page viewer: switching page layouts, panning with a
 * held mouse button, reading each page's characters and boxes from the PDF, and turning drags into
 * selections that can be copied, marked up or searched. Character data is read on a background
 * task under PdfiumGate and cached per page in _textLoads as a task, so hit-testing, selection and
 * find share one read per page; synchronous callers use a result only once it has finished. A
 * selection is a page plus a half-open character range [_textStart, _textEnd) with its merged line
 * rectangles in _textLines; ShowTextRange fills these and ClearTextSelection resets them. Page
 * captures render the page's visual at a raised resolution and crop the rendered pixels.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using PdfApp.Localization;
using Path = Avalonia.Controls.Shapes.Path;

namespace PdfApp.Views;

/// <summary>A continuous PDF page viewer.</summary>
public sealed partial class PdfDocumentView : UserControl, IDisposable
{
    public PageLayout Layout { get; private set; } = PageLayout.Continuous;
    public bool CoverAlone { get; private set; } = true;

    /// <summary>
    /// Paged layouts show one row at a time, which is why RevealSelection may have to switch the
    /// shown row before it scrolls.
    /// </summary>
    private bool Paged => Layout is PageLayout.SinglePage or PageLayout.TwoPages;
    private bool TwoUp => Layout is PageLayout.TwoPages or PageLayout.TwoPagesContinuous;

    /// <summary>Switching layouts regroups every sheet into new bands.</summary>
    public void SetLayout(PageLayout layout, bool coverAlone)
    {
        // Returning here skips the rebuild and the StateChanged event when nothing would change.
        if (layout == Layout && coverAlone == CoverAlone)
        {
            return;
        }
        // The page is taken before BuildRows regroups the sheets and is clamped, so a CurrentPage
        // outside the document still lands on a real page.
        var page = Math.Clamp(CurrentPage, 0, PageCount - 1);
        Layout = layout;
        CoverAlone = coverAlone;
        BuildRows();
        // The jump is deferred to Loaded priority so it runs after the rebuilt rows are laid out;
        // the disposed check covers the control being torn down in between.
        Dispatcher.UIThread.Post(() =>
        {
            if (!_disposed)
            {
                GoToPage(page);
            }
        }, DispatcherPriority.Loaded);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnPanPressed(object? sender, PointerPressedEventArgs e)
    {
        if (Tool != AnnotationTool.Pan || e.Pointer.Type == PointerType.Touch)
        {
            return; // touch already scrolls; hand panning is for a mouse
        }
        // Positions are taken relative to the scroll viewer, not the content, because the content
        // itself moves under the pointer while panning.
        var pointer = e.GetCurrentPoint(_scroll);
        if (!pointer.Properties.IsLeftButtonPressed)
        {
            return;
        }
        // The press point and the starting offset are kept so each move sets the offset from them
        // instead of adding up small steps.
        _panning = true;
        _panStart = pointer.Position;
        _panOffset = _scroll.Offset;
        // Capturing the pointer keeps moves and the release coming here even when the pointer
        // leaves the viewer.
        e.Pointer.Capture(_scroll);
        e.Handled = true;
    }

    private void OnPanMoved(object? sender, PointerEventArgs e)
    {
        if (!_panning)
        {
            return;
        }
        // Offset = start offset minus drag distance, so content follows the hand: starting at
        // offset Y 400 and dragging down 50 gives Y 350.
        var delta = e.GetPosition(_scroll) - _panStart;
        // clamping to the extent is left to the scroll viewer, which tightens the
        // offset when the content shrinks under a hand pan
        _scroll.Offset = new Vector(Math.Max(0, _panOffset.X - delta.X), Math.Max(0, _panOffset.Y - delta.Y));
        e.Handled = true;
    }

    private void OnPanReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_panning)
        {
            return;
        }
        _panning = false;
        // Releasing capture hands the pointer back to normal hit-testing.
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    /// <summary>
    /// The first call for a page starts ReadText on the thread pool; later calls get the same task,
    /// whatever it ended with, so a page is read at most once.
    /// </summary>
    private Task<TextPage?> LoadTextAsync(int page) =>
        _textLoads.TryGetValue(page, out var load)
            ? load
            : _textLoads[page] = Task.Run(() => ReadText(page));

    /// <summary>
    /// Never waits: null until the page's task has completed successfully.
    /// </summary>
    private TextPage? LoadedText(int page) =>
        _textLoads.TryGetValue(page, out var load) && load.IsCompletedSuccessfully ? load.Result : null;

    private TextPage? ReadText(int page)
    {
        // The check sits inside the lock, so a read queued behind disposal returns null instead of
        // touching the document.
        lock (PdfiumGate)
        {
            if (_disposed)
            {
                return null;
            }
            // One reader is created lazily at TextScale and reused for every page.
            _textReader ??= DocLib.Instance.GetDocReader(_fileBytes, new PageDimensions(TextScale));
            using var reader = _textReader.GetPageReader(page);
            double width = reader.GetPageWidth(), height = reader.GetPageHeight();
            // A page without a positive size yields an empty TextPage rather than dividing by zero
            // below.
            if (width <= 0 || height <= 0)
            {
                return new TextPage(string.Empty, []);
            }
            var characters = reader.GetCharacters().ToList();
            var text = new char[characters.Count];
            var boxes = new Rect[characters.Count];
            for (var i = 0; i < characters.Count; i++)
            {
                var character = characters[i];
                text[i] = character.Char;
                var box = character.Box;
                // Edges are ordered with Min/Max since either pair may come reversed, then stored
                // as fractions of the page: left 60 and right 90 on a 600-wide page give X 0.1,
                // width 0.05.
                double left = Math.Min(box.Left, box.Right), right = Math.Max(box.Left, box.Right);
                double top = Math.Min(box.Top, box.Bottom), bottom = Math.Max(box.Top, box.Bottom);
                // A zero-area box becomes default, width 0; every consumer below skips boxes with
                // Width <= 0.
                boxes[i] = right > left && bottom > top
                    ? new Rect(left / width, top / height, (right - left) / width, (bottom - top) / height)
                    : default; // control characters carry no geometry
            }
            return new TextPage(new string(text), boxes);
        }
    }

    private void PrefetchVisibleText()
    {
        // Only the visible pages, clamped to the document, are requested ahead of use.
        for (var page = Math.Max(0, _firstVisible); page <= Math.Min(PageCount - 1, _lastVisible); page++)
        {
            _ = LoadTextAsync(page);
        }
    }

    private async void BeginTextSelection(int page, Point point)
    {
        // Any previous selection goes first, so its highlight does not linger while this page's
        // text loads.
        ClearTextSelection();
        _selectingText = true;
        _textDragPage = page;
        _textPress = _textLast = point;
        // Once the text arrives the selection is drawn to _textLast, the latest drag point; the
        // page check drops the result if a selection has since started on another page.
        if (await LoadTextAsync(page) is not null && _textDragPage == page && !_disposed)
        {
            UpdateTextSelection(page, _textLast);
        }
    }

    private void UpdateTextSelection(int page, Point point)
    {
        // A drag that wanders onto another page does not change the selection.
        if (page != _textDragPage)
        {
            return;
        }
        // The point is stored even when the text is not ready, so BeginTextSelection can apply it
        // later.
        _textLast = point;
        if (LoadedText(page) is not { } text)
        {
            return;
        }
        // Less than 2 points of combined X and Y movement counts as a click, which clears the
        // selection.
        if (Math.Abs(point.X - _textPress.X) + Math.Abs(point.Y - _textPress.Y) < 2)
        {
            ClearTextSelection();
            return;
        }
        // Both ends become character split positions and are ordered, so dragging backwards
        // selects the same range as forwards.
        int first = Boundary(text, ToFraction(page, _textPress)), last = Boundary(text, ToFraction(page, point));
        ShowTextRange(page, Math.Min(first, last), Math.Max(first, last));
    }

    private bool StartsOnText(int page, Point point)
    {
        if (LoadedText(page) is not { } text)
        {
            // Starts the read so a later press can be hit-tested.
            LoadTextAsync(page);
            return true; // hold back drag handling until the glyphs can be hit-tested
        }
        // Boxes are fractions of the page, so they are scaled back to page points to compare with
        // the press point.
        double width = _widthPoints[page], height = _heightPoints[page];
        // The target reaches further along a line than across it.
        var inset = LineDirection(text).Vertical ? new Thickness(3.0, 12.0) : new Thickness(12.0, 3.0);
        foreach (var box in text.Boxes)
        {
            if (box.Width <= 0)
            {
                continue;
            }
            var target = new Rect(box.X * width, box.Y * height, box.Width * width, box.Height * height);
            if (target.Inflate(inset).Contains(point))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Divides by the page size in points, putting the point in the same fractional space as the
    /// glyph boxes.
    /// </summary>
    private Point ToFraction(int page, Point point) => new(point.X / _widthPoints[page], point.Y / _heightPoints[page]);

    /// <summary>
    /// Split point nearest the position: dragging over the later half of a
    /// character means that character is included. The target is the glyph
    /// stretched along its line.
    /// </summary>
    private static int Boundary(TextPage text, Point point)
    {
        // -1 marks that no glyph with geometry has been seen yet.
        int nearest = -1;
        double best = double.MaxValue;
        var flow = LineDirection(text);
        for (int i = 0; i < text.Boxes.Length; i++)
        {
            var glyph = text.Boxes[i];
            if (glyph.Width <= 0)
            {
                continue;
            }
            // The band gives short glyphs such as a period the full thickness of their line, so
            // the cursor level with a line can still pick them.
            var band = LineBand(text, i, flow.Vertical);
            // across is the horizontal gap to the band and along the vertical gap, each 0 when the
            // point is inside that span.
            double across = point.X < band.Left ? band.Left - point.X : point.X > band.Right ? point.X - band.Right : 0;
            double along = point.Y < band.Top ? band.Top - point.Y : point.Y > band.Bottom ? point.Y - band.Bottom : 0;
            // The line's own direction counts first: merely lying beside a vertical
            // line does not make a glyph the one the cursor is selecting.
            double d = flow.Vertical ? along + across * 4 : across + along * 4;
            if (d < best)
            {
                best = d;
                nearest = i;
            }
        }
        if (nearest < 0)
        {
            return 0;
        }
        var chosen = text.Boxes[nearest];
        if (flow.Vertical)
        {
            // Reading downwards, a point in the lower half of the glyph gives true != true =
            // false, so nearest + 1 includes the glyph; reading upwards the same point excludes
            // it.
            return point.Y > chosen.Top + chosen.Height / 2 != flow.Down > 0 ? nearest : nearest + 1;
        }
        // On a right-to-left line the reading half of a glyph is its left, so the
        // split point flips with the script.
        return point.X > chosen.Left + chosen.Width / 2 == IsRightToLeft(text.Text[nearest]) ? nearest : nearest + 1;
    }

    /// <summary>Stretches the glyph over its close neighbors on the same line.</summary>
    private static Rect LineBand(TextPage text, int index, bool vertical)
    {
        var glyph = text.Boxes[index];
        // Vertical lines widen in X and horizontal lines in Y, so the band covers the line's
        // thickness, not its length.
        double start = vertical ? glyph.Left : glyph.Top;
        double end = vertical ? glyph.Right : glyph.Bottom;
        double size = Math.Max(glyph.Width, glyph.Height);
        // Only up to two glyphs on either side in reading order are considered.
        for (int i = Math.Max(0, index - 2); i <= Math.Min(text.Boxes.Length - 1, index + 2); i++)
        {
            if (i == index)
            {
                continue;
            }
            var other = text.Boxes[i];
            // A neighbor whose center is more than three glyph sizes away is left out as belonging
            // to another line: size 0.02 and centers 0.07 apart are skipped because 0.07 > 0.06.
            if (other.Width <= 0 || Math.Abs(other.Center.X - glyph.Center.X) + Math.Abs(other.Center.Y - glyph.Center.Y) > 3 * Math.Max(size, Math.Max(other.Width, other.Height)))
            {
                continue;
            }
            start = Math.Min(start, vertical ? other.Left : other.Top);
            end = Math.Max(end, vertical ? other.Right : other.Bottom);
        }
        return vertical
            ? new Rect(start, glyph.Top, end - start, glyph.Height)
            : new Rect(glyph.Left, start, glyph.Width, end - start);
    }

    /// <summary>
    /// The direction the neighboring glyphs march in, and from which end, judged
    /// by the steps between the centers of consecutive glyphs.
    /// </summary>
    private static (bool Vertical, int Down) LineDirection(TextPage text)
    {
        // One direction is decided for the whole page from the sum of all short steps between
        // consecutive glyphs.
        double across = 0, along = 0, signedAlong = 0;
        for (int i = 1; i < text.Boxes.Length; i++)
        {
            var previous = text.Boxes[i - 1];
            var glyph = text.Boxes[i];
            if (previous.Width <= 0 || glyph.Width <= 0)
            {
                continue;
            }
            double dx = glyph.Center.X - previous.Center.X, dy = glyph.Center.Y - previous.Center.Y;
            double size = Math.Max(Math.Max(previous.Width, previous.Height), Math.Max(glyph.Width, glyph.Height));
            // Steps longer than three glyph sizes are line breaks or jumps between blocks and
            // would swamp the sum.
            if (Math.Abs(dx) + Math.Abs(dy) > 3 * size)
            {
                continue;
            }
            across += Math.Abs(dx);
            along += Math.Abs(dy);
            signedAlong += dy;
        }
        // Text counts as vertical only when vertical movement exceeds twice the horizontal; Down
        // is the sign of the net vertical step, and horizontal text always reports 1.
        return along <= across * 2 ? (false, 1) : (true, signedAlong >= 0 ? 1 : -1);
    }

    /// <summary>Hebrew and Arabic blocks, presentation forms included.</summary>
    private static bool IsRightToLeft(char c) =>
        c is >= (char)0x0590 and <= (char)0x08FF or >= (char)0xFB1D and <= (char)0xFDFF or >= (char)0xFE70 and <= (char)0xFEFF;

    private void ShowTextRange(int page, int start, int end)
    {
        // The previous highlight is removed first, so at most one selection path exists.
        RemoveTextSelectionVisual();
        _textPage = page;
        _textStart = start;
        _textEnd = end;
        _textLines = [];
        // An empty range or unloaded text leaves no selection, yet StateChanged still fires so
        // listeners see it gone.
        if (end <= start || LoadedText(page) is not { } text)
        {
            _textPage = -1;
            StateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        // The rectangles are kept in _textLines, which MarkSelection and RevealSelection reuse.
        _textLines = LineRects(page, text, start, end);
        var group = new GeometryGroup();
        foreach (var line in _textLines)
        {
            // slightly taller than the line, so neighboring lines still show a trace
            group.Children.Add(new RectangleGeometry(line.Inflate(new Thickness(0.5, 1.0))));
        }
        _textSelectionPath = new Path
        {
            Data = group,
            Fill = _markingText == MarkupKind.Highlight
                ? Translucent(ColorFor(AnnotationTool.Highlight), 110) // translucent so the glyphs show through
                : TextSelectionBrush,
            IsHitTestVisible = false,
        };
        // Behind markups, so a highlight already on the page is not painted over.
        _overlays[page].Children.Insert(0, _textSelectionPath);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>One rectangle per line of the range, in page points, in order.</summary>
    private List<Rect> LineRects(int page, TextPage text, int start, int end)
    {
        var lines = new List<Rect>();
        double width = _widthPoints[page], height = _heightPoints[page];
        Rect? current = null;
        // The range is clamped to the boxes, so a range past the end of the page text is cut
        // short.
        for (var i = Math.Max(0, start); i < Math.Min(end, text.Boxes.Length); i++)
        {
            var box = text.Boxes[i];
            if (box.Width <= 0)
            {
                continue;
            }
            var glyph = new Rect(box.X * width, box.Y * height, box.Width * width, box.Height * height);
            // A glyph overlapping the current line vertically widens it; otherwise the line is
            // finished and a new one starts.
            if (current is { } line && OnSameLine(line, glyph))
            {
                current = line.Union(glyph);
                continue;
            }
            if (current is { } finished)
            {
                lines.Add(finished);
            }
            current = glyph;
        }
        if (current is { } last)
        {
            lines.Add(last);
        }
        return lines;
    }

    /// <summary>
    /// Same line when the vertical overlap is more than half the shorter height: tops 0 and 6 with
    /// heights 10 overlap by 4, not more than 5, so they are different lines.
    /// </summary>
    private static bool OnSameLine(Rect a, Rect b) =>
        Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top) > 0.5 * Math.Min(a.Height, b.Height);

    private void RemoveTextSelectionVisual()
    {
        // The path is removed from whichever canvas holds it, which need not be the current page's
        // overlay.
        if (_textSelectionPath is not null)
        {
            (_textSelectionPath.Parent as Canvas)?.Children.Remove(_textSelectionPath);
        }
        _textSelectionPath = null;
    }

    public void ClearTextSelection()
    {
        // Read before the reset so StateChanged fires only when a selection actually went away.
        bool hadSelection = HasTextSelection;
        RemoveTextSelectionVisual();
        _textPage = -1;
        _textStart = _textEnd = 0;
        _textLines = [];
        if (hadSelection)
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The selected text, in order.
    /// </summary>
    public string SelectedText => HasTextSelection && LoadedText(_textPage) is { } text
        ? new string(text.Text[_textStart..Math.Min(_textEnd, text.Text.Length)]
            .Where(c => c is '\t' or '\n' or '\r' || !char.IsControl(c)).ToArray()).Trim()
        : string.Empty;

    /// <summary>False when there is nothing to copy or no clipboard.</summary>
    public async Task<bool> CopySelectionAsync()
    {
        string text = SelectedText;
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        // Nothing to copy or no clipboard is the only case reported as false.
        if (text.Length == 0 || clipboard is null)
        {
            return false;
        }
        if (RefusedBy(PdfRights.Copy))
        {
            return true; // the selection still copies nothing, but the message explains why
        }
        await clipboard.SetTextAsync(text);
        // The message reports the character count that went to the clipboard.
        Message?.Invoke(this, Loc.F("Msg.Copied", text.Length));
        return true;
    }

    public void HighlightSelection() => MarkSelection(MarkupKind.Highlight);

    /// <summary>Marks the current selection with the chosen markup kind.</summary>
    public void MarkSelection(MarkupKind kind) => MarkSelection(kind, ColorFor(MarkupTool(kind)));

    // The group ties the lines of one dragged selection together.
    private List<HighlightAnnotation> MarkSelection(MarkupKind kind, Color color, object? group = null)
    {
        var added = new List<HighlightAnnotation>();
        if (!HasTextSelection)
        {
            return added;
        }
        int page = _textPage;
        // A caller's group is kept; otherwise a multi-line selection gets a fresh shared object
        // and a single line gets none.
        group ??= _textLines.Count > 1 ? new object() : null;
        foreach (var line in _textLines)
        {
            // the painted line is taller than its box, so the marker grows to match
            var area = line.Inflate(new Thickness(0.5, 1.0));
            var markup = new HighlightAnnotation { Page = page, Kind = kind, Area = area, Group = group, Color = color };
            markup.Visual = MarkupVisual(kind, color);
            Add(markup, record: true);
            added.Add(markup);
        }
        // The selection is cleared only after every line has been added, since the loop reads
        // _textLines.
        ClearTextSelection();
        MarkChanged();
        return added;
    }

    private ContextMenu CreateTextMenu(int page)
    {
        var copy = new MenuItem { InputGesture = new KeyGesture(Key.C, KeyModifiers.Control) };
        Loc.Bind(copy, HeaderedSelectingItemsControl.HeaderProperty, "Cmd.Copy");
        copy.Click += async (_, _) => await CopySelectionAsync();

        var addLink = new MenuItem();
        Loc.Bind(addLink, HeaderedSelectingItemsControl.HeaderProperty, "Cmd.AddLink");
        addLink.Click += (_, _) =>
        {
            // The selection may have gone between opening the menu and clicking.
            if (HasTextSelection && _textLines.Count > 0)
                LinkSelection();
        };

        var menu = new ContextMenu
        {
            ItemsSource = new[]
            {
                copy,
                Mark("Cmd.Highlight", MarkupKind.Highlight),
                Mark("Cmd.Underline", MarkupKind.Underline),
                Mark("Cmd.Strikeout", MarkupKind.Strikeout),
                addLink,
            },
        };
        // Enabled states are recomputed at each opening because rights and the selection can
        // change between uses; Copy depends on the copy right, all other items on the change
        // right.
        menu.Opening += (_, _) =>
        {
            bool canMark = !RefusedBy(PdfRights.Change);
            bool canCopy = !RefusedBy(PdfRights.Copy);
            foreach (var item in menu.ItemsSource!.OfType<MenuItem>())
            {
                if (item != copy)
                {
                    item.IsEnabled = canMark && HasTextSelection;
                }
                else
                {
                    item.IsEnabled = canCopy && HasTextSelection;
                }
            }
        };
        return menu;

        // Each markup item marks the selection in that kind's current tool color.
        MenuItem Mark(string header, MarkupKind kind)
        {
            var item = new MenuItem();
            Loc.Bind(item, HeaderedSelectingItemsControl.HeaderProperty, header);
            item.Click += (_, _) => MarkSelection(kind, ColorFor(MarkupTool(kind)));
            return item;
        }
    }

    /// <summary>Finds the next match, scrolling to it. Backwards when asked; wraps once.</summary>
    public async Task<(FindOutcome Outcome, int Page)> FindAsync(string query, bool backwards)
    {
        query = query.Trim();
        if (query.Length == 0)
        {
            return (FindOutcome.NotFound, -1);
        }
        // Pressing Enter again continues after the match shown, otherwise from the
        // page being read, so the first search does not jump around the document.
        bool resume = _findPage >= 0 && string.Equals(query, _findQuery, StringComparison.CurrentCultureIgnoreCase);
        _findQuery = query;
        int scanned = 0;
        // from = -1 forward or int.MaxValue backward accepts any match on the page; when resuming,
        // from is the last hit, so the search moves strictly past it.
        int page = resume ? _findPage : Math.Clamp(CurrentPage, 0, PageCount - 1);
        int from = resume ? _findIndex : (backwards ? int.MaxValue : -1);
        bool wrapped = false;
        // PageCount + 1 passes revisit the starting page after wrapping, catching matches before
        // the start point: with 3 pages from page 1 the order is 1, 2, 0, 1.
        while (scanned++ <= PageCount)
        {
            var text = await LoadTextAsync(page);
            // The view may have been disposed while the text was loading.
            if (_disposed)
            {
                return (FindOutcome.NotFound, -1);
            }
            if (text is not null)
            {
                int hit = backwards
                    ? Matches(text.Search, query).LastOrDefault(m => m < from, -1)
                    : Matches(text.Search, query).FirstOrDefault(m => m > from, -1);
                if (hit >= 0)
                {
                    _findPage = page;
                    _findIndex = hit;
                    // The hit becomes the selection, from its index through the query's length.
                    ShowTextRange(page, hit, hit + query.Length);
                    RevealSelection();
                    return (wrapped ? FindOutcome.Wrapped : FindOutcome.Found, page);
                }
            }
            page += backwards ? -1 : 1;
            // Stepping past either end wraps to the other end and marks the result as wrapped.
            if (page < 0 || page >= PageCount)
            {
                page = backwards ? PageCount - 1 : 0;
                wrapped = true;
            }
            // Pages after the first are searched from their start, or from their end when going
            // backwards.
            from = backwards ? int.MaxValue : -1;
        }
        // Clearing the resume point makes the next search start from the current page.
        _findPage = -1;
        return (FindOutcome.NotFound, -1);
    }

    private static IEnumerable<int> Matches(string text, string query)
    {
        var index = text.IndexOf(query, StringComparison.CurrentCultureIgnoreCase);
        while (index >= 0)
        {
            yield return index;
            // Searching resumes one character after each match, so overlapping matches count: "aa"
            // in "aaa" yields 0 and 1.
            index = index + 1 < text.Length ? text.IndexOf(query, index + 1, StringComparison.CurrentCultureIgnoreCase) : -1;
        }
    }

    /// <summary>Moves the view so the selection sits a third of the way down.</summary>
    private void RevealSelection()
    {
        if (!HasTextSelection || _textLines.Count == 0)
        {
            return;
        }
        int page = _textPage;
        var line = _textLines[0];
        // The center of the first line is taken as a fraction of the page to place the page's
        // first selected line on screen.
        double xFraction = (line.X + line.Width / 2) / _widthPoints[page];
        double yFraction = (line.Y + line.Height / 2) / _heightPoints[page];
        // In a paged layout the row holding the page is shown first, so the page is on screen
        // before its position is measured.
        if (Paged && _rowOf[page] != _shownRow) ShowRow(_rowOf[page]);
        double target = TopOfPage(page) + ScreenOffsetY(page, xFraction, yFraction) - _scroll.Viewport.Height / 3;
        // Clamped at 0 so a selection near the top of the document does not ask for a negative
        // offset.
        _scroll.Offset = new Vector(_scroll.Offset.X, Math.Max(0, target));
        UpdateVisiblePages();
    }

    private void BeginCapture(int page, Point point)
    {
        _capturing = true;
        _capturePage = page;
        _captureStart = point;
        // The area starts empty at the press point and grows as the pointer moves.
        _captureArea = new Rect(point, point);
        (_captureFrame.Parent as Canvas)?.Children.Remove(_captureFrame);
        _overlays[page].Children.Add(_captureFrame);
        UpdateCaptureFrame();
    }

    private void UpdateCapture(int page, Point point)
    {
        if (page != _capturePage)
        {
            return;
        }
        // Normalize keeps width and height positive when the drag goes up or to the left.
        _captureArea = new Rect(_captureStart, point).Normalize();
        UpdateCaptureFrame();
    }

    private void UpdateCaptureFrame()
    {
        Canvas.SetLeft(_captureFrame, _captureArea.X);
        Canvas.SetTop(_captureFrame, _captureArea.Y);
        _captureFrame.Width = _captureArea.Width;
        _captureFrame.Height = _captureArea.Height;
    }

    public async Task CopyPageAsync()
    {
        if (RefusedBy(PdfRights.Copy))
        {
            return;
        }
        int page = Math.Clamp(CurrentPage, 0, PageCount - 1);
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        // The area is the whole page in page points.
        var image = RenderArea(page, new Rect(0, 0, _widthPoints[page], _heightPoints[page]));
        if (clipboard is null || image is null)
        {
            Message?.Invoke(this, Loc.T("Msg.CaptureFailed"));
            return;
        }
        await clipboard.SetBitmapAsync(image);
        Message?.Invoke(this, Loc.F("Msg.PageCopied", page + 1));
    }

    /// <summary>Places an image from the clipboard, when there is one.</summary>
    public async Task<bool> PastePictureAsync()
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            return false;
        }
        var image = await clipboard.TryGetBitmapAsync();
        if (image is null)
        {
            return false;
        }
        BeginSignature(image);
        return true;
    }

    /// <summary>Rasterizes an area of the page at capture resolution.</summary>
    private WriteableBitmap? RenderArea(int page, Rect area)
    {
        if (_papers[page].Child is not { } sheet || _boxWidth[page] <= 0)
        {
            return null;
        }
        // Screen size of the page box per point; scale raises this to at least
        // CapturePixelsPerPoint and never below 1, so captures are never smaller than on screen.
        double pagePixelsPerDip = _boxWidth[page] / _widthPoints[page];
        double scale = Math.Max(1.0, CapturePixelsPerPoint / pagePixelsPerDip);
        var size = new PixelSize(
            Math.Max(1, (int)Math.Ceiling(_boxWidth[page] * scale)),
            Math.Max(1, (int)Math.Ceiling(_boxHeight[page] * scale)));
        // At 96 * scale DPI the sheet's size in dips fills the pixel size: a 612-dip box at scale
        // 2 renders 1224 pixels at 192 DPI.
        using var target = new RenderTargetBitmap(size, new Vector(96 * scale, 96 * scale));
        target.Render(sheet);

        double factor = pagePixelsPerDip * scale;
        // The area in points becomes pixels through factor, then is clamped so the crop stays
        // inside the bitmap and is at least 1 pixel each way.
        int x = Math.Clamp((int)Math.Floor(area.X * factor), 0, size.Width - 1);
        int y = Math.Clamp((int)Math.Floor(area.Y * factor), 0, size.Height - 1);
        int width = Math.Clamp((int)Math.Ceiling(area.Width * factor), 1, size.Width - x);
        int height = Math.Clamp((int)Math.Ceiling(area.Height * factor), 1, size.Height - y);
        return Crop(target, new PixelRect(x, y, width, height));
    }

    private static WriteableBitmap Crop(Bitmap source, PixelRect rect)
    {
        using var encoded = new MemoryStream();
        // The render is saved as PNG and decoded into a WriteableBitmap so its pixels can be
        // locked and read.
        source.Save(encoded, PngBitmapEncoderOptions.Default);
        encoded.Position = 0;
        using var full = WriteableBitmap.Decode(encoded);
        using var sourceData = full.Lock();
        var result = new WriteableBitmap(rect.Size, new Vector(96, 96), sourceData.Format, full.AlphaFormat.GetValueOrDefault());
        using var destinationData = result.Lock();
        var row = new byte[rect.Width * 4];
        // Rows are copied one at a time through a buffer at 4 bytes per pixel, since the two
        // bitmaps may use different row strides.
        for (int rowIndex = 0; rowIndex < rect.Height; rowIndex++)
        {
            Marshal.Copy(sourceData.Address + (rect.Y + rowIndex) * sourceData.RowBytes + rect.X * 4, row, 0, row.Length);
            Marshal.Copy(row, 0, destinationData.Address + rowIndex * destinationData.RowBytes, row.Length);
        }
        return result;
    }
}
