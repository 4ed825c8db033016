/*
 * Gives each annotation tool a paint color and stroke width, keeps those styles in settings, and
 * applies them to new annotations or to the current selection. Added, moved and deleted
 * annotations are recorded on the `_undo` list, which `Undo` replays newest first, skipping steps
 * whose effect is already gone. Imported comments become annotations through the same `Add` path,
 * but `_collecting` gathers them into one undo step. Polygons, polylines and measurements are
 * built click by click, with a floating last point that follows the pointer until `FinishShape`
 * drops it. Ink erasing and caret placement for insert and replace text also live here.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Docnet.Core;
using Docnet.Core.Exceptions;
using Docnet.Core.Models;
using Polygon = Avalonia.Controls.Shapes.Polygon;
using Rectangle = Avalonia.Controls.Shapes.Rectangle;

namespace PdfApp.Views;

public sealed partial class PdfDocumentView : UserControl, IDisposable
{
    /// <summary>The per-tool paint styles, read from settings at startup.</summary>
    public static void LoadToolStyles()
    {
        // Each stored entry whose text does not parse as a color is skipped, so that tool keeps
        // the color from `DefaultColor`.
        foreach ((AnnotationTool tool, string text) in ParseToolTexts(Settings.Get("toolcolors")))
            if (Color.TryParse(text, out Color color)) ToolColors[tool] = color;
        // Widths are parsed with the invariant culture, matching `SaveToolStyles`, so "2.5" reads
        // the same under any locale. Values outside the range (0, 50] are dropped.
        foreach ((AnnotationTool tool, string text) in ParseToolTexts(Settings.Get("toolwidths")))
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double width)
                && width is > 0 and <= 50)
                ToolWidths[tool] = width;
    }

    private static void SaveToolStyles()
    {
        // Both dictionaries are written out whole as "Key=Value" entries joined by ';'. A tool
        // that was never customized has no entry and falls back to its default on the next load.
        Settings.Set("toolcolors", string.Join(";",
            ToolColors.Select(kv => $"{kv.Key}={kv.Value}")));
        Settings.Set("toolwidths", string.Join(";",
            ToolWidths.Select(kv => $"{kv.Key}={kv.Value.ToString(CultureInfo.InvariantCulture)}")));
    }

    // Area highlight shares the highlight style; all measurement tools share one style.
    private static AnnotationTool SharedStyle(AnnotationTool tool) => tool switch
    {
        AnnotationTool.AreaHighlight => AnnotationTool.Highlight,
        AnnotationTool.MeasurePerimeter or AnnotationTool.MeasureArea => AnnotationTool.MeasureDistance,
        _ => tool,
    };

    /// <summary>
    /// Keyed on the tool itself rather than `SharedStyle`, so an uncustomized `AreaHighlight` still
    /// gets the highlight color directly. Any tool not listed gets the shape color.
    /// </summary>
    private static Color DefaultColor(AnnotationTool tool) => tool switch
    {
        AnnotationTool.Highlight or AnnotationTool.AreaHighlight or AnnotationTool.Marker => AnnotationColors.Highlight,
        AnnotationTool.Underline => AnnotationColors.Underline,
        AnnotationTool.Squiggly => AnnotationColors.Squiggly,
        AnnotationTool.Note => AnnotationColors.Note,
        AnnotationTool.Typewriter => AnnotationColors.Text,
        AnnotationTool.MeasureDistance or AnnotationTool.MeasurePerimeter or AnnotationTool.MeasureArea => AnnotationColors.Measure,
        _ => AnnotationColors.Shape,
    };

    /// <summary>
    /// Marker defaults to 12, callout and the three measure tools to 1, and every other tool to 2.
    /// </summary>
    private static double DefaultWidth(AnnotationTool tool) => tool switch
    {
        AnnotationTool.Marker => 12,
        AnnotationTool.Callout or AnnotationTool.MeasureDistance or AnnotationTool.MeasurePerimeter
            or AnnotationTool.MeasureArea => 1,
        _ => 2,
    };

    /// <summary>
    /// The lookup goes through the shared key, while the fallback uses the tool's own default. For
    /// example, `MeasureArea` with no saved entry looks up `MeasureDistance`, misses, and returns
    /// `DefaultColor(MeasureArea)`, the measure color.
    /// </summary>
    public static Color ColorFor(AnnotationTool tool) =>
        ToolColors.TryGetValue(SharedStyle(tool), out Color color) ? color : DefaultColor(tool);

    public static double WidthFor(AnnotationTool tool) =>
        ToolWidths.TryGetValue(SharedStyle(tool), out double width) ? width : DefaultWidth(tool);

    /// <summary>
    /// Decides whether the color panel has anything to show or set for a tool when nothing is
    /// selected; see `CurrentColor` and `SetColor`.
    /// </summary>
    public static bool ToolHasColor(AnnotationTool tool) => tool is
        AnnotationTool.Highlight or AnnotationTool.Note or AnnotationTool.TextBox or AnnotationTool.Draw
        or AnnotationTool.Rectangle or AnnotationTool.Arrow or AnnotationTool.Underline or AnnotationTool.Strikeout
        or AnnotationTool.Typewriter or AnnotationTool.AreaHighlight or AnnotationTool.Squiggly or AnnotationTool.Marker
        or AnnotationTool.Line or AnnotationTool.Ellipse or AnnotationTool.Polygon or AnnotationTool.Polyline
        or AnnotationTool.InsertText or AnnotationTool.ReplaceText or AnnotationTool.Callout
        or AnnotationTool.MeasureDistance or AnnotationTool.MeasurePerimeter or AnnotationTool.MeasureArea;

    /// <summary>
    /// A narrower set than `ToolHasColor`: the text markups, notes, text boxes and carets carry a
    /// color but no width here.
    /// </summary>
    public static bool ToolHasWidth(AnnotationTool tool) => tool is
        AnnotationTool.Draw or AnnotationTool.Rectangle or AnnotationTool.Arrow or AnnotationTool.Marker
        or AnnotationTool.Line or AnnotationTool.Ellipse or AnnotationTool.Polygon or AnnotationTool.Polyline
        or AnnotationTool.Callout or AnnotationTool.MeasureDistance or AnnotationTool.MeasurePerimeter
        or AnnotationTool.MeasureArea;

    /// <summary>
    /// Lists `SelectText` together with the text markup, insert and replace tools.
    /// </summary>
    private static bool UsesText(AnnotationTool tool) => tool is
        AnnotationTool.SelectText or AnnotationTool.Highlight or AnnotationTool.Underline
        or AnnotationTool.Strikeout or AnnotationTool.Squiggly
        or AnnotationTool.InsertText or AnnotationTool.ReplaceText;

    /// <summary>
    /// Any kind not named here, `Highlight` included, maps to the `Highlight` tool.
    /// </summary>
    private static AnnotationTool MarkupTool(MarkupKind kind) => kind switch
    {
        MarkupKind.Underline => AnnotationTool.Underline,
        MarkupKind.Strikeout => AnnotationTool.Strikeout,
        MarkupKind.Squiggly => AnnotationTool.Squiggly,
        _ => AnnotationTool.Highlight,
    };

    /// <summary>Stamp an annotation with the paint style of its tool (or the current tool).</summary>
    private T Styled<T>(T annotation, AnnotationTool? tool = null) where T : PageAnnotation
    {
        // With no explicit tool, the active `Tool` decides. Both color and width are set, even for
        // tools where `ToolHasWidth` is false.
        AnnotationTool style = tool ?? Tool;
        annotation.Color = ColorFor(style);
        annotation.Width = WidthFor(style);
        return annotation;
    }

    /// <summary>
    /// The color the panels show: the selected annotation's, or the active
    /// tool's default. Null when the active tool has no color, or when the
    /// selected annotation has no color of its own.
    /// </summary>
    public Color? CurrentColor =>
        _selected is { HasColor: true } selected ? selected.Color
        : _selected == null && ToolHasColor(Tool) ? ColorFor(Tool)
        : null;

    /// <summary>
    /// Same rules as `CurrentColor`: a selected annotation without a width yields null instead of
    /// falling back to the tool's width.
    /// </summary>
    public double? CurrentWidth =>
        _selected is { HasWidth: true } selected ? selected.Width
        : _selected == null && ToolHasWidth(Tool) ? WidthFor(Tool)
        : null;

    /// <summary>Apply a color to the selection, or make it the tool's default.</summary>
    public bool SetColor(Color color)
    {
        // With a selection, only its members that have a color are changed. The method returns
        // false when none do, so the caller can tell that nothing happened.
        if (_selected != null)
        {
            List<PageAnnotation> members = Members(_selected).Where(a => a.HasColor).ToList();
            if (members.Count == 0) return false;
            foreach (PageAnnotation a in members)
            {
                a.Color = color;
                a.ApplyStyle();
            }
            // Only the document is marked changed here; the tool defaults stay as they were.
            MarkChanged();
            return true;
        }
        if (!ToolHasColor(Tool)) return false;
        // Stored under the shared key, so setting the color while `MeasureArea` is active changes
        // all three measure tools. The styles are saved at once and `StateChanged` is raised so
        // the panels refresh.
        ToolColors[SharedStyle(Tool)] = color;
        SaveToolStyles();
        StateChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Apply a width to the selection, or make it the tool's default.</summary>
    public bool SetWidth(double width)
    {
        if (_selected != null)
        {
            List<PageAnnotation> members = Members(_selected).Where(a => a.HasWidth).ToList();
            if (members.Count == 0) return false;
            foreach (PageAnnotation a in members)
            {
                a.Width = width;
                a.ApplyStyle();
            }
            // Unlike `SetColor`, this refreshes the selection frame, since a wider stroke changes
            // how far the annotation reaches.
            UpdateSelectionFrame();
            MarkChanged();
            return true;
        }
        if (!ToolHasWidth(Tool)) return false;
        ToolWidths[SharedStyle(Tool)] = width;
        SaveToolStyles();
        StateChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// A zero distance records nothing, so a click without a drag leaves no undo step. The items
    /// are copied into a new list when the step is recorded.
    /// </summary>
    private void RecordMoved(IEnumerable<PageAnnotation> items, Vector distance)
    {
        if (distance != default)
            _undo.Add(new UndoStep(items.ToList(), Added: false, null, distance));
    }

    /// <summary>
    /// While `AddImported` has set `_collecting`, additions are gathered there instead of each
    /// getting its own step.
    /// </summary>
    private void RecordAdded(PageAnnotation annotation)
    {
        if (_collecting != null)
        {
            _collecting.Add(annotation);
            return;
        }
        // Consecutive items of one group coalesce into a single undo step.
        if (annotation.Group != null
            && _undo.Count > 0 && _undo[^1] is { Added: true } last
            && last.Items.Any(a => a.Group == annotation.Group))
        {
            // For example, three ink strokes of one group added in a row: the first creates a step
            // and the next two join it, so one `Undo` removes all three. This happens only when
            // the newest step is an addition already holding that group.
            last.Items.Add(annotation);
        }
        else _undo.Add(new UndoStep([annotation], Added: true));
    }

    /// <summary>
    /// A step is stale once its effect has already gone away: every added item removed, every
    /// deleted item back, or every moved item deleted. Bookmark steps always count as undoable.
    /// </summary>
    private bool CanStillUndo(UndoStep step)
    {
        if (step.Bookmarks != null) return true;
        if (step.Moved != default) return step.Items.Any(_annotations.Contains);
        return step.Added
            ? step.Items.Any(_annotations.Contains)
            : step.Items.Any(a => !_annotations.Contains(a));
    }

    /// <summary>True when the annotation half of the undo stack has anything to undo.</summary>
    public bool CanUndoAnnotations => _undo.Any(CanStillUndo);

    /// <summary>Undo the most recent addition, move or deletion.</summary>
    public void Undo()
    {
        // Settles any polygon or polyline still being drawn before the stack is inspected.
        FinishShape();
        // Stale steps are popped and thrown away until one still applies. At most one step is
        // undone per call.
        while (_undo.Count > 0)
        {
            UndoStep step = _undo[^1];
            _undo.RemoveAt(_undo.Count - 1);
            if (!CanStillUndo(step)) continue;
            if (step.Bookmarks != null)
            {
                RestoreBookmarks(step.Bookmarks);
                return;
            }
            if (step.Moved != default)
            {
                // Skip items deleted since the move.
                foreach (PageAnnotation a in step.Items.Where(_annotations.Contains))
                {
                    // Moves back by the negated vector that `RecordMoved` stored.
                    a.Move(-step.Moved);
                    a.UpdateVisual();
                }
                UpdateSelectionFrame();
                MarkChanged();
            }
            else if (step.Added)
            {
                foreach (PageAnnotation a in step.Items.ToList())
                    Remove(a);
            }
            else
            {
                // Only items not already present are re-added, with `record: false` so that
                // restoring them does not push a new undo step.
                foreach (PageAnnotation a in step.Items.Where(a => !_annotations.Contains(a)))
                    Add(a, record: false);
                MarkChanged();
            }
            return;
        }
    }

    /// <summary>
    /// Returns the number of comments that were on a valid page, not the number of annotations
    /// made. A markup comment with three line areas counts once but adds three highlights. Comments
    /// on out-of-range pages are skipped silently.
    /// </summary>
    internal int AddImported(IReadOnlyList<ImportedComment> comments)
    {
        FinishShape();
        List<PageAnnotation> added = [];
        int addedCount = 0;
        // Every `Add` made while importing, including those inside `NewNote`, `NewCaret` and
        // `AddTextBox`, lands in `added`. The `finally` clears `_collecting` even if a comment
        // throws, so later additions are recorded normally again.
        _collecting = added;
        try
        {
            foreach (ImportedComment comment in comments)
            {
                if (comment.Page < 0 || comment.Page >= PageCount) continue;
                AddImportedComment(comment);
                addedCount++;
            }
        }
        finally { _collecting = null; }
        // One undo step for the whole import.
        if (added.Count > 0)
        {
            _undo.Add(new UndoStep(added, Added: true));
            MarkChanged();
        }
        return addedCount;
    }

    private void AddImportedComment(ImportedComment comment)
    {
        int page = comment.Page;
        // `Areas[0]` is read before the switch for every kind, so each comment needs at least one
        // area, even ink or line comments.
        Rect area = comment.Areas[0];
        // The imported width is clamped into [0.5, 24], so 0 becomes 0.5 and 40 becomes 24. Markup
        // and note comments do not use it.
        double width = Math.Clamp(comment.Width, 0.5, 24);
        // A comment with several areas or paths was one gesture, so its items share a group.
        object? group = comment.Areas.Count > 1 || comment.Paths.Count > 1 ? new object() : null;
        switch (comment.Kind)
        {
            case ImportedKind.Markup:
                // Each line area becomes its own `HighlightAnnotation`, using the imported color
                // directly rather than the tool style.
                foreach (Rect line in comment.Areas)
                {
                    HighlightAnnotation added = new()
                    {
                        Page = page, Area = line, Kind = comment.Markup, Color = comment.Color, Group = group,
                        Visual = MarkupVisual(comment.Markup, comment.Color),
                    };
                    Add(added);
                }
                break;
            case ImportedKind.Square:
            case ImportedKind.Circle:
                // Squares and circles share `RectangleAnnotation`; `Round` picks an ellipse visual
                // instead of a rectangle.
                bool round = comment.Kind == ImportedKind.Circle;
                RectangleAnnotation rectangle = new()
                {
                    Page = page, Area = area, Round = round, Color = comment.Color, Width = width,
                    Visual = round ? new Ellipse { Fill = Brushes.Transparent } : new Rectangle { Fill = Brushes.Transparent },
                };
                Add(rectangle);
                break;
            case ImportedKind.Line:
                // Only the first and last points of the first path become the arrow's ends; any
                // points between them are dropped.
                Point[] ends = comment.Paths[0];
                ArrowAnnotation arrow = new()
                {
                    Page = page, From = ends[0], To = ends[^1], Head = comment.Head, Color = comment.Color, Width = width,
                    Visual = new Avalonia.Controls.Shapes.Path { StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round },
                };
                Add(arrow);
                break;
            case ImportedKind.Polygon:
            case ImportedKind.Polyline:
                // `NewPoly` first styles the shape from the tool defaults, then the imported color
                // and width overwrite that style. Only `Paths[0]` is used, and `Measure` stays
                // null for these two tools.
                PolyAnnotation poly = NewPoly(page, comment.Kind == ImportedKind.Polygon ? AnnotationTool.Polygon : AnnotationTool.Polyline);
                poly.Color = comment.Color;
                poly.Width = width;
                poly.Points.AddRange(comment.Paths[0]);
                Add(poly);
                break;
            case ImportedKind.Ink:
                // Each ink path becomes its own annotation; they share a group only when the
                // comment has more than one path.
                foreach (Point[] path in comment.Paths)
                {
                    InkAnnotation added = new() { Page = page, Color = comment.Color, Width = width, Group = group };
                    added.Points.AddRange(path);
                    added.Visual = new Avalonia.Controls.Shapes.Polyline
                        { StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round };
                    Add(added);
                }
                break;
            case ImportedKind.Note:
                NewNote(page, area.TopLeft, comment.Text, comment.Color);
                break;
            case ImportedKind.Caret:
                // The caret tip goes at the top center of the comment's area.
                CaretAnnotation caret = NewCaret(page, new Point(area.Center.X, area.Top), comment.Color);
                caret.Text = comment.Text;
                break;
            case ImportedKind.FreeText:
                // The color is set after creation, and `ApplyStyle` repaints the box with it.
                TextAnnotation free = AddTextBox(page, area.TopLeft, false, style: null, text: comment.Text);
                free.Color = comment.Color;
                free.ApplyStyle();
                break;
        }
    }

    /// <summary>
    /// The point list always ends with a floating point that `MoveShapePoint` drags with the
    /// pointer. The first click adds the point twice, as a fixed anchor plus the floating end. Each
    /// later single click pins the floating point where it was clicked and adds a new floating one.
    /// A double-click finishes the shape, and a click on another page finishes the current shape
    /// before starting a new one.
    /// </summary>
    private void ClickShapePoint(int page, Point point, int clickCount)
    {
        if (_poly != null && _poly.Page != page) FinishShape();
        if (_poly == null)
        {
            _poly = NewPoly(page, Tool);
            _poly.Points.Add(point);
            _poly.Points.Add(point);
            Add(_poly);
        }
        else if (clickCount >= 2)
        {
            FinishShape();
        }
        else
        {
            _poly.Points[^1] = point;
            _poly.Points.Add(point);
            _poly.UpdateVisual();
        }
    }

    private PolyAnnotation NewPoly(int page, AnnotationTool tool, MeasureScale? scale = null)
    {
        MeasureKind? measure = tool switch
        {
            AnnotationTool.MeasureDistance => MeasureKind.Distance,
            AnnotationTool.MeasurePerimeter => MeasureKind.Perimeter,
            AnnotationTool.MeasureArea => MeasureKind.Area,
            _ => null,
        };
        // Closed shapes (`Polygon` and `MeasureArea`) need at least three points to survive
        // `FinishShape`; open shapes need two.
        bool closed = tool is AnnotationTool.Polygon or AnnotationTool.MeasureArea;
        PolyAnnotation poly = Styled(
            new PolyAnnotation { Page = page, Closed = closed, Measure = measure, Scale = scale ?? Scale }, tool);
        // Closed measurements get a fill from `Translucent(poly.Color, 30)`, while plain polygons
        // get a transparent fill.
        poly.Line = closed
            ? new Polygon { Fill = measure == null ? Brushes.Transparent : Translucent(poly.Color, 30), StrokeJoin = PenLineJoin.Round }
            : new Avalonia.Controls.Shapes.Polyline { StrokeJoin = PenLineJoin.Round, StrokeLineCap = PenLineCap.Round };
        if (measure == null) poly.Visual = poly.Line;
        else
        {
            // A measurement also gets a text label. The label and line share a canvas the size of
            // the page, so the label can be placed in page coordinates.
            poly.Label = new Border
            {
                Background = Brushes.White, BorderThickness = new Thickness(0.6), CornerRadius = new CornerRadius(1.5),
                Padding = new Thickness(2.5, 0.5),
                Child = new TextBlock { FontSize = 9, FlowDirection = FlowDirection.LeftToRight },
            };
            poly.Visual = new Canvas
            {
                Width = _widthPoints[page], Height = _heightPoints[page],
                Children = { poly.Line, poly.Label },
            };
        }
        return poly;
    }

    /// <summary>The selected measurement's scale, or the calibration for new measurements.</summary>
    public MeasureScale? CurrentScale =>
        _selected is PolyAnnotation { Measure: not null } selected ? selected.Scale : Scale;

    /// <summary>The calibration for new measurements.</summary>
    public MeasureScale? Scale { get; set; } = MeasureScale.Default;

    /// <summary>Make a scale the calibration for new measurements and apply it to the selected measurement.</summary>
    public bool SetScale(MeasureScale scale)
    {
        // The calibration for new measurements changes even when the method returns false because
        // no measurement is selected.
        Scale = scale;
        if (_selected is not PolyAnnotation { Measure: not null } selected) return false;
        selected.Scale = scale;
        selected.UpdateVisual();
        UpdateSelectionFrame();
        MarkChanged();
        return true;
    }

    private void MoveShapePoint(int page, Point point)
    {
        // Moves on any page other than the shape's own are ignored.
        if (_poly == null || page != _poly.Page) return;
        _poly.Points[^1] = point;
        _poly.UpdateVisual();
    }

    public void FinishShape()
    {
        if (_poly is not { } poly) return;
        _poly = null;
        // Drops the floating point. For example, after clicks at A and B and a double-click at C,
        // the list is A, B, C, C; the double-click's first click pinned C and added a copy. It
        // becomes A, B, C. The backward loop below then removes any point within 1.5 of its
        // predecessor, and the indices stay valid as it removes them.
        poly.Points.RemoveAt(poly.Points.Count - 1);
        // Collapse the near-duplicate points that ordinary mouse wobble leaves behind.
        for (int i = poly.Points.Count - 1; i > 0; i--)
            if (((Vector)(poly.Points[i] - poly.Points[i - 1])).Length < 1.5) poly.Points.RemoveAt(i);
        // A shape left with too few points is removed entirely; otherwise it is redrawn and the
        // document is marked changed.
        if (poly.Points.Count < (poly.Closed ? 3 : 2)) Remove(poly);
        else
        {
            poly.UpdateVisual();
            MarkChanged();
        }
    }

    private void BeginErasing(int page, Point point)
    {
        // Starts a fresh list that collects every stroke erased during this drag.
        _erasing = true;
        _erased = [];
        EraseAt(page, point);
    }

    private void EraseAt(int page, Point point)
    {
        // Strokes are hit within a tolerance of 3. The matches are copied with `ToList` before
        // removal because `Remove` changes `_annotations` while it is being enumerated.
        foreach (InkAnnotation hit in _annotations.OfType<InkAnnotation>()
            .Where(i => i.Page == page && i.Touches(point, 3)).ToList())
        {
            Remove(hit);
            _erased!.Add(hit);
        }
    }

    private void FinishErasing()
    {
        // The whole drag becomes one deletion step, so a single undo brings back every erased
        // stroke. A new list replaces `_erased` so later erasing never touches the list held by
        // that step.
        if (_erased!.Count > 0) _undo.Add(new UndoStep(_erased, Added: false));
        _erased = [];
    }

    /// <summary>
    /// Switches back to `_baseTool` before loading the text. The `_disposed` check after the await
    /// stops the method from touching a view disposed while the text loaded.
    /// </summary>
    private async void AddCaret(int page, Point point)
    {
        SetTool(_baseTool);
        Point tip = point;
        // Insert text snaps under a caret dropped mid-text, so the comment
        // arrives where the text is interrupted. Outside text: plain caret.
        TextPage? text = await LoadTextAsync(page);
        if (_disposed) return;
        // The tip snaps only when the page text loaded, the click started on text and `GapPoint`
        // found a box; otherwise the caret sits at the clicked point.
        if (text != null && StartsOnText(page, point)
            && GapPoint(page, text, Boundary(text, ToFraction(page, point))) is { } gap)
            tip = gap;
        CaretAnnotation caret = NewCaret(page, tip, ColorFor(AnnotationTool.InsertText));
        MarkChanged();
        EditCaret(caret, true);
    }

    /// <summary>Where a comment attaches for a caret at character <paramref name="index"/>:
    /// the inner (text-direction) edge of the neighbouring character, 15% of its
    /// height above its box's bottom -- a caret inside English sits on the English
    /// side, one inside Arabic on the Arabic.</summary>
    private Point? GapPoint(int page, TextPage text, int index)
    {
        // Text boxes are fractions of the page, so they are multiplied by the page size in points.
        double width = _widthPoints[page];
        double height = _heightPoints[page];
        // The baseline estimate: 15% above the box's bottom edge.
        Point At(Rect box, bool rightEdge) =>
            new((rightEdge ? box.Right : box.Left) * width,
                (box.Bottom - box.Height * 0.15) * height);
        // Prefers the trailing edge of the preceding character: its right side for left-to-right
        // text, its left side for right-to-left. Failing that, it uses the leading edge of the
        // following character. Boxes of zero width are skipped, and the result is null when
        // neither neighbour has a usable box.
        if (index > 0 && index - 1 < text.Boxes.Length && text.Boxes[index - 1].Width > 0)
            return At(text.Boxes[index - 1], !IsRightToLeft(text.Text[index - 1]));
        if (index < text.Boxes.Length && text.Boxes[index].Width > 0)
            return At(text.Boxes[index], IsRightToLeft(text.Text[index]));
        return null;
    }

    /// <summary>
    /// The tip is clamped to X in [3.5, width - 3.5] and Y in [0, height - 7]. The `Math.Max` calls
    /// keep each range's minimum no greater than its maximum on very small pages, since
    /// `Math.Clamp` throws otherwise.
    /// </summary>
    private CaretAnnotation NewCaret(int page, Point tip, Color color, object? group = null)
    {
        // Pin the tip inside the page; an end right at an edge draws past it.
        tip = new Point(Math.Clamp(tip.X, 3.5, Math.Max(3.5, _widthPoints[page] - 3.5)),
            Math.Clamp(tip.Y, 0, Math.Max(0, _heightPoints[page] - 7)));
        CaretAnnotation caret = new()
        {
            Page = page, Tip = tip, Color = color, Group = group,
            Visual = new Avalonia.Controls.Shapes.Path
            {
                Width = 7, Height = 5.6, Stretch = Stretch.Fill,
                Data = Geometry.Parse("M5,0 L10,8 L0,8 Z"),
                Cursor = new Cursor(StandardCursorType.Hand),
            },
        };
        Add(caret);
        return caret;
    }

    /// <summary>Replace text: mark the selection struck through and drop
    /// an insertion caret at its end, both sharing one group.</summary>
    public void ReplaceSelection()
    {
        if (!HasTextSelection) return;
        // A selection ending in right-to-left text ends on its left side.
        int page = _textPage;
        // Looks at the character just before `_textEnd`. The bounds checks keep that index inside
        // the loaded text, and a missing text page leaves `originRight` false.
        bool originRight = LoadedText(page) is { } text && _textEnd > 0
            && _textEnd <= text.Text.Length && IsRightToLeft(text.Text[_textEnd - 1]);
        Color color = ColorFor(AnnotationTool.ReplaceText);
        object group = new();
        List<HighlightAnnotation> strikes = MarkSelection(MarkupKind.Strikeout, color, group);
        // If no strike was made, no caret is added either.
        if (strikes.Count == 0) return;
        // One caret at the end of the last stroke, near its bottom.
        Rect last = strikes[^1].Area;
        // The tip sits 20% of the last strike's height above its bottom, on its left edge when the
        // selection ends in right-to-left text.
        Point tip = new(originRight ? last.Left : last.Right, last.Bottom - last.Height * 0.2);
        CaretAnnotation caret = NewCaret(page, tip, color, group);
        EditCaret(caret, true);
    }
}
