using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace PdfApp.Views;

public sealed partial class PdfDocumentView : UserControl, IDisposable
{
    /// <summary>Groups pages into the bands that are laid out side by side: one
    /// page a band when a single page is what is asked for, otherwise facing
    /// pages, with the cover on its own first where that is asked for.</summary>
    private void BuildRows()
    {
        foreach (var panel in _rowPanels) panel.Children.Clear();
        _pagesPanel.Children.Clear();
        var rows = new List<int[]>();
        if (!TwoUp)
            for (var i = 0; i < PageCount; i++) rows.Add([i]);
        else
        {
            var i = 0;
            if (CoverAlone) rows.Add([i++]);
            while (i < PageCount)
            {
                rows.Add(i + 1 < PageCount ? [i, i + 1] : [i]);
                i += 2;
            }
        }
        _rows = [.. rows];
        _rowOf = new int[PageCount];
        _rowPanels = new StackPanel[_rows.Length];
        for (var r = 0; r < _rows.Length; r++)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = PageGap, HorizontalAlignment = HorizontalAlignment.Center };
            foreach (var i in _rows[r])
            {
                _rowOf[i] = r;
                row.Children.Add(_turners[i]);
            }
            _rowPanels[r] = row;
            _pagesPanel.Children.Add(row);
        }
        _shownRow = _rowOf[Math.Clamp(CurrentPage, 0, PageCount - 1)];
        UpdateRowVisibility();
    }

    /// <summary>Shows the band about to be looked at and hides the rest, where
    /// only one of them is wanted at a time.</summary>
    private void ShowRow(int row)
    {
        _shownRow = row;
        UpdateRowVisibility();
    }

    private void UpdateRowVisibility()
    {
        for (var r = 0; r < _rowPanels.Length; r++) _rowPanels[r].IsVisible = RowShown(r);
    }

    private bool RowShown(int row) => !Paged || row == _shownRow;

    /// <summary>The height of a band on screen: that of its tallest page.</summary>
    private double RowHeight(int row)
    {
        var height = 0.0;
        foreach (var i in _rows[row]) height = Math.Max(height, ScreenHeight(i));
        return height;
    }

    /// <summary>The band at 100 per cent: its width with the gap between the two
    /// pages, and its tallest page.</summary>
    private (double Width, double Height, double Gap) RowSizePoints(int row)
    {
        double width = 0, height = 0;
        foreach (var i in _rows[row])
        {
            var (w, h) = Sideways
                ? (_heightPoints[i], _widthPoints[i])
                : (_widthPoints[i], _heightPoints[i]);
            width += w;
            height = Math.Max(height, h);
        }
        return (width, height, (_rows[row].Length - 1) * PageGap);
    }

    /// <summary>The size to fit a band to. A band with fewer pages than the fullest
    /// one fits to the nearest full band instead, so the pages keep the same size
    /// when flipping between them.</summary>
    private (double Width, double Height, double Gap) FitSizePoints(int row)
    {
        var natural = RowSizePoints(row);
        var mostPages = _rows.Max(r => r.Length);
        if (_rows[row].Length >= mostPages) return natural;
        for (var d = 1; d < _rows.Length; d++)
            foreach (var r in new[] { row + d, row - d })
                if (r >= 0 && r < _rows.Length && _rows[r].Length >= mostPages)
                {
                    var other = RowSizePoints(r);
                    return (Math.Max(natural.Width + natural.Gap, other.Width + other.Gap) - other.Gap,
                            Math.Max(natural.Height, other.Height), other.Gap);
                }
        return natural;
    }

    /// <summary>Turns to the next or the previous page when a roll of the wheel
    /// would otherwise have nowhere to go - at the foot of the page or, going
    /// back, its top. Turns are held off for a third of a second afterwards so
    /// that scrolling on past the end does not turn two pages.</summary>
    private void TurnPageAtEdge(PointerWheelEventArgs e)
    {
        if (!Paged || e.Delta.Y == 0) return;
        if ((DateTime.UtcNow - _lastTurn).TotalMilliseconds < 300) { e.Handled = true; return; }
        var row = _rowOf[Math.Clamp(CurrentPage, 0, PageCount - 1)];
        var atFoot = _scroll.Offset.Y >= _scroll.Extent.Height - _scroll.Viewport.Height - 1;
        var atTop = _scroll.Offset.Y <= 0.5;
        if (e.Delta.Y < 0 && atFoot && row + 1 < _rows.Length) GoToPage(_rows[row + 1][0]);
        else if (e.Delta.Y > 0 && atTop && row > 0)
        {
            GoToPage(_rows[row - 1][0]);
            // The page above is drawn after the turn, so its height is not known until
            // then; bring the view to that page's foot once it exists.
            Dispatcher.UIThread.Post(() =>
            {
                if (_disposed) return;
                _scroll.Offset = new Vector(_scroll.Offset.X, Math.Max(0, _scroll.Extent.Height - _scroll.Viewport.Height));
                UpdateVisiblePages();
            }, DispatcherPriority.Loaded);
        }
        else return;
        _lastTurn = DateTime.UtcNow;
        e.Handled = true;
    }

    /// <summary>A place in the document - which page and how far down its band,
    /// as a fraction of that band's height - so that a view can be put back
    /// exactly.</summary>
    public readonly record struct ViewPlace(int Page, double Fraction);

    public bool CanGoBack => _back.Count > 0;
    public bool CanGoForward => _forward.Count > 0;

    /// <summary>Where the view is now: the page and how far down its band.</summary>
    private ViewPlace CurrentPlace()
    {
        var page = Math.Clamp(CurrentPage, 0, PageCount - 1);
        var height = RowHeight(_rowOf[page]);
        var fraction = height > 0 ? (_scroll.Offset.Y - TopOfPage(page)) / height : 0;
        return new ViewPlace(page, Math.Clamp(fraction, -1, 1));
    }

    /// <summary>Remembers where the view is, before it is about to be left somewhere
    /// else - not on every page turn, only the ones that can be asked to be undone.</summary>
    private void RememberView()
    {
        _back.Add(CurrentPlace());
        if (_back.Count > MaxHistory) _back.RemoveAt(0);
        _forward.Clear();
    }

    public void GoBack() => Restore(_back, _forward);

    public void GoForward() => Restore(_forward, _back);

    private void Restore(List<ViewPlace> from, List<ViewPlace> to)
    {
        if (from.Count == 0) return;
        to.Add(CurrentPlace());
        var place = from[^1];
        from.RemoveAt(from.Count - 1);
        _restoringView = true;
        try { GoToPage(place.Page); }
        finally { _restoringView = false; }
        var top = TopOfPage(place.Page) + place.Fraction * RowHeight(_rowOf[place.Page]);
        _scroll.Offset = new Vector(_scroll.Offset.X, Math.Max(0, top));
        UpdateVisiblePages();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The tools that look at the document rather than changing it.</summary>
    public static bool IsViewTool(AnnotationTool tool) => tool is AnnotationTool.Capture
        or AnnotationTool.Magnifier or AnnotationTool.ZoomArea;

    /// <summary>Zooms to the area just marqueed: the view size that would make it fill
    /// the window, centred where it was. The area is in a known overlay's own terms, so
    /// it is taken through that: a page under 90 degrees has its width along the screen's
    /// height.</summary>
    private void ZoomToArea(int page, Rect area)
    {
        var overlay = _overlays[page];
        double zoom;
        if (_scroll.Content is not Visual content) return;
        if (area.Width < 4 || area.Height < 4)
            zoom = Zoom * ZoomStep;
        else
        {
            var corners = new[] { area.TopLeft, area.TopRight, area.BottomLeft, area.BottomRight }
                .Select(p => overlay.TranslatePoint(p, content)).Where(p => p is not null).Select(p => p!.Value).ToList();
            if (corners.Count < 4) return;
            var width = corners.Max(p => p.X) - corners.Min(p => p.X);
            var height = corners.Max(p => p.Y) - corners.Min(p => p.Y);
            if (width < 1 || height < 1) return;
            zoom = Zoom * 0.95 * Math.Min(_scroll.Viewport.Width / width, _scroll.Viewport.Height / height);
        }
        var centre = area.Center;
        SetZoom(zoom);
        // The view changes size when the zoom is applied, so the point the marquee
        // was centred on is worked out afterwards rather than being remembered.
        Dispatcher.UIThread.Post(() =>
        {
            if (_disposed || overlay.TranslatePoint(centre, content) is not { } at) return;
            _scroll.Offset = new Vector(Math.Max(0, at.X - _scroll.Viewport.Width / 2),
                Math.Max(0, at.Y - _scroll.Viewport.Height / 2));
            UpdateVisiblePages();
        }, DispatcherPriority.Background);
    }

    private void SetUpLens()
    {
        _scroll.AddHandler(PointerMovedEvent, OnLensPointerMoved, RoutingStrategies.Tunnel, true);
        _scroll.PointerExited += OnLensPointerExited;
        _scroll.ScrollChanged += OnLensScrollChanged;   // it would stay behind
    }

    private void OnLensPointerMoved(object? sender, PointerEventArgs e)
    {
        if (Tool != AnnotationTool.Magnifier) return;
        for (var i = Math.Max(0, _firstVisible); i <= Math.Min(PageCount - 1, _lastVisible); i++)
        {
            if (!RowShown(_rowOf[i])) continue;
            var point = e.GetPosition(_overlays[i]);
            if (point.X < 0 || point.Y < 0 || point.X > _widthPoints[i] || point.Y > _heightPoints[i]) continue;
            ShowLens(i, point, e.GetPosition(_lensLayer));
            return;
        }
        HideLens();
    }

    private void ShowLens(int page, Point point, Point onScreen)
    {
        if (_lens is null)
        {
            _lens = new Border
            {
                Width = LensSize, Height = LensSize, CornerRadius = new CornerRadius(LensSize / 2),
                ClipToBounds = true,
                Background = Brushes.White,
                BoxShadow = BoxShadows.Parse("0 4 16 0 #60000000"),
                Child = new Panel { Children =
                {
                    (_lensTurner = new LayoutTransformControl { Child = _lensImage = new Avalonia.Controls.Image { Stretch = Stretch.Fill, Width = LensSize, Height = LensSize } }),
                    new Avalonia.Controls.Shapes.Ellipse { Stroke = new SolidColorBrush(Color.FromRgb(15, 118, 110)), StrokeThickness = 3 },
                } },
            };
            _lensLayer.Children.Add(_lens);
        }
        // Turned the same way as the page behind it, so the part it shows is the part under it.
        _lensTurner!.LayoutTransform = _viewRotation == 0 ? null : new RotateTransform(_viewRotation);
        _lens.Background = NightPages ? NightPaperBrush : Brushes.White;
        Canvas.SetLeft(_lens, onScreen.X - LensSize / 2);
        Canvas.SetTop(_lens, onScreen.Y - LensSize / 2);
        _lens.IsVisible = true;
        _lensRequest = (page, point);
        if (!_lensBusy) _ = RenderLensAsync();
    }

    private void HideLens()
    {
        _lensRequest = null;
        if (_lens is not null) _lens.IsVisible = false;
    }

    private async Task RenderLensAsync()
    {
        _lensBusy = true;
        try
        {
            while (_lensRequest is { } request && !_disposed)
            {
                _lensRequest = null;
                var scaling = GetRenderScaling();
                var scale = Zoom * PointsToPixels * scaling * LensMagnification;
                var size = Math.Max(1, (int)Math.Round(LensSize * scaling));
                // Only the square under the lens is rendered, at the lens's magnification.
                var left = (int)Math.Round(request.Point.X * scale - size / 2.0);
                var top = (int)Math.Round(request.Point.Y * scale - size / 2.0);
                var pixels = await Task.Run<RawPage?>(() =>
                {
                    lock (PdfiumGate)
                    {
                        if (_disposed) return null;
                        _renderer ??= new PdfiumDocument(_renderBytes!);
                        var bytes = _renderer.RenderPart(request.Page, scale, left, top, size, size, CommentsVisible);
                        FlattenOntoWhite(bytes);
                        if (NightPages) Darken(bytes);
                        return new RawPage(size, size, bytes);
                    }
                });
                if (pixels is { } rendered && _lensImage is not null && _lens is { IsVisible: true })
                    SetImage(_lensImage, ToBitmap(rendered));
            }
        }
        finally { _lensBusy = false; }
    }

    private static readonly IBrush HighlightBrush = new SolidColorBrush(Color.FromArgb(110, 255, 225, 0));
    private static readonly IBrush InkBrush = new SolidColorBrush(Color.FromRgb(217, 45, 32));
    private static readonly IBrush NoteFill = new SolidColorBrush(Color.FromRgb(255, 210, 60));
    private static readonly IBrush NoteLine = new SolidColorBrush(Color.FromRgb(90, 69, 0));
    private static readonly IBrush ShapeBrush = new SolidColorBrush(Color.FromRgb(217, 45, 32));
    private static readonly IBrush UnderlineBrush = new SolidColorBrush(Color.FromRgb(26, 128, 56));
    private static readonly IBrush TextBoxLine = new SolidColorBrush(Color.FromRgb(217, 45, 32));
    private static readonly Cursor ToolCursor = new(StandardCursorType.Cross);

    /// <summary>The colour and the width each tool marks with.</summary>
    private static readonly Dictionary<AnnotationTool, Color> ToolColors = new();
    private static readonly Dictionary<AnnotationTool, double> ToolWidths = new();

    private static readonly IBrush EditFrameBrush = new SolidColorBrush(Color.FromArgb(110, 15, 118, 110));
    private static readonly IBrush EditHoverBrush = new SolidColorBrush(Color.FromArgb(28, 15, 118, 110));
    private static readonly IBrush EditSelectedBrush = new SolidColorBrush(Color.FromRgb(15, 118, 110));

    /// <summary>Shows every form field on every page, tinted, so it is clear which
    /// parts of a document are meant to be filled in.</summary>
    public static bool HighlightFields { get; set; } = true;
    private static readonly Color FieldTint = Color.FromArgb(48, 60, 120, 255);
    private static readonly Color FieldLine = Color.FromRgb(115, 115, 115);
    private static readonly Color RequiredColor = Color.FromRgb(210, 40, 40);
    private static readonly Color ChoiceColor = Color.FromRgb(153, 193, 218);
    private static readonly IBrush DesignBrush = new SolidColorBrush(Color.FromRgb(120, 60, 200));
    private static readonly IBrush LinkLine = new SolidColorBrush(Color.FromRgb(30, 100, 200));
    private static readonly IBrush LinkFill = new SolidColorBrush(Color.FromArgb(28, 30, 100, 200));
    private static readonly Regex AddressPattern = new(
        @"\b(?:https?://|www\.)[^\s<>""]+|\b[\w.%+-]+@[\w-]+(?:\.[\w-]+)*\.[a-zA-Z]{2,}\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly IBrush DropMarkBrush = new SolidColorBrush(Color.FromRgb(15, 118, 110));
    private static readonly Color RedactColor = Color.FromRgb(196, 30, 30);
    private static readonly Geometry CheckGeometry = Geometry.Parse("M 2,9 L 7,14 L 16,3");

    /// <summary>How large the page thumbnails are.</summary>
    private static double _thumbnailSize = DefaultThumbnailSize;

    private static readonly Color GoodColor = Color.FromRgb(30, 142, 62);
    private static readonly Color WarnColor = Color.FromRgb(196, 122, 0);
    private static readonly Color BadColor = Color.FromRgb(196, 43, 28);
    private static readonly Color GreyColor = Color.FromRgb(130, 130, 130);

    private void OnBookmarkDragCaptureLost(object sender, Avalonia.Input.PointerCaptureLostEventArgs e)
        => EndBookmarkDrag();

    private void AddBookmarkHere()
        => AddBookmark(false);

    private void ExpandAllBookmarks()
        => OpenAllBookmarks(true);

    private void CollapseAllBookmarks()
        => OpenAllBookmarks(false);

    private static readonly IBrush TextSelectionBrush = new SolidColorBrush(Color.FromArgb(85, 30, 120, 230));
    private static readonly Cursor HandCursor = new(StandardCursorType.Hand);
    private static readonly Cursor TextCursor = new(StandardCursorType.Ibeam);
    private static readonly IBrush NightPaperBrush = new SolidColorBrush(Color.FromRgb(32, 32, 32));
    public bool GridVisible { get; private set; }
    public void SetGridVisible(bool visible)
    {
        if (visible == GridVisible) return;
        GridVisible = visible;
        _gridLines ??= new GridLines[PageCount];
        for (var i = 0; i < PageCount; i++)
        {
            if (visible && _gridLines[i] is null && _papers[i].Child is Panel paper)
            {
                var page = i;
                _gridLines[i] = new GridLines(() => _widthPoints[page]);
                paper.Children.Insert(1, _gridLines[i]);
            }
            if (_gridLines[i] is not null) _gridLines[i].IsVisible = visible;
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>The read-at-night colouring: the page's own black text and pictures
    /// are lightened so that they sit against a near-black page. Colours of the page
    /// that are not black or white - a highlight, a coloured picture - are kept.</summary>
    public bool NightPages { get; private set; }

    /// <summary>How fast the pages scroll by themselves, from one to ten.</summary>
    public static int AutoScrollSpeed { get; private set; } = 3;

    /// <summary>Turning the pages a good speed along by itself, for reading without
    /// touching anything.</summary>
    public bool AutoScrolling => _autoScroll is not null;

    public void SetAutoScroll(bool on)
    {
        if (on == AutoScrolling) return;
        if (on)
        {
            _autoScroll = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, OnAutoScrollTick);
            _autoScroll.Start();
            _scroll.AddHandler(PointerPressedEvent, StopAutoScrollOnPress, RoutingStrategies.Tunnel);
        }
        else
        {
            _autoScroll!.Stop();
            _autoScroll = null;
            _scroll.RemoveHandler(PointerPressedEvent, StopAutoScrollOnPress);
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Changes the speed by the given number of levels, kept between one
    /// and ten.</summary>
    public static int ChangeAutoScrollSpeed(int delta) =>
        AutoScrollSpeed = Math.Clamp(AutoScrollSpeed + delta, 1, 10);
    /// <summary>Clicking on the page stops reading - it is what the click is
    /// usually after - and the click goes on to whatever it would have.</summary>
    private void StopAutoScrollOnPress(object? sender, PointerPressedEventArgs e) => SetAutoScroll(false);

    private void OnAutoScrollTick(object? sender, EventArgs e)
    {
        if (_disposed) { _autoScroll?.Stop(); _autoScroll = null; return; }
        // A tab behind another is not being read, so it is stopped rather than
        // scrolling on out of sight.
        if (!IsEffectivelyVisible) { SetAutoScroll(false); return; }
        var step = 20 * Math.Pow(20, (AutoScrollSpeed - 1) / 9.0) / 60 + _autoScrollCarry;
        var moves = Math.Floor(step);
        _autoScrollCarry = step - moves;
        if (moves < 1) return;
        var maximum = Math.Max(0, _scroll.Extent.Height - _scroll.Viewport.Height);
        if (_scroll.Offset.Y >= maximum - 0.5)
        {
            // At the foot: turn to following if there is one and stop if not.
            var row = _rowOf[Math.Clamp(CurrentPage, 0, PageCount - 1)];
            if (Paged && row + 1 < _rows.Length) NextPage(); else SetAutoScroll(false);
            return;
        }
        _scroll.Offset = new Vector(_scroll.Offset.X, Math.Min(maximum, _scroll.Offset.Y + moves));
    }

    public void SetNightPages(bool night)
    {
        if (night == NightPages) return;
        NightPages = night;
        foreach (var paper in _papers)
            paper.Background = night ? NightPaperBrush : Brushes.White;
        RedrawAllPages();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Turns the lightness of what the page drew round while keeping its
    /// hues: black text becomes light and white paper dark, and every colour is
    /// pulled into a softer range so that neither end is at full strength.</summary>
    private static void Darken(byte[] pixels)
    {
        static byte Soften(double value) => (byte)(32 + Math.Clamp(value, 0.0, 255.0) * 192 / 255);
        for (var i = 0; i + 3 < pixels.Length; i += 4)
        {
            double b = pixels[i], g = pixels[i + 1], r = pixels[i + 2];
            var lightness = 0.114 * b + 0.587 * g + 0.299 * r;   // Rec. 601 luma
            var lift = 255 - 2 * lightness;
            pixels[i] = Soften(b + lift);
            pixels[i + 1] = Soften(g + lift);
            pixels[i + 2] = Soften(r + lift);
        }
    }

    /// <summary>The page's text as one stream of words for reading aloud: line
    /// breaks become spaces and runs of spaces are closed up.</summary>
    public async Task<string> PageTextAsync(int page)
    {
        if (page < 0 || page >= PageCount) return string.Empty;
        var text = await LoadTextAsync(page);
        if (text is null) return string.Empty;
        var flat = text.Text.Replace('\r', ' ').Replace('\n', ' ').Replace('\0', ' ');
        return string.Join(' ', flat.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>The page's text with its own line breaks, each line's trailing
    /// spaces trimmed. A page with nothing to read is empty rather than null.</summary>
    public async Task<string> PageLinesAsync(int page)
    {
        if (page < 0 || page >= PageCount) return string.Empty;
        var text = await LoadTextAsync(page);
        if (text is null) return string.Empty;
        var lines = text.Text.Replace("\0", string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        return string.Join("\r\n", lines.Select(l => l.TrimEnd()));
    }
}
