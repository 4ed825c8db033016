/*
 * Defines the page annotation types drawn over the PDF view, plus small helpers for the side pane,
 * tool texts, menus, bookmark lookup and flag bits. Each annotation keeps its geometry in page
 * coordinates, owns a Visual control on a canvas, and carries Color and Width. Move changes only
 * that geometry; UpdateVisual copies the geometry onto the Visual, and ApplyStyle copies Color and
 * Width onto it. So after Move, UpdateVisual must run before the control follows.
 * ArrowAnnotation.ApplyStyle also calls UpdateVisual itself, because its head size depends on
 * Width.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using PdfApp.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PdfApp.Views;

public sealed partial class PdfDocumentView : UserControl, IDisposable
{
    /// <summary>
    /// When pointer capture is lost, no release event will come for that pointer, so the thumbnail
    /// drag is ended here.
    /// </summary>
    private void OnThumbnailCaptureLost(object? sender, PointerCaptureLostEventArgs e) => EndThumbnailDrag();
    /// <summary>
    /// Likewise, panning stops when capture is lost, so later pointer moves do not keep scrolling.
    /// </summary>
    private void OnPanCaptureLost(object? sender, PointerCaptureLostEventArgs e) => _panning = false;
    /// <summary>
    /// The lens is hidden when the pointer leaves or the view scrolls, because its shown spot would
    /// no longer sit under the pointer.
    /// </summary>
    private void OnLensPointerExited(object? sender, PointerEventArgs e) => HideLens();
    private void OnLensScrollChanged(object? sender, ScrollChangedEventArgs e) => HideLens();
    /// <summary>
    /// Clears _pinchZoom when a pinch ends, so the next pinch does not build on the last one.
    /// </summary>
    private void OnPinchEnded(object? sender, PinchEndedEventArgs e) => _pinchZoom = 0;

    /// <summary>
    /// Adds one docked row to target.Lines: a 12x12 icon built from the glyph path data, then a
    /// wrapping label that fills the rest of the row. With a brush, the icon is stroked in it.
    /// Without one, the icon gets the "panesign" class so a style picks its stroke, and the label
    /// is dimmed.
    /// </summary>
    private static void AddPaneLine(string glyph, string text, IBrush? brush, ref PaneLineTarget target)
    {
        Avalonia.Controls.Shapes.Path icon = new()
        {
            Data = Geometry.Parse(glyph),
            Width = 12,
            Height = 12,
            StrokeThickness = 1.2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Margin = new Thickness(0, 2, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
            FlowDirection = FlowDirection.LeftToRight
        };
        if (brush is not null)
        {
            icon.Stroke = brush;
        }
        else
        {
            icon.Classes.Add("panesign");
        }
        TextBlock label = new() { Text = text, FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        if (brush is null)
        {
            label.Opacity = 0.85;
        }
        DockPanel row = new();
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(label);
        target.Lines.Children.Add(row);
    }

    /// <summary>
    /// Parses "Key=text" pairs split by ';' and yields them lazily. Example: "Ink=a;bad;Note= b=c "
    /// gives (Ink,"a") and (Note,"b=c"), assuming Ink and Note are tool names. "bad" has no '=' and
    /// is dropped. Splitting at most once keeps later '=' signs in the value. Only values are
    /// trimmed, and null input yields nothing.
    /// </summary>
    internal static IEnumerable<(AnnotationTool Key, string Text)> ParseToolTexts(string? text) =>
        (text ?? string.Empty)
        .Split(';', StringSplitOptions.RemoveEmptyEntries)
        .Select(pair => pair.Split('=', 2))
        .Where(parts => parts.Length == 2 && Enum.TryParse<AnnotationTool>(parts[0], out _))
        .Select(parts => (Enum.Parse<AnnotationTool>(parts[0]), parts[1].Trim()));

    /// <summary>
    /// The header is bound through Loc.Bind with the key instead of being set to fixed text. Every
    /// click runs the given action.
    /// </summary>
    internal static MenuItem CreateMenuItem(string key, Action action)
    {
        var item = new MenuItem();
        Loc.Bind(item, HeaderedSelectingItemsControl.HeaderProperty, key);

        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Depth-first, pre-order search of the tree for the item whose Tag is the very same object as
    /// search.Target. It returns the first match, or null when none is found.
    /// </summary>
    private static TreeViewItem? FindBookmarkItem(ItemCollection items, ref BookmarkItemSearch search)
    {
        foreach (TreeViewItem child in items.OfType<TreeViewItem>())
        {
            if (ReferenceEquals(child.Tag, search.Target))
            {
                return child;
            }

            // A miss in this child's subtree returns null, so the loop goes on to the next
            // sibling.
            var nested = FindBookmarkItem(child.Items, ref search);
            if (nested is not null)
            {
                return nested;
            }
        }
        return null;
    }

    /// <summary>
    /// Finds where search.Target sits in the bookmark tree: the list that holds it, its index
    /// there, and its parent, which is null at the top level. Example: if the target is the second
    /// child of top-level bookmark R, the result is (R.Children, 1, R). Matching is by reference,
    /// so two equal-looking bookmarks are told apart.
    /// </summary>
    private static (List<Bookmark> List, int Index, Bookmark? Parent)? FindBookmarkSlot(List<Bookmark> list, Bookmark? parent, ref BookmarkSlotSearch search)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (ReferenceEquals(list[i], search.Target))
            {
                return (list, i, parent);
            }
            var found = FindBookmarkSlot(list[i].Children, list[i], ref search);
            if (found is not null)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Tri-state bit update: true sets the bit, false clears it, null leaves flags as they are.
    /// Example with flags 5 and flag 4: true gives 5, false gives 1, null gives 5.
    /// </summary>
    internal static int SetFlag(int flags, int flag, bool? on) => on == true ? flags | flag : on == false ? flags & ~flag : flags;

    /// <summary>
    /// Visual is null until assigned, so it must be set before UpdateVisual, ApplyStyle or Place
    /// run. HasColor and HasWidth tell whether Color and Width apply to the subclass.
    /// </summary>
    private abstract class PageAnnotation
    {
        public int Page;
        public virtual bool HasColor => true;
        public virtual bool HasWidth => false;
        public double Width = 2;
        public Control Visual = null!;
        public abstract Rect Bounds { get; }
        public object? Group;

        public abstract void Move(Vector delta);
        public Color Color;
        public abstract void UpdateVisual();
        public virtual void ApplyStyle() { }

        /// <summary>
        /// Positions and sizes the Visual on its canvas to fill the given page rectangle.
        /// </summary>
        protected void Place(Rect area)
        {
            Canvas.SetLeft(Visual, area.X);
            Canvas.SetTop(Visual, area.Y);
            Visual.Width = area.Width;
            Visual.Height = area.Height;
        }
    }

    private sealed class HighlightAnnotation : PageAnnotation
    {
        public Rect Area;
        public MarkupKind Kind;
        public override Rect Bounds => Area;
        public override void Move(Vector delta) => Area = Area.Translate(delta);

        // Squiggly, underline or strikeout: the drawn mark covers only part of the box.
        public override void UpdateVisual()
        {
            // Every kind gets its Visual fitted to Area first. A plain highlight, or a Visual that
            // is not a one-child panel holding a Shape, needs nothing more.
            Place(Area);
            if (Kind == MarkupKind.Highlight || Visual is not Panel { Children.Count: 1 } holder
                    || holder.Children[0] is not Shape stress)
            {
                return;
            }
            // LineStrip gives the band inside Area where the mark is drawn. The child is moved
            // down to it with a top margin and given the band's height.
            Rect inner = PdfDocumentView.LineStrip(Area, Kind);
            stress.Height = inner.Height;
            stress.Margin = new Thickness(0, inner.Y - Area.Y, 0, 0);
            if (stress is Avalonia.Controls.Shapes.Path wave)
            {
                // The wave stroke is 30% of the band height but never thinner than 0.4. A 5-unit
                // band gives 1.5; a 1-unit band gives 0.4, since 0.3 is too thin.
                wave.StrokeThickness = Math.Max(0.4, inner.Height * 0.3);
                wave.Data = PdfDocumentView.Wave(Area.Width, inner.Height);
            }
        }

        public override void ApplyStyle()
        {
            // A rectangle Visual is a plain highlight and gets a translucent fill. The panel kinds
            // get a solid colour on their wave stroke or strip fill.
            if (Visual is Avalonia.Controls.Shapes.Rectangle rect)
            {
                rect.Fill = PdfDocumentView.Translucent(Color, 110);
            }
            else if (Visual is Panel { Children.Count: 1 } bar)
            {
                if (bar.Children[0] is Avalonia.Controls.Shapes.Path wave)
                {
                    wave.Stroke = PdfDocumentView.Solid(Color);
                }
                else if (bar.Children[0] is Avalonia.Controls.Shapes.Rectangle strip)
                {
                    strip.Fill = PdfDocumentView.Solid(Color);
                }
            }
        }
    }

    private sealed class ImageAnnotation : PageAnnotation
    {
        public Rect Area;
        public RasterImage? Image;
        public string? Label;
        /// <summary>
        /// ApplyStyle is the base no-op here, so Color has no effect on an image's visual.
        /// </summary>
        public override bool HasColor => false;
        public override Rect Bounds => Area;
        public override void Move(Vector delta) => Area = Area.Translate(delta);
        public override void UpdateVisual() => Place(Area);
    }

    private sealed class InkAnnotation : PageAnnotation
    {
        public readonly List<Point> Points = new();
        public bool Marker;
        public override bool HasWidth => true;
        /// <summary>
        /// Inflated by half the stroke width, so thick strokes lie inside the bounds.
        /// </summary>
        public override Rect Bounds => PdfDocumentView.PointBounds(Points).Inflate(Width / 2);
        public override void Move(Vector delta)
        {
            for (int i = 0; i < Points.Count; i++)
            {
                Points[i] += delta;
            }
        }
        /// <summary>
        /// Copies the points into a new list, so the polyline never shares the list that Move
        /// changes in place.
        /// </summary>
        public override void UpdateVisual() => ((Polyline)Visual).Points = new List<Point>(Points);

        public override void ApplyStyle()
        {
            Polyline line = (Polyline)Visual;
            // A marker stroke uses a translucent brush; a pen stroke uses a solid one.
            line.Stroke = Marker ? PdfDocumentView.Translucent(Color, 120) : PdfDocumentView.Solid(Color);
            line.StrokeThickness = Width;
        }

        /// <summary>
        /// Hit test: true when the point is within half the stroke width plus slack of any segment.
        /// With Width 4 and slack 3, reach is 5. A one-point stroke is checked by plain distance.
        /// With no points the loop never runs and the result is false.
        /// </summary>
        public bool Touches(Point point, double slack)
        {
            double reach = Width / 2 + slack;
            if (Points.Count == 1)
            {
                return ((Vector)(point - Points[0])).Length <= reach;
            }
            for (int i = 1; i < Points.Count; i++)
            {
                if (PdfDocumentView.DistanceToSegment(point, Points[i - 1], Points[i]) <= reach)
                {
                    return true;
                }
            }
            return false;
        }
    }

    private sealed class NoteAnnotation : PageAnnotation
    {
        public Point Position;
        public string Text = string.Empty;
        /// <summary>
        /// A fixed NoteSize square whose top-left corner is Position. UpdateVisual only places the
        /// control, so its size comes from the control itself.
        /// </summary>
        public override Rect Bounds => new(Position, new Size(NoteSize, NoteSize));
        public override void Move(Vector delta) => Position += delta;

        public override void UpdateVisual()
        {
            Canvas.SetLeft(Visual, Position.X);
            Canvas.SetTop(Visual, Position.Y);
        }

        public override void ApplyStyle() => ((Border)Visual).Background = PdfDocumentView.Solid(Color);
    }

    private sealed class TextAnnotation : PageAnnotation
    {
        public Point Position;
        public bool Framed;
        /// <summary>
        /// Uses the laid-out size of the TextBox, which stays zero until layout has measured it.
        /// </summary>
        public override Rect Bounds => new(Position, Visual.Bounds.Size);
        public override void Move(Vector delta) => Position += delta;

        public override void UpdateVisual()
        {
            Canvas.SetLeft(Visual, Position.X);
            Canvas.SetTop(Visual, Position.Y);
        }

        public override void ApplyStyle()
        {
            TextBox box = (TextBox)Visual;
            // A framed box puts the colour on its border, and also into the focused and
            // pointer-over border resources so the frame keeps that colour on hover and focus. The
            // text colour is left unchanged in that case.
            if (Framed)
            {
                IBrush brush = PdfDocumentView.Solid(Color);
                box.BorderBrush = brush;

                box.Resources["TextControlBorderBrushFocused"] = brush;
                box.Resources["TextControlBorderBrushPointerOver"] = brush;
                return;
            }
            box.Foreground = PdfDocumentView.Solid(Color);
        }
    }

    private sealed class RectangleAnnotation : PageAnnotation
    {
        public Rect Area;
        public bool Round;
        public override bool HasWidth => true;
        public override Rect Bounds => Area;
        public override void Move(Vector delta) => Area = Area.Translate(delta);
        public override void UpdateVisual() => Place(Area);

        public override void ApplyStyle()
        {
            Shape shape = (Shape)Visual;
            shape.Stroke = PdfDocumentView.Solid(Color);
            shape.StrokeThickness = Width;
        }
    }

    private sealed class ArrowAnnotation : PageAnnotation
    {
        public Point From;
        public Point To;
        public bool Head = true;
        public override bool HasWidth => true;

        public override Rect Bounds
        {
            get
            {
                // Normalized because From may lie right of or below To. Example: From (10,10), To
                // (0,0), Width 2 gives (0,0,10,10) inflated by 4, which is (-4,-4,18,18).
                Rect box = new Rect(From, To).Normalize();
                return box.Inflate(Width + 2);
            }
        }

        public override void Move(Vector delta)
        {
            From += delta;
            To += delta;
        }

        public override void UpdateVisual()
        {
            StreamGeometry geometry = new();
            using (StreamGeometryContext context = geometry.Open())
            {
                context.BeginFigure(From, false);
                context.LineTo(To);
                context.EndFigure(false);
                double length = ((Vector)(To - From)).Length;
                // The head is skipped for near-zero length, where dividing by length would give an
                // unstable direction.
                if (Head && length > 0.5)
                {
                    double size = PdfAnnotationWriter.ArrowHeadLength(Width);
                    // back is the unit direction of the shaft, and neck lies size units back from
                    // the tip. side is a perpendicular vector of length 0.55 times size. For From
                    // (0,0), To (10,0) and size 4, the head runs (6,2.2) to (10,0) to (6,-2.2).
                    Vector back = (To - From) / length;
                    Point neck = To - back * size;
                    Vector side = new Vector(-back.Y, back.X) * (size * 0.55);
                    context.BeginFigure(neck + side, false);
                    context.LineTo(To);
                    context.LineTo(neck - side);
                    context.EndFigure(false);
                }
            }
            ((global::Avalonia.Controls.Shapes.Path)Visual).Data = geometry;
        }

        public override void ApplyStyle()
        {
            global::Avalonia.Controls.Shapes.Path path = (global::Avalonia.Controls.Shapes.Path)Visual;
            path.Stroke = PdfDocumentView.Solid(Color);
            path.StrokeThickness = Width;
            // The geometry is rebuilt here because the head length depends on Width.
            UpdateVisual();
        }
    }

    private sealed class PolyAnnotation : PageAnnotation
    {
        public const double LabelSize = 9;
        public readonly List<Point> Points = new();
        public bool Closed;
        public MeasureKind? Measure;
        public MeasureScale Scale = MeasureScale.Default;
        public Shape Line = null!;
        public Border? Label;
        public override bool HasWidth => true;
        /// <summary>
        /// Empty when no measure kind is set; otherwise Scale formats the value from the points.
        /// </summary>
        public string MeasureText => Measure is { } kind ? Scale.Format(kind, Points) : string.Empty;

        public override Rect Bounds
        {
            get
            {
                Rect area = PdfDocumentView.PointBounds(Points).Inflate(Width / 2);
                // Includes the label rectangle, so selecting and redrawing cover the measurement
                // text too.
                return Label is null ? area : area.Union(LabelArea);
            }
        }

        // Centred on the shape for an area, on the line for a distance, beside the last point otherwise.
        public Rect LabelArea
        {
            get
            {
                if (Label is null)
                {
                    return default;
                }
                // Measuring with unlimited space gives the label's desired size even before layout
                // has run.
                Label.Measure(Size.Infinity);
                Size size = Label.DesiredSize;
                Point anchor;
                if (Measure == MeasureKind.Area)
                {
                    anchor = new Point(Points.Average(p => p.X), Points.Average(p => p.Y));
                }
                else if (Measure == MeasureKind.Distance || Points.Count < 2)
                {
                    // Midpoint of the first and last points. Example: (0,0) and (100,40) with a
                    // 30x12 label gives the centre (50,20) and the rectangle (35,14,30,12).
                    anchor = new Point((Points[0].X + Points[^1].X) / 2, (Points[0].Y + Points[^1].Y) / 2);
                }
                else
                {
                    // Neither area nor distance with two or more points: the label sits 6 right
                    // and 4 below the last point and is not centred.
                    return new Rect(new Point(Points[^1].X + 6, Points[^1].Y + 4), size);
                }
                return new Rect(anchor.X - size.Width / 2, anchor.Y - size.Height / 2, size.Width, size.Height);
            }
        }

        public override void Move(Vector delta)
        {
            for (int i = 0; i < Points.Count; i++)
            {
                Points[i] += delta;
            }
        }

        public override void UpdateVisual()
        {
            if (Line is Avalonia.Controls.Shapes.Polygon fill)
            {
                fill.Points = new List<Point>(Points);
            }
            else
            {
                ((Polyline)Line).Points = new List<Point>(Points);
            }
            // The text is updated before LabelArea is read, because LabelArea measures the label
            // and its size depends on the new text.
            if (Label?.Child is TextBlock text)
            {
                text.Text = MeasureText;
                Rect area = LabelArea;
                Canvas.SetLeft(Label, area.X);
                Canvas.SetTop(Label, area.Y);
            }
        }

        public override void ApplyStyle()
        {
            Line.Stroke = PdfDocumentView.Solid(Color);
            Line.StrokeThickness = Width;
            if (Label?.Child is TextBlock text)
            {
                // The label frame and text take the line's colour, so the measurement matches its
                // shape.
                Label.BorderBrush = PdfDocumentView.Solid(Color);
                text.Foreground = PdfDocumentView.Solid(Color);
            }
        }
    }

    private sealed class CaretAnnotation : PageAnnotation
    {
        public const double Size = 7;
        public Point Tip;
        public string Text = string.Empty;
        /// <summary>
        /// Centred horizontally on Tip and reaching down from it, 7 wide and 5.6 high. UpdateVisual
        /// uses the same left offset, so the drawn caret and its bounds line up.
        /// </summary>
        public override Rect Bounds => new(Tip.X - Size / 2, Tip.Y, Size, Size * 0.8);
        public override void Move(Vector delta) => Tip += delta;

        public override void UpdateVisual()
        {
            Canvas.SetLeft(Visual, Tip.X - Size / 2);
            Canvas.SetTop(Visual, Tip.Y);
        }

        public override void ApplyStyle() => ((global::Avalonia.Controls.Shapes.Path)Visual).Fill = PdfDocumentView.Solid(Color);
    }

    private sealed class FileAnnotation : PageAnnotation
    {
        public const double Size = 16;
        public Point Position;
        public string Name = string.Empty;
        public byte[] Data = Array.Empty<byte>();
        public override bool HasColor => false;
        /// <summary>
        /// A fixed 16x16 square from Position. HasColor is false and ApplyStyle is the base no-op,
        /// so only position changes its visual.
        /// </summary>
        public override Rect Bounds => new(Position, new Size(Size, Size));
        public override void Move(Vector delta) => Position += delta;

        public override void UpdateVisual()
        {
            Canvas.SetLeft(Visual, Position.X);
            Canvas.SetTop(Visual, Position.Y);
        }
    }

    /// <summary>
    /// One undo entry: the affected annotations, the Added flag, optional bookmarks, and a Moved
    /// offset that defaults to the zero vector. Record equality compares the lists by reference,
    /// not by their contents.
    /// </summary>
    private sealed record UndoStep(List<PageAnnotation> Items, bool Added, List<Bookmark>? Bookmarks = null, Vector Moved = default);
}
