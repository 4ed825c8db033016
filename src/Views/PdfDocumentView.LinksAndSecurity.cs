using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Docnet.Core;
using Docnet.Core.Models;
using PdfApp.Localization;

namespace PdfApp.Views;

public sealed partial class PdfDocumentView : UserControl, IDisposable
{
    /// <summary>
    /// A selected address becomes its links: one per line of the selection, all in one group so that a single
    /// edit — changing the address, opening it, clicking its target — reaches every line of a selection that
    /// wraps, not just the one that happened to be clicked.
    /// </summary>
    public void LinkSelection()
    {
        if (_textPage < 0 || _textLines.Count == 0)
            return;
        var page = _textPage;
        object group = _textLines.Count > 1 ? new object() : null;
        var links = _textLines.Select(line => NewLink(page, line.Inflate(new Thickness(0.5, 1.0)), group)).ToList();
        var text = LoadedText(page);
        if (text is not null && _textEnd > _textStart)
        {
            var raw = text.Text[_textStart..Math.Min(_textEnd, text.Text.Length)].Trim();
            var guess = LinkAddress.Normalize(raw);
            if (guess is not null && AddressPattern.IsMatch(raw))
                foreach (var link in links)
                {
                    link.Uri = guess;
                    UpdateLinkTip(link);
                }
        }
        ClearTextSelection();
        SetTool(_baseTool);
        MarkChanged();
        EditLink(links[0], isNew: true);   // asks where it goes before anything is saved
    }

    /// <summary>Where a link points: a web address or a page of this document.</summary>
    void EditLink(LinkAnnotation link, bool isNew = false)
    {
        if (_disposed || !_annotations.Contains(link))
            return;
        var members = Members(link).OfType<LinkAnnotation>().ToList();
        var toWeb = new RadioButton { GroupName = "LinkTarget", IsChecked = link.TargetPage < 0 };
        Loc.Bind(toWeb, ContentControl.ContentProperty, "Link.Web");
        var address = new TextBox { Text = link.Uri, PlaceholderText = "https://", Width = 260 };
        var toPage = new RadioButton { GroupName = "LinkTarget", IsChecked = link.TargetPage >= 0 };
        Loc.Bind(toPage, ContentControl.ContentProperty, "Link.Page");
        var pageBox = new NumericUpDown
        {
            Minimum = 1,
            Maximum = PageCount,
            Value = link.TargetPage >= 0 ? link.TargetPage + 1 : Math.Min(PageCount, CurrentPage + 1),
            Increment = 1,
            FormatString = "0",
            Width = 110,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var problem = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(0xC4, 0x24, 0x1C)),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 260,
            IsVisible = false
        };
        var ok = new Button { MinWidth = 72, HorizontalContentAlignment = HorizontalAlignment.Center };
        Loc.Bind(ok, ContentControl.ContentProperty, "Dlg.OK");
        var cancel = new Button { MinWidth = 72, HorizontalContentAlignment = HorizontalAlignment.Center };
        Loc.Bind(cancel, ContentControl.ContentProperty, "Dlg.Cancel");
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 6, 0, 0),
            Children = { ok, cancel }
        };
        var panel = new StackPanel
        {
            Spacing = 6,
            Children = { toWeb, address, toPage, pageBox, problem, buttons }
        };
        // Choosing a target: typing a web address implies the first; moving anything to the other implies it.
        address.GotFocus += (_, _) => toWeb.IsChecked = true;
        pageBox.GotFocus += (_, _) => toPage.IsChecked = true;
        toWeb.IsCheckedChanged += (_, _) => { if (toWeb.IsChecked == true && address.Text is not null) address.Text = LinkAddress.Normalize(address.Text) ?? address.Text; };
        toPage.IsCheckedChanged += (_, _) =>
        {
            if (toPage.IsChecked == true)
                Dispatcher.UIThread.Post(() => pageBox.Focus(), DispatcherPriority.Input);
        };
        var flyout = new Flyout { Content = panel, Placement = PlacementMode.BottomEdgeAlignedLeft };
        bool accepted = false;
        ok.Click += (_, _) =>
        {
            string url = null;
            if (toWeb.IsChecked == true)
            {
                url = LinkAddress.Normalize(address.Text);
                if (url is null && !string.IsNullOrWhiteSpace(address.Text))
                {
                    problem.Text = Loc.T("Link.BadAddress");
                    problem.IsVisible = true;
                    return;
                }
            }
            accepted = true;
            flyout.Hide();
            foreach (var member in members)
                if (url is not null)
                {
                    member.Uri = url;
                    member.TargetPage = -1;
                }
                else
                {
                    member.Uri = null;
                    // Clamped to the document like every other page number.
                    member.TargetPage = Math.Min(PageCount, (int)(pageBox.Value ?? 1)) - 1;
                }
            MarkChanged();
        };
        cancel.Click += (_, _) => flyout.Hide();
        address.KeyDown += (_, e) => { if (e.Key == Key.Enter) ok.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };
        flyout.Opened += (_, _) =>
        {
            var answer = toWeb.IsChecked == true ? (Control)address : pageBox;
            answer.Focus();
            // The panel is a few milliseconds behind the flyout, which focuses its first button instead; move once.
            Dispatcher.UIThread.Post(() => answer.Focus(), DispatcherPriority.Input);
        };
        flyout.Closed += (_, _) =>
        {
            // A new link whose target was never confirmed is removed again.
            if (isNew && !accepted && !_disposed)
                RemoveLinks(members);
        };
        flyout.ShowAt(link.Visual);
    }

    /// <summary>
    /// Finds the web addresses in the text of every page and turns each one into a link to itself.
    /// Returns how many addresses were linked.
    /// </summary>
    public async Task<int> FindWebAddressesAsync()
    {
        var found = 0;
        for (int page = 0; page < PageCount; page++)
        {
            var text = await LoadTextAsync(page);
            if (_disposed)
                return found;
            if (text is null || text.Text.Length == 0)
                continue;
            await EnsurePageSizeAsync(page);
            await LoadFileLinksAsync(page);
            foreach (Match match in AddressPattern.Matches(text.Search))
            {
                var raw = match.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}', '\'', '"');
                var address = LinkAddress.Normalize(raw);
                if (address is null)
                    continue;
                // The link covers only the characters of the address, without trailing punctuation.
                var rects = LineRects(page, text, match.Index, match.Index + raw.Length);
                if (rects.Count == 0)
                    continue;
                // An address already covered by a link is not linked a second time.
                if (rects.Any(line => IsLinkAlready(page, line)))
                    continue;
                object group = rects.Count > 1 ? new object() : null;
                foreach (var rect in rects)
                {
                    var link = NewLink(page, rect.Inflate(new Thickness(0.5, 1.0)), group);
                    link.Uri = address;
                    UpdateLinkTip(link);
                }
                found++;
            }
        }
        if (found > 0)
            MarkChanged();
        return found;
    }

    /// <summary>True when a link already there, or one of the PDF's own links, covers most of <paramref name="area"/>.</summary>
    bool IsLinkAlready(int page, Rect area)
    {
        if (_annotations.OfType<LinkAnnotation>().Any(a => a.Page == page && a.Area.Intersect(area) is var i && i.Width * i.Height > 0.8 * area.Width * area.Height))
            return true;
        // The PDF's own links, by their rectangle on the page.
        var width = _widthPoints[page];
        var height = _heightPoints[page];
        return _fileLinks?[page]?.Any(f =>
        {
            var display = new Rect(f.Link.X * width, f.Link.Y * height, f.Link.Width * width, f.Link.Height * height);
            return display.Intersect(area) is var i && i.Width * i.Height > 0.8 * area.Width * area.Height;
        }) == true;
    }

    /// <summary>Reads one page's true size off the UI thread and lays the page out again when it differs.</summary>
    async Task EnsurePageSizeAsync(int page)
    {
        if (_renderedFactor[page] != 0)
            return;
        var sizes = await Task.Run(() =>
        {
            lock (PdfiumGate)
            {
                if (_disposed)
                    return default;
                _renderer ??= new PdfiumDocument(_renderBytes);
                return _renderer.PageSize(page);
            }
        });
        if (_disposed || sizes.Width <= 0 || sizes.Height <= 0)
            return;
        if (Math.Abs(sizes.Width - _widthPoints[page]) > 0.5 || Math.Abs(sizes.Height - _heightPoints[page]) > 0.5)
        {
            _widthPoints[page] = sizes.Width;
            _heightPoints[page] = sizes.Height;
            LayoutPage(page, GetRenderScaling());
        }
    }

    /// <summary>Fired when the user has rearranged the thumbnails. (selected pages, insertion index)</summary>
    public event EventHandler<(IReadOnlyList<int> Pages, int InsertAt)> PagesDropped;
    /// <summary>Asked for crop marks: (page index, the mark, in PDF points).</summary>
    public event EventHandler<(int Page, Rect Area)> CropRequested;
    /// <summary>Asked to place the signature (page index, mark in PDF points, mark in on-screen points).</summary>
    public event EventHandler<(int Page, Rect Area, Size ViewSize)> SignAreaRequested;

    void SetUpThumbnailDragging()
    {
        _thumbnails.AddHandler(InputElement.PointerPressedEvent, OnThumbnailPressed,
            RoutingStrategies.Tunnel, handledEventsToo: false);
        _thumbnails.AddHandler(InputElement.PointerMovedEvent, OnThumbnailMoved,
            RoutingStrategies.Bubble, handledEventsToo: true);
        _thumbnails.AddHandler(InputElement.PointerReleasedEvent, OnThumbnailReleased,
            RoutingStrategies.Bubble, handledEventsToo: true);
        _thumbnails.AddHandler(InputElement.PointerCaptureLostEvent, OnThumbnailCaptureLost,
            RoutingStrategies.Bubble, handledEventsToo: true);
    }

    int ThumbnailIndexAt(Visual visual)
    {
        var item = visual as ListBoxItem ?? visual?.FindAncestorOfType<ListBoxItem>();
        return item is null ? -1 : _thumbnails.Items.IndexOf(item);
    }

    void OnThumbnailPressed(object sender, PointerPressedEventArgs e)
    {
        _dragFrom = -1;
        if (!e.GetCurrentPoint(_thumbnails).Properties.IsLeftButtonPressed || e.KeyModifiers != KeyModifiers.None)
            return;
        _dragFrom = ThumbnailIndexAt(e.Source as Visual);
        _dragPress = e.GetPosition(_thumbnails);
        // Taken now: once the drag has begun the ListBox has replaced its selection
        // with the single thumbnail under the pointer, so the real set is gone.
        _selectionAtPress = _thumbnails.Selection.SelectedIndexes.Where(i => i >= 0).Order().ToList();
    }

    void OnThumbnailMoved(object sender, PointerEventArgs e)
    {
        if (_dragFrom < 0)
            return;
        var point = e.GetPosition(_thumbnails);
        if (!_draggingPages)
        {
            var movement = point - _dragPress;
            if (Math.Abs(movement.X) + Math.Abs(movement.Y) < DragThreshold)
                return;   // just a click
            _draggingPages = true;
            _thumbnails.Cursor = new Cursor(StandardCursorType.DragMove);
        }
        var hit = _thumbnails.InputHitTest(point) as Visual;
        var over = ThumbnailIndexAt(hit);
        if (over < 0)
            return;
        var item = (ListBoxItem)_thumbnails.Items[over];
        var after = e.GetPosition(item).Y > item.Bounds.Height / 2;
        ShowDropMark(item, after);
        _dropTarget = over + (after ? 1 : 0);
        e.Handled = true;
    }

    void OnThumbnailReleased(object sender, PointerReleasedEventArgs e)
    {
        if (!_draggingPages)
        {
            _dragFrom = -1;
            return;
        }
        var dragged = _selectionAtPress.Contains(_dragFrom) && _selectionAtPress.Count > 1
            ? _selectionAtPress
            : new[] { _dragFrom };
        var to = _dropTarget;
        EndThumbnailDrag();
        e.Handled = true;
        var pages = dragged.Order().ToList();
        bool contiguous = pages[^1] - pages[0] == pages.Count - 1;
        if (to < 0 || (contiguous && to >= pages[0] && to <= pages[^1] + 1))
            return;   // dropped where it already is
        PagesDropped?.Invoke(this, (pages, to));
    }

    void ShowDropMark(ListBoxItem item, bool after)
    {
        if (_dropMark != item)
            ClearDropMark();
        _dropMark = item;
        // The mark is a thick border on the edge of the item where the pages will go.
        item.BorderBrush = DropMarkBrush;
        item.BorderThickness = after ? new Thickness(0, 0, 0, 3) : new Thickness(0, 3, 0, 0);
    }

    void ClearDropMark()
    {
        if (_dropMark is not null)
        {
            _dropMark.ClearValue(TemplatedControl.BorderBrushProperty);
            _dropMark.ClearValue(TemplatedControl.BorderThicknessProperty);
        }
        _dropMark = null;
    }

    void EndThumbnailDrag()
    {
        _draggingPages = false;
        _dragFrom = -1;
        _dropTarget = -1;
        _thumbnails.Cursor = null;
        ClearDropMark();
    }

    /// <summary>Selects the given pages (0-based) in the thumbnail strip and brings the first into view.</summary>
    public void SelectPages(IReadOnlyList<int> pages)
    {
        _thumbnails.Selection.Clear();
        foreach (var page in pages)
            _thumbnails.Selection.Select(page);
        if (pages.Count > 0)
        {
            _thumbnails.ScrollIntoView(pages[0]);
            GoToPage(pages[0]);
        }
    }

    public (double Width, double Height) PageSizePoints(int page)
    {
        // Measured once for every page of the file and kept.
        if (_pageSizes is null)
        {
            var sizes = new (double, double)[PageCount];
            lock (PdfiumGate)
            using (var doc = DocLib.Instance.GetDocReader(_fileBytes, new PageDimensions(1.0)))
                for (int i = 0; i < PageCount; i++)
                    using (var reader = doc.GetPageReader(i))
                        sizes[i] = (reader.GetPageWidth(), reader.GetPageHeight());
            _pageSizes = sizes;
        }
        return _pageSizes[page];
    }

    /// <summary>The pages whose content repeats an earlier page (same size, same pixels) — for de-duplication.</summary>
    public async Task<List<int>> FindDuplicatePagesAsync(IProgress<int> progress = null)
    {
        var seen = new Dictionary<string, int>();
        var repeats = new List<int>();
        for (int page = 0; page < PageCount; page++)
        {
            // A small render is enough to recognise a page, and there can be hundreds of them.
            const double scale = 0.4;
            var index = page;
            var key = await Task.Run(() =>
            {
                lock (PdfiumGate)
                {
                    if (_disposed)
                        return null;
                    _renderer ??= new PdfiumDocument(_renderBytes);
                    var (w, h, pixels) = _renderer.Render(index, scale, false, true);
                    return $"{w}x{h}:{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(pixels))}";
                }
            });
            if (key is null)
                break;
            if (seen.ContainsKey(key))
                repeats.Add(page);
            else
                seen[key] = page;
            progress?.Report(page + 1);
        }
        return repeats;
    }

    /// <summary>
    /// The pages among <paramref name="pages"/> that carry no ink, or with <paramref name="nearly"/> hardly any.
    /// </summary>
    public async Task<List<int>> FindBlankPagesAsync(IReadOnlyList<int> pages, bool nearly)
    {
        var blank = new List<int>();
        foreach (var page in pages)
        {
            var index = page;
            var isBlank = await Task.Run(() =>
            {
                lock (PdfiumGate)
                {
                    if (_disposed)
                        return (bool?)null;
                    _renderer ??= new PdfiumDocument(_renderBytes);
                    return IsBlank(_renderer.Render(index, 0.5, false, true).Pixels, nearly);
                }
            });
            if (isBlank is null)
                break;
            if (isBlank.Value)
                blank.Add(page);
        }
        return blank;
    }

    /// <summary>True when no pixel is darker than the cut-off, or with <paramref name="nearly"/> only a few are.</summary>
    static bool IsBlank(byte[] pixels, bool nearly)
    {
        // A near-blank page is judged against a darker cut-off and may hold a little ink.
        var cut = nearly ? 190 : 245;
        var maxDark = nearly ? pixels.Length / 4 / 500 : 0;   // roughly 0.2% of a page
        int dark = 0;
        FlattenOntoWhite(pixels);
        for (int i = 0; i < pixels.Length; i += 4)
            if (0.114 * pixels[i] + 0.587 * pixels[i + 1] + 0.299 * pixels[i + 2] < cut && ++dark > maxDark)
                return false;
        return true;
    }

    /// <summary>The protection the document will be saved with; null removes it.</summary>
    internal PdfProtection Protection { get; set; }
    internal PdfProtection OriginalProtection { get; private set; }
    internal PdfRights Rights { get; private set; }
    internal int SecurityRevision { get; private set; }
    /// <summary>The bytes of the opened document without its encryption.</summary>
    internal byte[] OpenedPlainBytes { get; private set; }

    internal bool Can(PdfRights rights) => (Rights & rights) == rights;

    internal bool SecurityChanged { get; set; }

    /// <summary>Says why an action is refused (returns true) when the document's rights do not include it.</summary>
    internal bool RefusedBy(PdfRights rights)
    {
        if (Can(rights))
            return false;
        Message?.Invoke(this, Loc.T(RefusalKey(rights)));
        return true;
    }

    internal static string RefusalKey(PdfRights rights) => rights switch
    {
        PdfRights.Copy => "Prot.NoCopy",
        PdfRights.Print => "Prot.NoPrint",
        PdfRights.Comment => "Prot.NoComment",
        PdfRights.FillForms => "Prot.NoFill",
        _ => "Prot.NoChange"
    };
    internal bool IsRestricted => Rights != PdfRights.All;

    /// <summary>Records the protection the document was opened with.</summary>
    internal void SetOpenedProtection(PdfProtection protection, PdfRights rights, int revision, byte[] plain)
    {
        Protection = OriginalProtection = protection;
        Rights = rights;
        SecurityRevision = revision;
        OpenedPlainBytes = plain;
    }

    /// <summary>Records the protection of a document opened with a password, from its permission flags.</summary>
    internal void SetOpenedProtection(string password, byte[] plain, uint permissions, uint userPermissions, int revision)
    {
        var openWithFullRights = PdfProtection.IsFull(permissions) && !PdfProtection.IsFull(userPermissions);
        var rights = PdfProtection.FromPermissions(permissions, revision);
        var onlyOpen = PdfProtection.FromPermissions(userPermissions, revision);
        SetOpenedProtection(
            new PdfProtection(password, openWithFullRights ? password : string.Empty, onlyOpen, true),
            rights, revision, plain);
    }

    /// <summary>Treats the document as unlocked with the owner password supplied for it.</summary>
    internal void Unlock(string ownerPassword)
    {
        Rights = PdfRights.All;
        var original = OriginalProtection;
        if (original is not null)
        {
            var unlocked = original with { OwnerPassword = ownerPassword };
            if (ReferenceEquals(Protection, OriginalProtection))
                Protection = unlocked;
            OriginalProtection = unlocked;
        }
    }

    void CopySecurity(PdfDocumentView previous)
    {
        Protection = previous.Protection;
        OriginalProtection = previous.OriginalProtection;
        Rights = previous.Rights;
        SecurityRevision = previous.SecurityRevision;
        OpenedPlainBytes = previous.OpenedPlainBytes;
    }

    /// <summary>The bytes to save for this document: re-encrypted with the current protection, or plain.</summary>
    internal byte[] ForSaving(byte[] bytes)
    {
        var protection = Protection;
        return protection is null ? bytes : PageTools.Protect(bytes, protection);
    }

    // ----- redaction ------------------------------------------------------

    /// <summary>How many regions are marked for permanent removal.</summary>
    public int RedactionCount => _annotations.OfType<RedactAnnotation>().Count();

    RedactAnnotation NewRedaction(int page, Rect area, object group)
    {
        var mark = new RedactAnnotation { Page = page, Area = area, Group = group, Visual = new Border() };
        Add(mark, true);
        return mark;
    }

    /// <summary>Marks the selected text, line by line, for redaction.</summary>
    public int MarkSelectionForRedaction()
    {
        if (!HasTextSelection)
            return 0;
        var page = _textPage;
        var lines = _textLines.ToList();
        object group = lines.Count > 1 ? new object() : null;
        foreach (var line in lines)
            NewRedaction(page, line.Inflate(new Thickness(0.5, 1.0)), group);
        ClearTextSelection();
        MarkChanged();
        return lines.Count;
    }

    /// <summary>Marks every match of a pattern over the whole document. Undone together.</summary>
    public async Task<int> MarkMatchesForRedactionAsync(Regex pattern)
    {
        var found = 0;
        var added = new List<PageAnnotation>();
        for (int page = 0; page < PageCount; page++)
        {
            var text = await LoadTextAsync(page);
            if (_disposed)
                return found;
            if (text is null || text.Text.Length == 0)
                continue;
            await EnsurePageSizeAsync(page);
            foreach (Match match in pattern.Matches(text.Search))
            {
                if (match.Length == 0)
                    continue;
                var rects = LineRects(page, text, match.Index, match.Index + match.Length);
                if (rects.Count == 0)
                    continue;
                // Matches that earlier marks already cover are not marked twice.
                if (rects.All(line => IsMarkedAlready(page, line)))
                    continue;
                _collecting = added;
                try
                {
                    object group = rects.Count > 1 ? new object() : null;
                    foreach (var rect in rects)
                        NewRedaction(page, rect.Inflate(new Thickness(0.5, 1.0)), group);
                }
                finally
                {
                    _collecting = null;
                }
                found++;
            }
        }
        if (added.Count > 0)
        {
            _undo.Add(new UndoStep(added, true, null, default));
            MarkChanged();
        }
        return found;
    }

    bool IsMarkedAlready(int page, Rect area)
    {
        foreach (var m in _annotations.OfType<RedactAnnotation>())
        {
            if (m.Page != page)
                continue;
            var common = m.Area.Intersect(area);
            if (common.Width * common.Height > 0.8 * area.Width * area.Height)
                return true;
        }
        return false;
    }
}
