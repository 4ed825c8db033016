/*
 * Builds the page annotations of a document view, places their controls on per-page overlay
 * canvases, and turns them into saved records. It also creates the Bookmarks pane. New text boxes
 * come from AddTextBox, and every annotation goes through Add, which attaches its context menu,
 * shows its visual on the page's overlay and can record it for undo. Remove and MarkChanged undo
 * that placement and flag the document as changed. Snapshot walks the live annotation list and
 * divides each coordinate by its page's size; text boxes are first rasterised through RenderText
 * and ToRaster. The remaining static helpers supply markup strips, wave geometry, bounds and hit
 * distances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using AvaloniaPath = Avalonia.Controls.Shapes.Path;
using static PdfApp.Localization.Loc;

namespace PdfApp.Views;

public sealed partial class PdfDocumentView : UserControl, IDisposable
{
    /// <summary>
    /// Creates a text annotation whose visual is a live TextBox. With no text the box is new: it
    /// takes the keyboard once loaded, and the tool returns to _baseTool. With text the annotation
    /// is being restored, so the box is filled and the current tool is kept.
    /// </summary>
    TextAnnotation AddTextBox(int page, Point point, bool framed,
        object? group = null, AnnotationTool? style = null, string? text = null)
    {
        // Without an explicit style, framed boxes take the TextBox tool's style and unframed ones
        // the Typewriter's.
        var annotation = Styled(new TextAnnotation
        {
            Page = page, Position = point, Framed = framed, Group = group,
        }, style ?? (framed ? AnnotationTool.TextBox : AnnotationTool.Typewriter));
        // MinHeight 0 lets the box shrink to its text; only framed boxes get a border and a white
        // fill.
        var box = new TextBox
        {
            FontSize = TextSize, AcceptsReturn = true, MinWidth = 60, MinHeight = 0,
            Padding = new Thickness(3, 2),
            BorderThickness = new Thickness(framed ? 1 : 0),
            BorderBrush = framed ? TextBoxLine : null,
            Background = framed ? Brushes.White : Brushes.Transparent,
            Foreground = Brushes.Black,
        };
        // Keep the same border and fill while the box is focused or hovered.
        var edge = framed ? TextBoxLine : Brushes.Transparent;
        var fill = framed ? (IBrush)Brushes.White : Brushes.Transparent;
        box.Resources["TextControlBorderBrushFocused"] = edge;
        box.Resources["TextControlBorderBrushPointerOver"] = edge;
        box.Resources["TextControlBackgroundFocused"] = fill;
        box.Resources["TextControlBackgroundPointerOver"] = fill;
        // Visual must be set before Add, which puts it on the page overlay and styles it.
        annotation.Visual = box;
        // Catch the press on the way down, before the box itself sees it.
        box.AddHandler(PointerPressedEvent, (_, e) =>
            OnTextBoxPressed(annotation, box, e), RoutingStrategies.Tunnel);
        // The toolbar is refreshed on each edit so it follows the box's current text.
        box.TextChanged += (_, _) => UpdateToolbar();
        // Leaving the box commits it through CommitTextBox.
        box.LostFocus += (_, _) => CommitTextBox();

        // The view takes focus at once, but the box can only take it in Loaded, because it joins
        // the overlay later, in Add.
        if (text is null)
        {
            Focus();
            box.Loaded += (_, _) =>
            {
                // Own the keyboard.
                box.Focus();
                UpdateToolbar();
            };
        }
        else
        {
            box.Text = text;
        }
        // Both new and restored boxes go through Add with the default record flag, so both are
        // recorded.
        Add(annotation);
        // A restored box leaves the current tool alone.
        if (text is not null)
        {
            return annotation;
        }
        SetTool(_baseTool);
        return annotation;
    }

    /// <summary>Under the selection tools, a left press on a text box that
    /// does not hold the keyboard starts dragging that box; the tunnelling
    /// handler takes the press before the box does.</summary>
    void OnTextBoxPressed(TextAnnotation annotation, TextBox box,
        PointerPressedEventArgs e)
    {
        // The press is left to the box when it holds the keyboard (so clicks place the caret),
        // when no selection tool is active, when the page has no overlay, or while _poly is being
        // drawn.
        if (box.IsKeyboardFocusWithin
            || Tool is not (AnnotationTool.Pan or AnnotationTool.SelectAnnotations)
            || annotation.Page >= _overlays.Length || _poly is not null)
        {
            return;
        }
        var canvas = _overlays[annotation.Page];
        if (!e.GetCurrentPoint(canvas).Properties.IsLeftButtonPressed)
        {
            return;
        }
        // Both the drag start and the move origin begin at the clamped press point, and _dragMoved
        // starts false so a press without movement can be told apart from a drag.
        var point = ClampToPage(annotation.Page, e.GetPosition(canvas));
        _dragStart = _moveOrigin = point;
        _dragMoved = false;
        _moving = true;
        _active = annotation;
        // Capturing on the canvas sends the following moves to the canvas's handlers; marking the
        // event handled keeps it from routing on to the box.
        e.Pointer.Capture(canvas);
        e.Handled = true;
    }

    /// <summary>
    /// Registers an annotation on its page. Every annotation except a text annotation gets a
    /// context menu matched to its type, and each of these menus ends with Delete; text boxes keep
    /// their own menu.
    /// </summary>
    void Add(PageAnnotation annotation, bool record = true)
    {
        if (annotation is not TextAnnotation)
        {
            // Each menu header is bound to a localisation key through Loc.Bind, rather than set as
            // a fixed string.
            MenuItem Item(string key, Action action)
            {
                var item = new MenuItem();
                Localization.Loc.Bind(item, MenuItem.HeaderProperty, key);
                item.Click += (_, _) => action();
                return item;
            }
            var items = new List<MenuItem>();
            if (annotation is LinkAnnotation link)
            {
                items.Add(Item("Cmd.OpenLink", () =>
                    FollowLink(link.Uri, link.TargetPage)));
                items.Add(Item("Cmd.EditLink", () => EditLink(link)));
            }
            if (annotation is FileAnnotation file)
            {
                items.Add(Item("Cmd.SaveAttachment", () => SaveAttachmentAsync(file)));
            }
            if (annotation is FieldAnnotation field)
            {
                // The task from the async property editor is discarded.
                items.Add(Item("Form.Properties", () => _ = EditFieldPropertiesAsync(field)));
            }
            // Delete removes the annotation's whole group through RemoveGroup, not just this one
            // annotation.
            items.Add(Item("Cmd.Delete", () => RemoveGroup(annotation)));
            annotation.Visual.ContextMenu = new ContextMenu { ItemsSource = items };
        }
        // annotation.Page must be a valid index into _overlays here, or the next line throws.
        _annotations.Add(annotation);
        _overlays[annotation.Page].Children.Add(annotation.Visual);
        // Fields and redactions stay visible whatever the annotation filter says.
        annotation.Visual.IsVisible = CommentsVisible ||
            annotation is FieldAnnotation or RedactAnnotation;
        // Style first, then the visual update, once the control is on the canvas.
        annotation.ApplyStyle();
        annotation.UpdateVisual();
        // Passing record as false adds the annotation without calling RecordAdded.
        if (record)
        {
            RecordAdded(annotation);
        }
        CommentsChanged();
    }

    /// <summary>
    /// Takes an annotation off its page; one that is not in the list is ignored, so removing it
    /// twice does nothing.
    /// </summary>
    void Remove(PageAnnotation annotation)
    {
        if (!_annotations.Remove(annotation))
        {
            return;
        }
        // The selection is cleared before the visual leaves the canvas.
        if (_selected == annotation)
        {
            SelectAnnotation(null);
        }
        _overlays[annotation.Page].Children.Remove(annotation.Visual);
        MarkChanged();
        CommentsChanged();
    }

    /// <summary>The document changed: saving is worth offering again and the
    /// Comments list is rebuilt.</summary>
    void MarkChanged()
    {
        _dirty = true;
        StateChanged?.Invoke(this, EventArgs.Empty);
        CommentsChanged();
    }

    /// <summary>Current annotations in PDF space, for writing into the file
    /// or into another document; form fields are added after them.</summary>
    List<SavedAnnotation> Snapshot()
    {
        var saved = new List<SavedAnnotation>();
        foreach (var annotation in _annotations)
        {
            // Coordinates are divided by the page's width and height from _widthPoints and
            // _heightPoints; for example an X of 306 on a page 612 wide is stored as 0.5.
            var page = annotation.Page;
            var width = _widthPoints[page];
            var height = _heightPoints[page];
            Rect PdfRect(Rect area) => new(area.X / width, area.Y / height, area.Width / width, area.Height / height);
            Point PdfPoint(Point point) => new(point.X / width, point.Y / height);
            switch (annotation)
            {
                // A markup stores its area and also the strip that LineStrip derives for its kind.
                case HighlightAnnotation markup:
                    saved.Add(new SavedHighlight(page, PdfRect(markup.Area), markup.Kind,
                        PdfRect(LineStrip(markup.Area, markup.Kind)), markup.Color));
                    break;
                case InkAnnotation ink:
                    saved.Add(new SavedInk(page, ink.Points.Select(PdfPoint).ToArray(),
                        ink.Width, ink.Color, ink.Marker));
                    break;
                // A note is stored as a NoteSize square at its position.
                case NoteAnnotation note:
                    saved.Add(new SavedNote(page,
                        PdfRect(new Rect(note.Position, new Size(NoteSize, NoteSize))),
                        note.Text, note.Color));
                    break;
                // The image record takes null in the slot where text boxes put their text, and
                // carries the label instead.
                case ImageAnnotation image:
                    saved.Add(new SavedImage(page, PdfRect(image.Area),
                        image.Image, null, image.Label));
                    break;
                case RectangleAnnotation rectangle:
                    saved.Add(new SavedRectangle(page, PdfRect(rectangle.Area), rectangle.Width,
                        rectangle.Color, rectangle.Round));
                    break;
                // Links without a target match no case and are left out.
                case LinkAnnotation link when link.HasTarget:
                    saved.Add(new SavedLink(page, PdfRect(link.Area), link.Uri, link.TargetPage));
                    break;
                case ArrowAnnotation arrow:
                    saved.Add(new SavedArrow(page, PdfPoint(arrow.From), PdfPoint(arrow.To),
                        arrow.Width, arrow.Color, arrow.Head));
                    break;
                // This case must stay ahead of the general poly case, or measurements would be
                // saved as plain shapes. A measurement with fewer than two points matches here and
                // is dropped, without reaching the next case.
                case PolyAnnotation line when line.Measure is MeasureKind kind:
                    if (line.Points.Count >= 2)
                    {
                        saved.Add(new SavedMeasure(page, line.Points.Select(PdfPoint).ToArray(),
                            kind, line.MeasureText, PdfRect(line.LabelArea),
                            line.Width, line.Color, line.Scale));
                    }
                    break;
                // Shapes with fewer than two points match no case and are not saved.
                case PolyAnnotation shape when shape.Points.Count >= 2:
                    saved.Add(new SavedPoly(page, shape.Points.Select(PdfPoint).ToArray(),
                        shape.Closed, shape.Width, shape.Color));
                    break;
                case CaretAnnotation caret:
                    saved.Add(new SavedCaret(page, PdfRect(caret.Bounds), caret.Text,
                        caret.Color));
                    break;
                case FileAnnotation attachment:
                    saved.Add(new SavedFile(page, PdfRect(attachment.Bounds), attachment.Name,
                        attachment.Data));
                    break;
                // Empty or whitespace-only boxes are skipped. Others are saved as an image that
                // keeps the box text alongside it, sized from the laid-out size rather than the
                // box's own.
                case TextAnnotation text:
                    var box = (TextBox)text.Visual;
                    if (!string.IsNullOrWhiteSpace(box.Text))
                    {
                        var (raster, size) = RenderText(box, text.Framed, text.Color);
                        saved.Add(new SavedImage(page,
                            PdfRect(new Rect(text.Position, size)), raster, box.Text, null));
                    }
                    break;
            }
        }
        // Form fields are appended after all annotations.
        AddFormSnapshot(saved);
        return saved;
    }

    /// <summary>Rasterises a text box with Avalonia's own layout, for writing
    /// into the PDF as an image.</summary>
    /// <param name="color">The text colour when unframed, the border colour
    /// when framed.</param>
    /// <returns>The raster and the laid-out size.</returns>
    static (RasterImage Image, Size Size) RenderText(TextBox box, bool framed,
        Color color)
    {
        // A TextBlock copies the box's text, font, direction and padding. A framed box is drawn as
        // black text on white inside a one-unit border in the colour; an unframed box is drawn as
        // coloured text with no background.
        Control body = new TextBlock
        {
            Text = box.Text,
            FontSize = box.FontSize,
            FontFamily = box.FontFamily,
            FlowDirection = box.FlowDirection,
            Foreground = framed ? Brushes.Black : Solid(color),
            Padding = box.Padding,
        };
        if (framed)
        {
            body = new Border
            {
                Child = body,
                BorderBrush = Solid(color),
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
            };
        }
        // Antialiased text and edges, whatever the surface's defaults.
        TextOptions.SetTextRenderingMode(body, TextRenderingMode.Antialias);
        RenderOptions.SetEdgeMode(body, EdgeMode.Antialias);
        // Measuring against infinity gives the text's natural, unwrapped size, which is then
        // arranged at exactly that size so Render has a laid-out tree.
        body.Measure(Avalonia.Size.Infinity);
        var size = body.DesiredSize;
        body.Arrange(new Rect(size));
        // Pixel size is the size in device-independent units times TextRasterScale, rounded up,
        // with at least one pixel. The DPI is scaled the same way, so a scale of 2 turns 100.2
        // units into 201 pixels while the bitmap still spans 100.2 units. The returned size is in
        // units, not pixels.
        using var surface = new RenderTargetBitmap(new PixelSize(
            Math.Max(1, (int)Math.Ceiling(size.Width * TextRasterScale)),
            Math.Max(1, (int)Math.Ceiling(size.Height * TextRasterScale))),
            new Vector(96 * TextRasterScale, 96 * TextRasterScale));
        surface.Render(body);
        return (ToRaster(surface), size);
    }

    /// <summary>Splits a bitmap into packed RGB bytes and, only when some
    /// pixel is not opaque, a separate alpha plane; premultiplied colour is
    /// straightened.</summary>
    internal static RasterImage ToRaster(Bitmap bitmap)
    {
        // A PNG round trip yields a plain bitmap to copy the pixels from.
        using var png = new MemoryStream();
        bitmap.Save(png, PngBitmapEncoderOptions.Default);
        png.Position = 0;
        using var plain = new Bitmap(png);
        // The writable bitmap fixes the format as premultiplied BGRA; the checks below still read
        // the actual format and alpha kind.
        using var writable = new WriteableBitmap(plain.PixelSize, new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (var buffer = writable.Lock())
        {
            // The first lock is released before the second, which reads the copied pixels back.
            plain.CopyPixels(buffer);
        }
        using var locked = writable.Lock();
        var width = locked.Size.Width;
        var height = locked.Size.Height;
        var rgba = locked.Format == PixelFormat.Rgba8888;
        var premultiplied = writable.AlphaFormat == AlphaFormat.Premul;
        // Output is tightly packed: three colour bytes and one alpha byte per pixel, with no row
        // padding.
        var bytes = new byte[width * height * 3];
        var alpha = new byte[width * height];
        var row = new byte[locked.RowBytes];
        var translucent = false;
        for (var y = 0; y < height; y++)
        {
            // Rows are copied one at a time because RowBytes can exceed width times four.
            Marshal.Copy(IntPtr.Add(locked.Address, y * locked.RowBytes), row, 0, row.Length);
            for (var x = 0; x < width; x++)
            {
                int first = row[x * 4];
                int second = row[x * 4 + 1];
                int third = row[x * 4 + 2];
                int a = row[x * 4 + 3];
                // In BGRA the first byte is blue and the third red; in RGBA they swap.
                var red = rgba ? first : third;
                var blue = rgba ? third : first;
                // Straight alpha throughout: every consumer composites alpha
                // the formula way, so scaling it again would double-darken.
                if (premultiplied && a is > 0 and < 0xFF)
                {
                    // Undoing premultiplication: a stored red of 64 at alpha 128 becomes 64 × 255
                    // / 128 = 127. The clamp catches overshoot from rounding. Fully transparent
                    // and fully opaque pixels skip the division.
                    red = Math.Min(0xFF, red * 0xFF / a);
                    second = Math.Min(0xFF, second * 0xFF / a);
                    blue = Math.Min(0xFF, blue * 0xFF / a);
                }
                var offset = y * width + x;
                bytes[offset * 3] = (byte)red;
                bytes[offset * 3 + 1] = (byte)second;
                bytes[offset * 3 + 2] = (byte)blue;
                alpha[offset] = (byte)a;
                // A single pixel below full opacity is enough to keep the alpha plane; otherwise
                // null is returned in its place.
                translucent |= a < 0xFF;
            }
        }
        return new RasterImage(width, height, bytes, translucent ? alpha : null);
    }

    static IBrush Solid(Color color) => new SolidColorBrush(color);

    /// <summary>The colour at the given opacity.</summary>
    static IBrush Translucent(Color color, byte alpha) => new SolidColorBrush(
        Color.FromArgb(alpha, color.R, color.G, color.B));

    /// <summary>The relevant edge of each text line plus a little extra.</summary>
    static Rect LineStrip(Rect area, MarkupKind kind)
    {
        // For squiggly marks the band is 16% of the line height, kept between 1.5 and 4, and
        // placed near the bottom. For a height of 10 that is a band of 1.6 whose top is 1.8 above
        // the bottom.
        if (kind == MarkupKind.Squiggly)
        {
            var amplitude = Math.Clamp(area.Height * 0.16, 1.5, 4.0);
            return new Rect(area.X, area.Bottom - amplitude - area.Height * 0.02,
                area.Width, amplitude);
        }
        // Line marks are 7% of the height, kept between 0.7 and 2.5. For a height of 20 the rule
        // is 1.4 thick; an underline's top sits 2.6 above the bottom, and a strikethrough is
        // centred 56% down from the top.
        var thickness = Math.Clamp(area.Height * 0.07, 0.7, 2.5);
        var top = kind == MarkupKind.Underline
            ? area.Bottom - thickness - area.Height * 0.06
            // roughly mid-height, the strikethrough's place
            : area.Top + area.Height * 0.56 - thickness / 2;
        return new Rect(area.X, top, area.Width, thickness);
    }

    /// <summary>A zigzag along the x axis, alternating between its lower and
    /// upper edge; the stroke keeps a core of 30 % of the depth.</summary>
    static Geometry Wave(double length, double depth)
    {
        // The core is 30% of the depth, at least 0.4, and the swing is the rest, at least 0.1.
        var solid = Math.Max(0.4, depth * 0.30);
        var swing = Math.Max(0.1, depth - solid);
        // Each segment is about 1.3 swings long, with at least two. For a length of 20 and a depth
        // of 3: core 0.9, swing 2.1, and 20 / 2.73 rounds up to 8 segments.
        var quarters = Math.Max(2, (int)Math.Ceiling(length / Math.Max(1, swing * 1.3)));
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            for (var q = 0; q <= quarters; q++)
            {
                // Even points lie at the lower edge, solid / 2 + swing, and odd points at solid /
                // 2, so the line alternates between the two.
                var at = new Point(length * q / quarters,
                    solid / 2 + (q % 2 == 0 ? swing : 0));
                if (q == 0)
                {
                    // The figure is neither filled nor closed; it is an open polyline.
                    g.BeginFigure(at, false);
                }
                else
                {
                    g.LineTo(at);
                }
            }
            g.EndFigure(false);
        }
        return geometry;
    }

    /// <summary>Preview of a markup: translucent ink for the highlighter, a
    /// thin rule for the line marks.</summary>
    static Control MarkupVisual(MarkupKind kind, Color color)
    {
        if (kind == MarkupKind.Highlight)
        {
            // Highlights are a plain rectangle at alpha 110 of 255, so the text shows through.
            return new Rectangle { Fill = Translucent(color, 110) };
        }
        // A transparent background, unlike no background, makes the holder hit-testable across its
        // whole area.
        var holder = new Panel { Background = Brushes.Transparent };
        // The squiggly path is created here without geometry; line marks are filled rectangles.
        Shape marked = kind == MarkupKind.Squiggly
            ? new AvaloniaPath { Stroke = Solid(color), StrokeJoin = PenLineJoin.Round }
            : new Rectangle { Fill = Solid(color) };
        marked.VerticalAlignment = VerticalAlignment.Top;
        holder.Children.Add(marked);
        return holder;
    }

    /// <summary>Smallest rectangle holding the points.</summary>
    static Rect PointBounds(IReadOnlyList<Point> points)
    {
        // A single point yields a zero-sized rectangle at that point.
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        foreach (var point in points)
        {
            minX = Math.Min(minX, point.X);
            minY = Math.Min(minY, point.Y);
            maxX = Math.Max(maxX, point.X);
            maxY = Math.Max(maxY, point.Y);
        }
        return new Rect(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>Distance a point is from a segment.</summary>
    static double DistanceToSegment(Point point, Point a, Point b)
    {
        // The point is projected onto the line through a and b, and the fraction along it is
        // clamped to 0–1 so the closest point stays on the segment. For a at (0,0), b at (10,0)
        // and a point at (15,3), the fraction 1.5 clamps to 1, and the distance to (10,0) is about
        // 5.83.
        var delta = b - a;
        var norm = delta.X * delta.X + delta.Y * delta.Y;
        // A degenerate segment is measured from its start point.
        var fraction = norm < 1e-9
            ? 0
            : Math.Clamp(((point.X - a.X) * delta.X + (point.Y - a.Y) * delta.Y) / norm,
                0, 1);
        var closest = new Point(a.X + delta.X * fraction, a.Y + delta.Y * fraction);
        return ((Vector)(point - closest)).Length;
    }

    /// <summary>The outline has changed since the last Save.</summary>
    internal bool BookmarksChanged => _bookmarksLoaded
        && Bookmark.Signature(_bookmarks) != _bookmarksSaved;

    /// <summary>The current bookmark tree when it differs from the file's
    /// outline, otherwise nothing.</summary>
    List<Bookmark>? BookmarksToWrite() => !_bookmarksLoaded
        || Bookmark.Signature(_bookmarks) == _bookmarksInFile
        ? null
        : Bookmark.CloneAll(_bookmarks);

    /// <summary>Records the tree as it now stands.</summary>
    void MarkBookmarksSaved() => _bookmarksSaved = Bookmark.Signature(_bookmarks);

    /// <summary>The Bookmarks pane: the outline of the file as a tree to
    /// expand and collapse, each entry jumping to its destination.</summary>
    Control CreateBookmarksPane()
    {
        // The tree allows a single selection.
        _bookmarkTree = new TreeView
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            SelectionMode = SelectionMode.Single,
        };
        _bookmarkTree.Tapped += OnBookmarkTapped;
        _bookmarkTree.DoubleTapped += OnBookmarkDoubleTapped;
        _bookmarkTree.KeyDown += OnBookmarkKeyDown;
        // The press is taken while tunnelling. Moves and releases are also seen when already
        // handled, so dragging still follows the pointer over items that handle these events
        // themselves.
        _bookmarkTree.AddHandler(InputElement.PointerPressedEvent,
            OnBookmarkPointerPressed, RoutingStrategies.Tunnel);
        _bookmarkTree.AddHandler(InputElement.PointerMovedEvent,
            OnBookmarkPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        _bookmarkTree.AddHandler(InputElement.PointerReleasedEvent,
            OnBookmarkPointerReleased, RoutingStrategies.Tunnel,
            handledEventsToo: true);
        // Losing capture arrives by bubbling and goes to the drag handler.
        _bookmarkTree.AddHandler(InputElement.PointerCaptureLostEvent,
            OnBookmarkDragCaptureLost, RoutingStrategies.Bubble);
        _bookmarkTree.ContextMenu = CreateBookmarkMenu();
        var expandAll = PaneButton("IconExpandAll", "Pane.ExpandAll", ExpandAllBookmarks);
        var collapseAll = PaneButton("IconCollapseAll", "Pane.CollapseAll", CollapseAllBookmarks);
        var add = PaneButton("IconBookmarkAdd", "Tip.AddBookmark", AddBookmarkHere);
        var remove = PaneButton("IconDelete", "Tip.DeleteBookmark", DeleteSelectedBookmark);
        // Only the add and delete buttons join _editTools; expanding and collapsing do not.
        _editTools.Add(add);
        _editTools.Add(remove);
        var tools = new[] { expandAll, collapseAll, add, remove };
        _bookmarksEmpty = new TextBlock
        {
            Margin = new Thickness(12, 8, 12, 4),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11.5,
            Opacity = 0.7,
        };
        Localization.Loc.Bind(_bookmarksEmpty, TextBlock.TextProperty, "Bm.None");
        // The notice is docked to the top and the tree, as the last child, fills the rest.
        var body = new DockPanel { Children = { _bookmarksEmpty, _bookmarkTree } };
        DockPanel.SetDock(_bookmarksEmpty, Dock.Top);
        return PaneFrame(SidePane.Bookmarks, "Bm.Title", tools, null, body);
    }

    /// <summary>Expands or collapses the whole outline, keeping the selected
    /// bookmark selected across the rebuild.</summary>
    void OpenAllBookmarks(bool open)
    {
        // Set recurses, so every level of the outline opens or closes, not just the top.
        void Set(IEnumerable<Bookmark> list)
        {
            foreach (var bookmark in list)
            {
                bookmark.Open = open;
                Set(bookmark.Children);
            }
        }
        // The selected bookmark is read from the item's Tag before the rebuild, because the
        // rebuild replaces the items, and it is then passed on to RebuildBookmarkTree.
        var selected = (_bookmarkTree?.SelectedItem as TreeViewItem)?.Tag as Bookmark;
        Set(_bookmarks);
        RebuildBookmarkTree(selected);
    }
}
