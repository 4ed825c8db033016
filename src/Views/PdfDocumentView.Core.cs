using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.GestureRecognizers;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Docnet.Core;
using Docnet.Core.Models;
using PdfApp.Localization;

namespace PdfApp.Views;

// The core of the view: building it, laying the pages out, drawing them as they
// come into sight, and letting them go again.
public sealed partial class PdfDocumentView : UserControl, IDisposable
{
    public PdfDocumentView(string filePath, byte[] bytes, PdfDocumentView? previous)
    {
        FilePath = filePath;
        _fileBytes = bytes;
        _renderBytes = bytes;
        SavedBytes = previous?.SavedBytes ?? bytes;
        PageHistory = previous?.PageHistory ?? new Stack<byte[]>();
        Rights = PdfRights.All;
        CommentsVisible = true;
        Focusable = true;

        int count = 0;
        try
        {
            count = CountPages(bytes);
        }
        catch (Exception ex)
        {
            Error = Loc.F("Err.Open", System.IO.Path.GetFileName(filePath), ex.Message);
        }
        PageCount = count;

        _widthPoints = new double[count];
        _heightPoints = new double[count];
        _boxWidth = new double[count];
        _boxHeight = new double[count];
        _renderedFactor = new double[count];
        _papers = new Border[count];
        _turners = new LayoutTransformControl[count];
        _thumbnailTurners = new LayoutTransformControl[count];
        _pageImages = new Image[count];
        _overlays = new Canvas[count];
        _thumbnailImages = new List<Image>(count);
        _contentItems = new Dictionary<int, List<ContentItem>>();
        _contentFrames = new List<Control>();
        _framedPages = new HashSet<int>();
        _editTools = new List<Control>();
        _railButtons = new Dictionary<SidePane, ToggleButton>();
        _paneFrames = new Dictionary<SidePane, Control>();
        _back = new List<ViewPlace>();
        _forward = new List<ViewPlace>();
        _textPage = -1;
        _findPage = -1;
        _dragFrom = -1;
        _preferredPage = -1;
        for (int i = 0; i < count; i++)
        {
            try
            {
                (_widthPoints[i], _heightPoints[i]) = PageSizePoints(i);
            }
            catch (Exception ex)
            {
                Error ??= Loc.F("Err.Open", System.IO.Path.GetFileName(filePath), ex.Message);
            }
            // A page whose size cannot be read is shown at A4 until it is drawn.
            if (_widthPoints[i] <= 0 || _heightPoints[i] <= 0) (_widthPoints[i], _heightPoints[i]) = (595, 842);
        }

        _captureFrame = new Rectangle
        {
            Stroke = EditSelectedBrush,
            StrokeThickness = 1,
            StrokeDashArray = [4, 2],
            Fill = EditHoverBrush,
            IsHitTestVisible = false,
        };
        _lensLayer = new Canvas { IsHitTestVisible = false };
        _pagesPanel = new StackPanel
        {
            Spacing = PageGap,
            Margin = new Thickness(PageMargin),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        _scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Panel { Children = { _pagesPanel, _lensLayer } },
        };
        _thumbnails = new ListBox
        {
            SelectionMode = SelectionMode.Multiple,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
        };

        for (int i = 0; i < count; i++)
        {
            _pageImages[i] = new Image
            {
                Stretch = Stretch.Fill,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
            };
            _overlays[i] = CreateOverlay(i);
            _papers[i] = new Border
            {
                Background = Brushes.White,
                BoxShadow = BoxShadows.Parse("0 1 4 0 #40000000"),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                FlowDirection = FlowDirection.LeftToRight,
                Child = new Panel { ClipToBounds = true, Children = { _pageImages[i], _overlays[i] } },
            };
            _turners[i] = new LayoutTransformControl { Child = _papers[i], VerticalAlignment = VerticalAlignment.Top };

            var thumbnail = new Image { Stretch = Stretch.Uniform };
            _thumbnailImages.Add(thumbnail);
            _thumbnailTurners[i] = new LayoutTransformControl
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new Border
                {
                    Width = _thumbnailSize,
                    Background = Brushes.White,
                    BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(1),
                    Child = thumbnail,
                },
            };
            _thumbnails.Items.Add(new ListBoxItem
            {
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Content = new StackPanel
                {
                    Spacing = 3,
                    Children =
                    {
                        _thumbnailTurners[i],
                        new TextBlock { Text = (i + 1).ToString(), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center },
                    },
                },
            });
        }
        _thumbnailSizeShown = _thumbnailSize;
        _thumbnails.ContextMenu = CreateThumbnailMenu();
        _thumbnails.SelectionChanged += OnThumbnailSelectionChanged;

        _rowPanels = [];
        if (count > 0) BuildRows();

        _rail = CreateRail();
        _sideHost = CreateSideHost();
        Grid.SetColumn(_rail, 0);
        Grid.SetColumn(_sideHost, 1);
        Grid.SetColumn(_scroll, 2);
        _grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            Children = { _rail, _sideHost, _scroll },
        };
        Content = _grid;

        // The hand pans, two fingers zoom, Ctrl and the wheel zoom, and the wheel turns
        // pages at the edge of a page shown on its own.
        _scroll.PointerPressed += OnPanPressed;
        _scroll.PointerMoved += OnPanMoved;
        _scroll.PointerReleased += OnPanReleased;
        _scroll.PointerCaptureLost += OnPanCaptureLost;
        _scroll.GestureRecognizers.Add(new PinchGestureRecognizer());
        _scroll.Pinch += OnPinch;
        _scroll.PinchEnded += OnPinchEnded;
        _scroll.AddHandler(PointerWheelChangedEvent, OnWheel, RoutingStrategies.Tunnel);
        _scroll.ScrollChanged += (_, _) => UpdateVisiblePages();
        _scroll.SizeChanged += (_, _) => UpdateVisiblePages();
        AddHandler(KeyDownEvent, OnViewKeyDown, RoutingStrategies.Tunnel);
        SetUpThumbnailDragging();
        SetUpLens();

        InitSignatures(bytes, previous!);
        if (previous is not null)
        {
            CopySecurity(previous);
            _selectWhenShown = previous._selectWhenShown;
        }
        LayoutAllPages();
        SetTool(AnnotationTool.Pan);
        Loaded += OnLoaded;
        if (count > 0)
        {
            _ = LoadBookmarksAsync();
            _ = LoadFormAsync();
        }
    }

    static int CountPages(byte[] bytes)
    {
        lock (PdfiumGate)
        {
            using var reader = DocLib.Instance.GetDocReader(bytes, new PageDimensions(1.0));
            return reader.GetPageCount();
        }
    }

    /// <summary>Once the view is on screen its scaling is known: the pages are laid out
    /// for it and drawing starts.</summary>
    void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (_started || _disposed || PageCount == 0) return;
        _started = true;
        LayoutAllPages();
        Dispatcher.UIThread.Post(() => { if (!_disposed) UpdateVisiblePages(); }, DispatcherPriority.Loaded);
        _ = RenderThumbnailsAsync();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _autoScroll?.Stop();
        _autoScroll = null;
        _thumbnailTimer?.Stop();
        _nudgeTimer?.Stop();
        _thumbnailRun++;
        lock (PdfiumGate)
        {
            _renderer?.Dispose();
            _renderer = null!;
            _textReader?.Dispose();
            _textReader = null;
        }
        foreach (var image in _pageImages.Concat(_thumbnailImages)) SetImage(image, null);
        if (_lensImage is not null) SetImage(_lensImage, null);
    }

    // ---- Where things are -------------------------------------------------

    /// <summary>The page is turned a quarter, so its width runs down the screen.</summary>
    bool Sideways => _viewRotation is 90 or 270;

    /// <summary>How tall the page stands on screen, turned as it is shown.</summary>
    double ScreenHeight(int page) => Sideways ? _boxWidth[page] : _boxHeight[page];

    /// <summary>The top of the page's band in the scrolled content.</summary>
    double TopOfPage(int page)
    {
        int row = _rowOf![page];
        double top = PageMargin;
        for (int r = 0; r < row; r++)
            if (RowShown(r)) top += RowHeight(r) + PageGap;
        return top;
    }

    /// <summary>How far below the page's top on screen a point of the page lies, the point
    /// given in fractions of the page, with the view's turn allowed for.</summary>
    double ScreenOffsetY(int page, double xFraction, double yFraction) => _viewRotation switch
    {
        90 => xFraction * _boxWidth[page],
        180 => (1 - yFraction) * _boxHeight[page],
        270 => (1 - xFraction) * _boxWidth[page],
        _ => yFraction * _boxHeight[page],
    };

    public Vector ScrollOffset
    {
        get => _scroll.Offset;
        set
        {
            if (value.Y != _scroll.Offset.Y) _preferredPage = -1;
            _scroll.Offset = value;
            UpdateVisiblePages();
        }
    }

    double GetRenderScaling() => TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;

    /// <summary>Pixels per point that the pages are drawn at now.</summary>
    double RenderScale() => Zoom * PointsToPixels * GetRenderScaling();

    // ---- Layout ----------------------------------------------------------

    void LayoutAllPages()
    {
        _renderGeneration++;
        double scaling = GetRenderScaling();
        for (int page = 0; page < PageCount; page++) LayoutPage(page, scaling);
        HideLens();
    }

    /// <summary>Sizes a page's sheet for the zoom, to whole device pixels so that its
    /// picture is drawn one to one.</summary>
    void LayoutPage(int page, double scaling)
    {
        double factor = Zoom * PointsToPixels * scaling;
        _boxWidth[page] = Math.Max(1, Math.Round(_widthPoints[page] * factor)) / scaling;
        _boxHeight[page] = Math.Max(1, Math.Round(_heightPoints[page] * factor)) / scaling;
        _papers[page].Width = _pageImages[page].Width = _boxWidth[page];
        _papers[page].Height = _pageImages[page].Height = _boxHeight[page];
        LayoutOverlay(page);
    }

    public void RotateView(int deltaDegrees)
    {
        if (PageCount == 0) return;
        int page = Math.Clamp(CurrentPage, 0, PageCount - 1);
        _viewRotation = ((_viewRotation + deltaDegrees) % 360 + 360) % 360;
        RotateTransform? Turn() => _viewRotation == 0 ? null : new RotateTransform(_viewRotation);
        foreach (var turner in _turners) turner.LayoutTransform = Turn();
        foreach (var turner in _thumbnailTurners) turner.LayoutTransform = Turn();
        if (_lensTurner is not null) _lensTurner.LayoutTransform = Turn();
        HideLens();
        Dispatcher.UIThread.Post(() => { if (!_disposed) GoToPage(page); }, DispatcherPriority.Loaded);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---- What is in sight ------------------------------------------------

    /// <summary>Works out which pages are in sight and which one is being read, draws
    /// those and their neighbours, and lets go of the pictures of the rest.</summary>
    void UpdateVisiblePages()
    {
        if (_disposed || PageCount == 0 || _rows is null || _scroll.Viewport.Height <= 0) return;
        double top = _scroll.Offset.Y, bottom = top + _scroll.Viewport.Height;
        int first = -1, last = -1, most = -1;
        double mostShown = 0;
        double y = PageMargin;
        for (int r = 0; r < _rows.Length && y <= bottom; r++)
        {
            if (!RowShown(r)) continue;
            double height = RowHeight(r);
            double shown = Math.Min(bottom, y + height) - Math.Max(top, y);
            if (shown > 0)
            {
                if (first < 0) first = _rows[r][0];
                last = _rows[r][^1];
                if (shown > mostShown + 0.5)
                {
                    mostShown = shown;
                    most = _rows[r][0];
                }
            }
            y += height + PageGap;
        }
        if (first < 0) first = last = most = Math.Clamp(CurrentPage, 0, PageCount - 1);
        _firstVisible = first;
        _lastVisible = last;

        // A page just gone to stays the current one while the view has not moved, even
        // when the view could not bring it to the top - the last page, say.
        int current = most;
        if (_preferredPage >= 0 && Math.Abs(top - _preferredOffsetY) < 1 && _preferredPage >= first && _preferredPage <= last)
            current = _preferredPage;
        else
            _preferredPage = -1;
        bool changed = current != CurrentPage;
        CurrentPage = current;

        int from = Math.Max(0, first - KeepAround), to = Math.Min(PageCount - 1, last + KeepAround);
        for (int page = 0; page < PageCount; page++)
        {
            if ((page < from || page > to) && _renderedFactor[page] != 0)
            {
                SetImage(_pageImages[page], null);
                _renderedFactor[page] = 0;
            }
        }
        for (int page = first; page <= last; page++) _ = LoadFileLinksAsync(page);
        PrefetchVisibleText();
        if (Tool == AnnotationTool.EditContent) UpdateEditMode();
        if (changed) SyncThumbnailSelection();
        _ = PumpRendersAsync();
        if (changed) StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The thumbnail strip follows the page being read, unless that page is
    /// already among the thumbnails picked.</summary>
    void SyncThumbnailSelection()
    {
        if (_thumbnails.Selection.SelectedIndexes.Contains(CurrentPage)) return;
        _syncingSelection = true;
        try
        {
            _thumbnails.SelectedIndex = CurrentPage;
            if (ThumbnailsVisible) _thumbnails.ScrollIntoView(CurrentPage);
        }
        finally { _syncingSelection = false; }
    }

    /// <summary>A thumbnail clicked on its own goes to its page.</summary>
    void OnThumbnailSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_syncingSelection || _draggingPages || _thumbnails.Selection.Count != 1
            || e.AddedItems.Count != 1 || e.AddedItems[0] is not ListBoxItem item) return;
        int page = _thumbnails.Items.IndexOf(item);
        if (page < 0 || page == CurrentPage) return;
        GoToPage(page);
        LeavePaneWhenCompact();
    }

    /// <summary>The next page in or near sight whose picture is missing or out of date.</summary>
    int? NextPageToRender()
    {
        if (!_started || _disposed) return null;
        double scale = RenderScale();
        for (int page = Math.Max(0, _firstVisible); page <= Math.Min(PageCount - 1, _lastVisible); page++)
            if (_renderedFactor[page] != scale) return page;
        for (int step = 1; step <= KeepAround; step++)
            foreach (int page in new[] { _lastVisible + step, _firstVisible - step })
                if (page >= 0 && page < PageCount && _renderedFactor[page] != scale) return page;
        return null;
    }

    /// <summary>Draws the pages that need it, one at a time off the interface thread; a
    /// picture that comes back after the view changed again is thrown away.</summary>
    async Task PumpRendersAsync()
    {
        if (_pumping) return;
        _pumping = true;
        try
        {
            while (NextPageToRender() is { } page)
            {
                await EnsurePageSizeAsync(page);
                if (_disposed) return;
                int generation = _renderGeneration;
                double scale = RenderScale();
                bool comments = CommentsVisible, night = NightPages;
                RawPage? drawn;
                try
                {
                    drawn = await Task.Run(() => RenderPage(page, scale, comments, night));
                }
                catch (Exception)
                {
                    // A page PDFium cannot draw stays blank rather than being tried for ever.
                    _renderedFactor[page] = scale;
                    continue;
                }
                if (_disposed || drawn is not { } raw) return;
                if (generation != _renderGeneration || page < _firstVisible - KeepAround || page > _lastVisible + KeepAround)
                    continue;
                SetImage(_pageImages[page], ToBitmap(raw));
                _renderedFactor[page] = scale;
            }
        }
        finally { _pumping = false; }
    }

    /// <summary>A page as pixels on white paper, darkened for night reading when asked;
    /// null once the view is closed.</summary>
    RawPage? RenderPage(int page, double scale, bool comments, bool night)
    {
        lock (PdfiumGate)
        {
            if (_disposed) return null;
            _renderer ??= new PdfiumDocument(_renderBytes!);
            var (width, height, pixels) = _renderer.Render(page, scale, true, comments);
            FlattenOntoWhite(pixels);
            if (night) Darken(pixels);
            return new RawPage(width, height, pixels);
        }
    }

    /// <summary>Draws every page again as it is shown now: comments shown or hidden, night
    /// or day, fields drawn in. The old pictures stay up until the new ones arrive.</summary>
    void RedrawAllPages()
    {
        _renderGeneration++;
        for (int page = 0; page < PageCount; page++)
            if (_renderedFactor[page] != 0) _renderedFactor[page] = -1;
        UpdateVisiblePages();
        if (_started) _ = RenderThumbnailsAsync();
    }

    async Task RenderThumbnailsAsync()
    {
        int run = ++_thumbnailRun;
        double scaling = GetRenderScaling();
        bool comments = CommentsVisible, night = NightPages;
        for (int page = 0; page < PageCount; page++)
        {
            int index = page;
            double factor = ThumbnailFactor(page, scaling);
            RawPage? drawn;
            try
            {
                drawn = await Task.Run(() => run == _thumbnailRun ? RenderPage(index, factor, comments, night) : null);
            }
            catch (Exception)
            {
                continue;
            }
            if (_disposed || run != _thumbnailRun) return;
            if (drawn is { } raw) SetImage(_thumbnailImages[page], ToBitmap(raw));
        }
    }

    static WriteableBitmap ToBitmap(RawPage raw) => PrintDialog.ToBitmap((raw.Width, raw.Height, raw.Pixels));

    /// <summary>Shows a picture in place of the one before, which is let go.</summary>
    static void SetImage(Image image, Bitmap? bitmap)
    {
        var old = image.Source as Bitmap;
        image.Source = bitmap;
        if (!ReferenceEquals(old, bitmap)) old?.Dispose();
    }

    /// <summary>Lays PDFium's transparent page onto white paper: straight-alpha BGRA in,
    /// opaque BGRA out.</summary>
    internal static void FlattenOntoWhite(byte[] bgra)
    {
        for (int i = 0; i + 3 < bgra.Length; i += 4)
        {
            int alpha = bgra[i + 3];
            if (alpha == 255) continue;
            int white = 255 * (255 - alpha);
            bgra[i] = (byte)((bgra[i] * alpha + white + 127) / 255);
            bgra[i + 1] = (byte)((bgra[i + 1] * alpha + white + 127) / 255);
            bgra[i + 2] = (byte)((bgra[i + 2] * alpha + white + 127) / 255);
            bgra[i + 3] = 255;
        }
    }

    /// <summary>The file's own links on a page, as fractions of the page from its top left.</summary>
    List<PdfLink> ReadFileLinks(int page)
    {
        lock (PdfiumGate)
        {
            if (_disposed) return [];
            _renderer ??= new PdfiumDocument(_renderBytes!);
            return _renderer.Links(page);
        }
    }

    /// <summary>Once the input that caused it is over, the window is told the view changed:
    /// a rename box gone means its commands apply to the view again.</summary>
    void PostView() => Dispatcher.UIThread.Post(() =>
    {
        if (!_disposed) StateChanged?.Invoke(this, EventArgs.Empty);
    });

    // ---- Input -----------------------------------------------------------

    void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            if (e.Delta.Y != 0) SetZoom(Zoom * Math.Pow(ZoomStep, Math.Sign(e.Delta.Y)), e.GetPosition(_scroll));
            e.Handled = true;
            return;
        }
        TurnPageAtEdge(e);
    }

    /// <summary>Page Up and Page Down turn the page when one page is shown at a time.</summary>
    void OnViewKeyDown(object? sender, KeyEventArgs e)
    {
        if (!Paged || e.KeyModifiers != KeyModifiers.None || e.Source is TextBox || PageCount == 0) return;
        switch (e.Key)
        {
            case Key.PageDown: NextPage(); break;
            case Key.PageUp: PreviousPage(); break;
            default: return;
        }
        e.Handled = true;
    }

    // ---- Annotation glue -------------------------------------------------

    public static bool IsContentTool(AnnotationTool tool) =>
        tool is AnnotationTool.EditContent or AnnotationTool.AddContentText or AnnotationTool.AddContentImage;

    /// <summary>The width the width button shows and sets: the selection's, else the tool's.</summary>
    public double LineWidth
    {
        get => CurrentWidth ?? WidthFor(Tool);
        set => SetWidth(value);
    }

    /// <summary>The window refreshes its buttons from the view's state.</summary>
    void UpdateToolbar() => StateChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>A text box the keyboard has left: an empty one is dropped, one with text is
    /// a change to save.</summary>
    void CommitTextBox()
    {
        var boxes = _annotations.OfType<TextAnnotation>().Where(t => !t.Visual.IsKeyboardFocusWithin).ToList();
        foreach (var empty in boxes.Where(t => string.IsNullOrWhiteSpace(((TextBox)t.Visual).Text)))
            Remove(empty);
        if (boxes.Any(t => !string.IsNullOrWhiteSpace(((TextBox)t.Visual).Text)))
            MarkChanged();
    }

    /// <summary>Takes away links that were never given a target, without an undo step.</summary>
    void RemoveLinks(List<LinkAnnotation> links)
    {
        foreach (var link in links) Remove(link);
    }

    /// <summary>An area of the page in fractions, from overlay points.</summary>
    Rect ToFractions(int page, Rect area) => new(
        area.X / _widthPoints[page], area.Y / _heightPoints[page],
        area.Width / _widthPoints[page], area.Height / _heightPoints[page]);

    /// <summary>An area of the page in overlay points, from fractions.</summary>
    Rect ToPoints(int page, Rect fractions) => new(
        fractions.X * _widthPoints[page], fractions.Y * _heightPoints[page],
        fractions.Width * _widthPoints[page], fractions.Height * _heightPoints[page]);

    /// <summary>Keys a one-line editor would otherwise hand on to the page, which scrolls
    /// away from it: Up and Page Up go to the start of the text, Down and Page Down to its end.</summary>
    static bool EditTextBoxKey(TextBox box, KeyEventArgs e)
    {
        if (box.AcceptsReturn || e.KeyModifiers != KeyModifiers.None) return false;
        int? caret = e.Key switch
        {
            Key.Up or Key.PageUp => 0,
            Key.Down or Key.PageDown => box.Text?.Length ?? 0,
            _ => null,
        };
        if (caret is not { } at) return false;
        box.SelectionStart = box.SelectionEnd = at;
        box.CaretIndex = at;
        return true;
    }

    /// <summary>Asks for a file and attaches it where the page was clicked.</summary>
    async Task AttachFileAsync(int page, Point point)
    {
        SetTool(_baseTool);
        if (TopLevel.GetTopLevel(this) is not { } top) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Tip.Attach"),
            AllowMultiple = false,
        });
        if (files.Count == 0 || _disposed) return;
        byte[] data;
        try
        {
            await using var stream = await files[0].OpenReadAsync();
            using var copy = new MemoryStream();
            var buffer = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(buffer)) > 0)
            {
                copy.Write(buffer, 0, read);
                if (copy.Length > MaxAttachmentBytes)
                {
                    Message?.Invoke(this, Loc.F("Msg.AttachTooLarge", MaxAttachmentBytes >> 20));
                    return;
                }
            }
            data = copy.ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Message?.Invoke(this, Loc.F("Msg.AttachFailed", ex.Message));
            return;
        }
        if (_disposed) return;
        AttachFile(page, point, files[0].Name, data);
    }

    /// <summary>A file attached to the page, its paperclip centred where it was placed.</summary>
    internal void AttachFile(int page, Point point, string name, byte[] data)
    {
        const double size = FileAnnotation.Size;
        var attachment = new FileAnnotation
        {
            Page = page,
            Name = name,
            Data = data,
            Position = new Point(
                Math.Clamp(point.X - size / 2, 0, Math.Max(0, _widthPoints[page] - size)),
                Math.Clamp(point.Y - size / 2, 0, Math.Max(0, _heightPoints[page] - size))),
            Visual = new Border
            {
                Width = size,
                Height = size,
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new Avalonia.Controls.Shapes.Path
                {
                    Data = PdfIcons.Geometry(PaperclipPath),
                    Fill = NoteLine,
                    Stretch = Stretch.Uniform,
                },
            },
        };
        ToolTip.SetTip(attachment.Visual, name);
        Add(attachment);
        MarkChanged();
    }

    // ---- Content editing -------------------------------------------------

    /// <summary>An edit of the page's own content, for the window to carry out.</summary>
    internal event EventHandler<ContentEdit>? ContentEditRequested;

    /// <summary>A picture of the page to replace: the window asks for the new one.</summary>
    internal event EventHandler<ContentEdit>? ContentPictureRequested;

    /// <summary>The document with the last content edit made, for the window to show in
    /// place of this view; the document before it is kept in <see cref="PageHistory"/>.</summary>
    internal byte[]? EditedBytes { get; private set; }

    /// <summary>Carries out an edit of the page's content on the document as it stands,
    /// comments included. What the edit touched is selected again once it is shown.</summary>
    internal async Task EditContentAsync(ContentEdit edit)
    {
        var current = await GetPrintableBytesAsync();
        byte[] edited;
        try
        {
            edited = await Task.Run(() => ContentEngine.Apply(current, edit));
        }
        catch (ContentEditException ex)
        {
            throw new InvalidOperationException(Loc.T(ex.Key), ex);
        }
        PageHistory.Push(current);
        EditedBytes = edited;
        _selectWhenShown = edit.Action switch
        {
            ContentAction.Delete => null,
            ContentAction.Move => (edit.Page, edit.Expected.Translate(edit.Shift)),
            ContentAction.Resize or ContentAction.AddText or ContentAction.AddImage => (edit.Page, edit.Target),
            _ => (edit.Page, edit.Expected),
        };
    }

    /// <summary>A picture to add to the page's content where the page is clicked next.</summary>
    public void BeginContentPicture(Bitmap bitmap)
    {
        _contentPicture = ToRaster(bitmap);
        // Pictures come in at 96 to the inch; the page counts 72.
        _contentPictureSize = new Size(bitmap.Size.Width * 0.75, bitmap.Size.Height * 0.75);
        SetTool(AnnotationTool.AddContentImage);
    }

    /// <summary>With the edit-content tool, frames every text and picture of the pages in
    /// and near sight; with any other tool, takes the frames away.</summary>
    void UpdateEditMode()
    {
        if (Tool != AnnotationTool.EditContent)
        {
            CloseContentEditor(true);
            if (_contentSelected is not null) SelectContent(null);
            ClearContentFrames();
            return;
        }
        if (_contentLoading is { IsCompleted: false } || PageCount == 0) return;
        int from = Math.Max(0, _firstVisible - FramesAround), to = Math.Min(PageCount - 1, _lastVisible + FramesAround);
        var pages = Enumerable.Range(from, Math.Max(0, to - from + 1)).Where(p => !_framedPages.Contains(p)).ToList();
        if (pages.Count > 0) _contentLoading = FrameContentAsync(pages);
    }

    async Task FrameContentAsync(List<int> pages)
    {
        var bytes = _fileBytes;
        foreach (int page in pages)
        {
            if (!_contentItems.TryGetValue(page, out var items))
            {
                try
                {
                    items = await Task.Run(() => ContentEngine.Read(bytes, page));
                }
                catch (Exception)
                {
                    items = [];
                }
                _contentItems[page] = items;
            }
            if (_disposed || Tool != AnnotationTool.EditContent) return;
            if (_framedPages.Add(page)) FrameContent(page, items);
        }
    }

    void FrameContent(int page, List<ContentItem> items)
    {
        var frames = new List<Border>();
        foreach (var item in items)
        {
            var area = ToPoints(page, item.Box).Inflate(1.5);
            var frame = new Border
            {
                Width = area.Width,
                Height = area.Height,
                BorderBrush = EditFrameBrush,
                BorderThickness = new Thickness(0.6),
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.SizeAll),
                ZIndex = 5,
            };
            Canvas.SetLeft(frame, area.X);
            Canvas.SetTop(frame, area.Y);
            frame.PointerPressed += (_, e) => OnContentPressed(page, item, frame, e);
            frame.PointerMoved += (_, e) => OnContentMoved(page, e);
            frame.PointerReleased += (_, e) => OnContentReleased(page, e);
            frame.PointerEntered += (_, _) => { if (_contentSelected?.Frame != frame) frame.Background = EditHoverBrush; };
            frame.PointerExited += (_, _) => frame.Background = Brushes.Transparent;
            if (item.Kind == ContentKind.Text) frame.DoubleTapped += (_, _) => OpenContentEditor(page, item);
            frame.ContextMenu = ContentMenu(page, item, frame);
            _overlays[page].Children.Add(frame);
            _contentFrames.Add(frame);
            frames.Add(frame);
        }
        // What the last edit touched is selected again: the item nearest where it went.
        if (_selectWhenShown is not (int selectPage, Rect wanted) || selectPage != page) return;
        _selectWhenShown = null;
        var nearest = items.Select((item, index) => (item, index))
            .OrderBy(c => Math.Abs(c.item.Box.Center.X - wanted.Center.X) + Math.Abs(c.item.Box.Center.Y - wanted.Center.Y))
            .FirstOrDefault();
        if (nearest.item is null
            || Math.Abs(nearest.item.Box.Center.X - wanted.Center.X) + Math.Abs(nearest.item.Box.Center.Y - wanted.Center.Y) > 0.02)
            return;
        SelectContent((page, nearest.item, frames[nearest.index]));
    }
}
