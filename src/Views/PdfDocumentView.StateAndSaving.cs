/*
 * Keeps the state of a PDF page view: the annotation tools, the selection, the placing of
 * signature and stamp images, saving, and one drawing overlay per page. Every tool change goes
 * through SetTool, which ends any shape in progress, drops or keeps the pending image, updates
 * cursors and modes, and raises StateChanged last. Saving takes a snapshot of the annotations and
 * the bookmarks to write. It applies them to _fileBytes on a background task, passes protected
 * documents through ForSaving, and then calls MarkSaved to clear the dirty flags. Each overlay
 * canvas is measured in PDF points and scaled to its page's on-screen box, so annotation
 * coordinates stay in page points.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Docnet.Core;
using Docnet.Core.Models;
using System.Runtime.InteropServices;
using System.Speech.Recognition;
using System.Speech.Synthesis;

namespace PdfApp.Views;

public sealed partial class PdfDocumentView : UserControl, IDisposable
{
    const double InkWidth = 2;
    const double ShapeWidth = 2;
    const double NoteSize = 20;
    const double TextSize = 12;
    const double DefaultImageWidth = 160;
    /// <summary>
    /// The widest a placed image may be, in pixels; BeginPlacing scales wider bitmaps down to this
    /// width and keeps their aspect ratio.
    /// </summary>
    const int MaxImagePixels = 1600;
    const int TextRasterScale = 4;

    /// What has been drawn but not yet written into the file, per page.
    readonly Canvas[] _overlays;
    readonly List<PageAnnotation> _annotations = [];
    Bitmap? _pendingBitmap;              // The image shown while placing, in screen pixels.
    RasterImage? _pendingImage;            // The same image in the PDF's own format.
    string? _pendingLabel;               // The text a stamp was made from.
    PageAnnotation? _active;             // The shape being dragged out.
    Point _dragStart;
    bool _moving;
    bool _dragMoved;
    Point _moveOrigin;
    bool _dirty;
    /// The most recently chosen cursor tool, which ResetTool returns to.
    AnnotationTool _baseTool;

    PageAnnotation? _selected;
    readonly Rectangle _selectionFrame = new()
    {
        Fill = Brushes.Transparent,
        Stroke = new SolidColorBrush(Color.FromRgb(0x35, 0x70, 0xC0)),
        StrokeThickness = 1,
        IsHitTestVisible = false,
    };

    TreeView? _bookmarkTree;
    TextBlock? _bookmarksEmpty;
    List<Bookmark> _bookmarks = [];   // What the PDF had, until the editor shows it.
    string _bookmarksSaved = "";      // What was written when the file was last saved.
    string _bookmarksInFile = "";     // What _fileBytes holds.
    bool _bookmarksLoaded;
    Bookmark? _bookmarkPressed;       // Where a drag started.
    Point _bookmarkPressAt;
    bool _bookmarkDragging;
    bool _bookmarkDragEnded;          // Ignore the drop events a cancel sends with it.
    (Bookmark Target, DropPlace Where, Border Row)? _bookmarkDrop;

    /// <summary>
    /// 50L &lt;&lt; 20 is 52,428,800 bytes, which is 50 MiB.
    /// </summary>
    const long MaxAttachmentBytes = 50L << 20;   // Mail servers and mail programs refuse larger files.
    const string PaperclipPath = "M11.7722 3.74407C14.1136 1.40049 17.9126 1.40049 20.2558 3.74363C22.5388 6.0267 22.5974 9.69191 20.4314 12.0458L20.2432 12.2432L11.4432 21.0414L11.4066 21.0717C9.94541 22.3884 7.69141 22.3437 6.28404 20.9363C4.96502 19.6173 4.8429 17.5546 5.91769 16.0979C5.94103 16.0525 5.96928 16.0088 6.00249 15.9677L6.05605 15.908L6.14295 15.8203L6.28404 15.6724L6.28695 15.6753L13.7227 8.22096C13.9886 7.95434 14.4052 7.92958 14.6991 8.14704L14.7834 8.21955C15.05 8.48546 15.0747 8.90209 14.8573 9.19599L14.7848 9.28021L7.19015 16.8933C6.47251 17.7689 6.52239 19.0632 7.33979 19.8806C8.16885 20.7096 9.4885 20.7491 10.3643 19.999L19.197 11.1685C20.9525 9.41089 20.9525 6.56165 19.1951 4.80429C17.4927 3.10185 14.7655 3.04865 12.999 4.64469L12.8312 4.80429L12.8186 4.8186L3.28228 14.3549C2.98939 14.6478 2.51452 14.6478 2.22162 14.3549C1.95536 14.0887 1.93115 13.672 2.149 13.3784L2.22162 13.2943L11.7705 3.74363L11.7722 3.74407Z";

    readonly List<UndoStep> _undo = [];
    List<PageAnnotation>? _collecting;     // Strokes of the current pen stroke.
    PolyAnnotation? _poly;                 // The line or polygon being clicked out.

    bool _erasing;
    List<PageAnnotation>? _erased;
    bool _replacingText;
    bool _drawingCallout;

    ListBox? _commentList;
    TextBlock? _commentsEmpty;
    List<PdfComment>? _fileComments;
    bool _loadingFileComments;
    bool _commentsRefreshQueued;

    const double PageMargin = 16;
    const double PageGap = 12;
    const int KeepAround = 1;
    const double MinZoom = 0.1;
    const double MaxZoom = 4;
    const double ZoomStep = 1.25;
    /// <summary>
    /// One point is 4/3 of a pixel.
    /// </summary>
    const double PointsToPixels = 1.3333333333333333;
    readonly byte[] _fileBytes;
    readonly ListBox _thumbnails;
    readonly ScrollViewer _scroll;
    readonly Grid _grid;
    readonly Control _rail;
    readonly StackPanel _pagesPanel;
    readonly List<Image> _thumbnailImages;
    readonly Border[] _papers;
    readonly LayoutTransformControl[] _turners;
    readonly LayoutTransformControl[] _thumbnailTurners;
    readonly Image[] _pageImages;
    readonly double[] _widthPoints;
    readonly double[] _heightPoints;
    readonly double[] _boxWidth;
    readonly double[] _boxHeight;
    readonly double[] _renderedFactor;
    PdfiumDocument _renderer;
    bool _started;
    bool _disposed;
    bool _syncingSelection;
    bool _pumping;
    int _renderGeneration;
    int _firstVisible;
    int _lastVisible;
    int _preferredPage;
    double _preferredOffsetY;
    int _viewRotation;
    double _pinchZoom;

    readonly Dictionary<int, List<ContentItem>> _contentItems;
    readonly List<Control> _contentFrames;
    Task? _contentLoading;
    readonly HashSet<int> _framedPages;
    (int, Rect)? _selectWhenShown;
    DispatcherTimer? _nudgeTimer;
    Vector _nudged;
    (int Page, ContentItem Item, Border Frame)? _contentSelected;
    Border? _resizeHandle;
    bool _resizing;
    Rect _dragBox;
    TextBox? _contentEditor;
    RasterImage? _contentPicture;
    Size _contentPictureSize;
    const int FramesAround = 2;
    byte[]? _renderBytes;

    readonly Dictionary<string, FieldState> _fieldStates = [];
    readonly List<FieldControl> _fileFieldControls = [];
    bool _formDirty;
    bool _fieldUpdating;
    string? _lastRadioGroup;
    List<FileLink>[]? _fileLinks;
    FileLink? _pressedFileLink;

    const double DragThreshold = 6;
    int _dragFrom;
    Point _dragPress;
    bool _draggingPages;
    IReadOnlyList<int>? _selectionAtPress;
    ListBoxItem? _dropMark;
    int _dropTarget;
    (double, double)[]? _pageSizes;
    bool _redactingText;

    const double SidePaneWidth = 250;
    const double MinThumbnailSize = 90;
    const double MaxThumbnailSize = 220;
    const double DefaultThumbnailSize = 130;
    readonly Dictionary<SidePane, ToggleButton> _railButtons;
    readonly Dictionary<SidePane, Control> _paneFrames;
    bool _paneChosen;
    double _thumbnailSizeShown;
    int _thumbnailRun;
    Slider? _thumbnailSlider;
    DispatcherTimer? _thumbnailTimer;
    TextBlock? _commentsTotal;
    Button? _deleteCommentButton;
    PathIcon? _showCommentsIcon;
    bool? _eyeShowsVisible;

    ListBox? _attachmentList;
    TextBlock? _attachmentsEmpty;
    TextBlock? _attachmentsTotal;
    Button? _saveAttachmentButton;
    Button? _deleteAttachmentButton;
    List<PdfAttachment>? _fileAttachments;
    bool _loadingFileAttachments;

    readonly List<Control> _editTools;

    // The raw signed file and its password, for re-locking a saved copy.
    byte[]? _signatureBytes;
    string? _signaturePassword;
    Task<List<PdfSignatureInfo>>? _signatures;
    byte[]? _exactCopy;
    StackPanel? _signatureList;
    TextBlock? _signaturesEmpty;
    TextBlock? _signaturesTotal;
    TextBlock? _signaturesChanged;

    const double TextScale = 4;
    const double CapturePixelsPerPoint = 2.0833333333333335;

    readonly Dictionary<int, Task<TextPage>> _textLoads = [];
    Docnet.Core.Readers.IDocReader? _textReader;
    bool _selectingText;
    MarkupKind? _markingText;
    int _textDragPage;
    Point _textPress;
    Point _textLast;
    int _textPage;
    int _textStart;
    int _textEnd;
    List<Rect>? _textLines;
    Avalonia.Controls.Shapes.Path _textSelectionPath = new()
    {
        Fill = new SolidColorBrush(Color.FromArgb(0x78, 0x35, 0x70, 0xC0)),
        IsHitTestVisible = false,
    };

    bool _panning;
    Point _panStart;
    Vector _panOffset;
    bool _capturing;
    int _capturePage;
    Point _captureStart;
    Rect _captureArea;
    readonly Rectangle _captureFrame;
    string? _findQuery;
    int _findPage;
    int _findIndex;

    const double LensSize = 240;
    const double LensMagnification = 2.5;
    const double GridStepPoints = 28.346456692913385;
    const int MaxHistory = 100;
    int[][]? _rows;
    int[]? _rowOf;
    StackPanel[]? _rowPanels;
    int _shownRow;
    DateTime _lastTurn;
    readonly List<ViewPlace> _back;
    readonly List<ViewPlace> _forward;
    bool _restoringView;
    readonly Canvas _lensLayer;
    Border? _lens;
    Image? _lensImage;
    LayoutTransformControl? _lensTurner;
    (int Page, Point Point)? _lensRequest;
    bool _lensBusy;
    GridLines[]? _gridLines;
    DispatcherTimer? _autoScroll;
    double _autoScrollCarry;

    // Annotation tools.

    public AnnotationTool Tool { get; private set; }

    public AnnotationTool BaseTool => _baseTool;

    public static bool IsBaseTool(AnnotationTool tool) => tool is AnnotationTool.Pan or
        AnnotationTool.SelectText or AnnotationTool.SelectAnnotations or AnnotationTool.SelectFields;

    public bool HasSelectedAnnotation => _selected is not null;
    /// <summary>
    /// Drawing marks the view dirty, but that counts only while annotations remain, so a dirty flag
    /// with every annotation gone is not reported as a change.
    /// </summary>
    public bool HasUnsavedChanges => (_dirty && _annotations.Count > 0)
        || PagesChanged || FormChanged || SecurityChanged || BookmarksChanged;

    /// Whether the open document has any markup.
    public bool HasAnnotations => _annotations.Any(a => a is not RedactAnnotation);
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so page-level undo is offered only when no markup other
    /// than redactions exists.
    /// </summary>
    public bool CanUndo => CanUndoAnnotations || PageHistory.Count > 0 && !HasAnnotations;

    public void SetTool(AnnotationTool tool)
    {
        // The shape in progress is finished while Tool still holds the old tool.
        FinishShape();
        // Choosing any markup tool turns the comments layer back on if it was hidden.
        if (!IsBaseTool(tool) && !IsViewTool(tool) && !IsContentTool(tool) && !CommentsVisible)
            SetCommentsVisible(true);

        // A stamp without an image falls back to the last cursor tool.
        var placing = tool is AnnotationTool.Signature or AnnotationTool.Stamp;
        if (placing && _pendingImage == null) tool = _baseTool;
        // Any tool other than Signature or Stamp discards the pending image and label, so a later
        // stamp choice can't reuse a stale one.
        if (!placing)
        {
            _pendingBitmap = null;
            _pendingImage = null;
            _pendingLabel = null;
        }
        // Only the cursor tools become the tool that ResetTool returns to.
        if (IsBaseTool(tool)) _baseTool = tool;
        // A selection survives only under Pan and the annotation and field select tools; every
        // other tool clears it.
        if (tool is not (AnnotationTool.Pan or AnnotationTool.SelectAnnotations or AnnotationTool.SelectFields))
            SelectAnnotation(null);
        Tool = tool;
        if (tool != AnnotationTool.Magnifier) HideLens();

        _scroll.Cursor = tool == AnnotationTool.Pan ? HandCursor : null;
        // Pan is tested before UsesText, so Pan always gets the hand cursor even if UsesText would
        // accept it.
        _pagesPanel.Cursor = tool switch
        {
            AnnotationTool.Pan => HandCursor,
            _ when UsesText(tool) => TextCursor,
            AnnotationTool.SelectAnnotations or AnnotationTool.SelectFields or AnnotationTool.EditContent => null,
            AnnotationTool.Typewriter or AnnotationTool.AddContentText => new Cursor(StandardCursorType.Ibeam),
            _ => ToolCursor,
        };

        if (UsesText(tool)) PrefetchVisibleText();
        UpdateLinkHitTesting();
        UpdateFormMode();
        UpdateEditMode();
        // Raised last, so listeners see the final Tool, cursor and modes.
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ResetTool() => SetTool(_baseTool);

    /// Removes the selected annotation, or the selected area's contents.
    public bool DeleteSelected()
    {
        // A selected content area takes priority over a selected annotation.
        if (DeleteSelectedContent()) return true;
        if (_selected is null) return false;
        // The whole group is removed and recorded as one undo step.
        RemoveGroup(_selected);
        return true;
    }

    public void ClearSelection()
    {
        SelectAnnotation(null);
        ClearTextSelection();
    }
    void SelectAnnotation(PageAnnotation? annotation)
    {
        (_selectionFrame.Parent as Canvas)?.Children.Remove(_selectionFrame);
        _selected = annotation;
        if (annotation is not null)
        {
            ((Panel)_overlays[annotation.Page]).Children.Add(_selectionFrame);
            UpdateSelectionFrame();
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    void UpdateSelectionFrame()
    {
        if (_selected is null) return;
        // Union of every group member's bounds, grown by 3 on each side. For example, members at
        // (10,10,20,20) and (40,40,10,10) unite to (10,10,40,40), and the frame becomes
        // (7,7,46,46) in page points.
        var bounds = Members(_selected).Select(a => a.Bounds).Aggregate((a, b) => a.Union(b)).Inflate(3);
        Canvas.SetLeft(_selectionFrame, bounds.X);
        Canvas.SetTop(_selectionFrame, bounds.Y);
        _selectionFrame.Width = bounds.Width;
        _selectionFrame.Height = bounds.Height;
    }

    /// A signature drawn onto its own transparent bitmap, ready to be dragged into place.
    public void BeginSignature(Bitmap bitmap) =>
        BeginPlacing(bitmap, AnnotationTool.Signature);

    public void BeginStamp(StampKind kind)
    {
        var (bitmap, text) = Stamps.Render(kind);
        // The using statement holds the bitmap that Render returned, so that bitmap is disposed
        // while the variable is reassigned to the cropped copy that is kept.
        using (bitmap) bitmap = Crop(bitmap, new PixelRect(bitmap.PixelSize));
        BeginPlacing(bitmap, AnnotationTool.Stamp, text);
    }

    internal void BeginStamp(Stamps.Custom stamp)
    {
        // Custom stamps are rendered from their own text, palette entry and date, then cropped the
        // same way as the built-in kinds.
        var rendered = Stamps.Render(stamp.Text, Stamps.CustomColors[stamp.Color], stamp.Date);
        Bitmap bitmap;
        using (rendered) bitmap = Crop(rendered, new PixelRect(rendered.PixelSize));
        BeginPlacing(bitmap, AnnotationTool.Stamp, stamp.Text);
    }

    void BeginPlacing(Bitmap bitmap, AnnotationTool tool, string? label = null)
    {
        if (bitmap.PixelSize.Width > MaxImagePixels)
        {
            // Multiplying before dividing keeps integer precision: 3200×1000 becomes 1600×500. Max
            // keeps at least one row, so 4000×2 gives 0 and is raised to 1.
            var height = Math.Max(1, bitmap.PixelSize.Height * MaxImagePixels / bitmap.PixelSize.Width);
            bitmap = bitmap.CreateScaledBitmap(
                new PixelSize(MaxImagePixels, height), BitmapInterpolationMode.HighQuality);
        }
        _pendingBitmap = bitmap;
        _pendingImage = ToRaster(bitmap);
        _pendingLabel = label;
        // SetTool comes after the fields are set, because SetTool checks _pendingImage and would
        // fall back to the base tool if it were still null.
        SetTool(tool);
    }

    /// Everything that belongs to the same drawn shape.
    IEnumerable<PageAnnotation> Members(PageAnnotation annotation) => annotation.Group is null
        ? [annotation]
        : [.. _annotations.Where(a => a.Group == annotation.Group)];

    void RemoveGroup(PageAnnotation annotation)
    {
        // The members are copied to a list first, so removing them doesn't change the sequence
        // being iterated.
        var items = Members(annotation).ToList();
        foreach (var item in items) Remove(item);
        _undo.Add(new(items, false, null, default));
    }

    /// The current document, annotations and outline included, for another tool that
    /// needs to open or print it; the file itself is never changed.
    public async Task<byte[]> GetPrintableBytesAsync()
    {
        var items = Snapshot();
        var bookmarks = BookmarksToWrite();
        // With nothing to add, the file's own bytes are returned without a copy.
        if (items.Count == 0 && bookmarks is null) return _fileBytes;
        // The array is read into a local before Task.Run, so the background work uses the bytes as
        // they were when the call started.
        var bytes = _fileBytes;
        return await Task.Run(() =>
        {
            // Bookmarks are applied first, and the annotations are then written onto the
            // bookmarked bytes.
            var source = bookmarks is null ? bytes : PageTools.SetBookmarks(bytes, bookmarks);
            return items.Count == 0 ? source : PdfAnnotationWriter.WriteToBytes(source, items);
        });
    }

    /// Writes the whole document, annotations included, to a new file.
    public async Task SaveCopyAsync(string path)
    {
        // The bytes before the write become SavedBytes in MarkSaved.
        var before = _fileBytes;
        var changed = HasUnsavedChanges;
        await WriteDocumentAsync(path);
        if (changed) _exactCopy = null;   // It now holds the annotations; the file below doesn't.
        MarkSaved(before);
    }

    public async Task SaveInPlaceAsync()
    {
        var before = _fileBytes;
        // The temporary file sits in the same directory as the target, so the replace or move
        // stays on one volume. The ~ prefix and a GUID keep its name from clashing with other
        // files.
        var directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(FilePath))!;
        var temp = System.IO.Path.Combine(directory,
            $"~{System.IO.Path.GetFileNameWithoutExtension(FilePath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            KeepPermissions(FilePath, temp);
            await WriteDocumentAsync(temp);
            await Task.Run(() =>
            {
                // Replaces with no backup file and ignores metadata errors; Move covers a target
                // that has been deleted since it was opened.
                if (File.Exists(FilePath)) File.Replace(temp, FilePath, null, true);
                else File.Move(temp, FilePath);
            });
        }
        finally
        {
            // Runs whether the write failed or succeeded; after a successful replace or move the
            // temporary file no longer exists.
            if (File.Exists(temp)) File.Delete(temp);
        }
        _exactCopy = null;
        if (SecurityChanged)   // The file now holds the protection it was saved with.
        {
            OriginalProtection = Protection;
            // Revision 4 is used only when protection exists without AES-256; AES-256 protection
            // gets 6, and so does a null Protection.
            SecurityRevision = Protection is { Aes256: false } ? 4 : 6;
        }
        MarkSaved(before);
        await ReloadSignaturesAsync();   // New field values and signatures may come with the save.
    }

    /// Creates the temporary file with the original's Unix permissions, so the file
    /// that replaces the original keeps them.
    static void KeepPermissions(string original, string temp)
    {
        // Unix modes don't apply on Windows, and with no original there is no mode to copy.
        if (OperatingSystem.IsWindows() || !File.Exists(original)) return;
        try
        {
            // Creates an empty file with the original's mode. The later write opens this existing
            // file, and opening an existing file on Unix doesn't reset its mode. CreateNew fails
            // if the name already exists, and that IOException is swallowed below.
            using var keep = new FileStream(temp, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = File.GetUnixFileMode(original),
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The save itself is more important than its permissions.
        }
    }

    async Task WriteDocumentAsync(string path)
    {
        var items = Snapshot();
        var bookmarks = BookmarksToWrite();
        var bytes = _fileBytes;
        // Fast path: nothing was added and neither pages nor security changed, so the exact copy
        // is written byte for byte.
        if (_exactCopy is not null && items.Count == 0 && bookmarks is null
            && !PagesChanged && !SecurityChanged)
        {
            await File.WriteAllBytesAsync(path, _exactCopy);
            return;
        }
        if (bookmarks is not null)
            bytes = await Task.Run(() => PageTools.SetBookmarks(bytes, bookmarks));
        // Without protection, the writer writes straight to the target path.
        if (Protection is null)
        {
            await Task.Run(() => PdfAnnotationWriter.Write(bytes, items, path));
            return;
        }
        // The result is locked again before it is written.
        var locked = await Task.Run(() => ForSaving(
            items.Count == 0 ? bytes : PdfAnnotationWriter.WriteToBytes(bytes, items)));
        await File.WriteAllBytesAsync(path, locked);
    }

    void MarkSaved(byte[] before)
    {
        // Every change flag is cleared together, so HasUnsavedChanges reads false until the next
        // edit.
        _dirty = false;
        _formDirty = false;
        SecurityChanged = false;
        MarkBookmarksSaved();
        SavedBytes = before;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    // Drawing.

    Canvas CreateOverlay(int page)
    {
        // The Tag records the page index. A transparent background, unlike a null one, is
        // hit-testable, so presses anywhere on the page reach the handlers below.
        var overlay = new Canvas
        {
            Tag = page,
            Background = Brushes.Transparent,
        };
        // Keeps drawn shapes from spilling past the page edge.
        overlay.ClipToBounds = true;
        overlay.HorizontalAlignment = HorizontalAlignment.Left;
        overlay.VerticalAlignment = VerticalAlignment.Top;
        // The scale set in LayoutOverlay grows from the top-left corner, matching the canvas's
        // point coordinates.
        overlay.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Relative);
        overlay.PointerPressed += OnOverlayPressed;
        overlay.PointerMoved += OnOverlayMoved;
        overlay.PointerReleased += OnOverlayReleased;
        overlay.ContextMenu = CreateTextMenu(page);
        return overlay;
    }

    void LayoutOverlay(int page)
    {
        var overlay = _overlays[page];
        // The canvas keeps the page's point size and is scaled to the shown box. For example, a
        // 612×792 page in an 816×1056 box scales by 1.3333 on each axis.
        overlay.Width = _widthPoints[page];
        overlay.Height = _heightPoints[page];
        overlay.RenderTransform = new ScaleTransform(
            _boxWidth[page] / _widthPoints[page],
            _boxHeight[page] / _heightPoints[page]);
        // Links and form fields are placed after the overlay is resized, so they follow each
        // layout change.
        PlaceFileLinks(page);
        PlaceFormFields(page);
    }

    /// <summary>
    /// Keeps a pointer position inside the page in points. For example, (-5, 900) on a 612×792 page
    /// becomes (0, 792).
    /// </summary>
    Point ClampToPage(int page, Point point) =>
        new(Math.Clamp(point.X, 0, _widthPoints[page]),
            Math.Clamp(point.Y, 0, _heightPoints[page]));
}
