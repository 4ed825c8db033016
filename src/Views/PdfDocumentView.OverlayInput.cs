/*
 * Pointer press, move and release on each page's overlay canvas create, resize, move and edit the
 * annotations drawn over that page, choosing the behaviour from the current Tool. A press resets
 * the shared drag fields (_dragStart, _moveOrigin, _moving, _dragMoved). It then either starts a
 * mode such as text selection, area capture or erasing, or makes an annotation the _active one and
 * captures the pointer. Each move feeds whichever mode flag or active annotation that press set
 * up, and the release ends it: it drops marks too small to keep, records moves and marks the
 * document changed. ImageArea sizes placed images, FindAnnotation maps a hit visual back to its
 * annotation, and AddNote, NewNote and EditNote create notes and edit them in a popup.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PdfApp.Localization;

namespace PdfApp.Views
{
    // Pointer handling on the page overlays: each tool creates, moves or edits
    // the annotations drawn over the pages.
    public sealed partial class PdfDocumentView : UserControl, IDisposable
    {
        /// <summary>
        /// Each overlay canvas carries its page index in Tag, so one handler serves every page.
        /// </summary>
        private void OnOverlayPressed(object sender, PointerPressedEventArgs e)
        {
            if (sender is not Canvas canvas || canvas.Tag is not int page) return;
            var properties = e.GetCurrentPoint(canvas).Properties;
            // Right and middle presses return without being handled.
            if (!properties.IsLeftButtonPressed) return;

            // The press point is clamped to the page, so every annotation starts inside it.
            var point = ClampToPage(page, e.GetCurrentPoint(canvas).Position);
            _dragStart = point;
            // _moveOrigin keeps the press point for the whole gesture, while _dragStart is
            // advanced on each applied move step. Their difference at release is the total offset:
            // a press at (10,10) ending at (25,40) gives (15,30).
            _moveOrigin = point;
            _moving = false;
            // _dragMoved stays false until the pointer travels at least 2 points, which lets a
            // plain click be told apart from a drag.
            _dragMoved = false;

            // The content tools handle their own presses.
            if (IsContentTool(Tool))
            {
                OnContentToolPressed(page, point, e);
                return;
            }

            // Cases that break fall through to the pointer capture at the end. Cases that return
            // have either finished the press themselves or ignore it.
            switch (Tool)
            {
                case AnnotationTool.Pan:
                case AnnotationTool.SelectAnnotations:
                {
                    // A press on one of the file's own links is followed on release.
                    var annotation = FindAnnotation(e.Source as Visual, canvas);
                    // The file's own links are looked up only when none of the view's annotations
                    // was hit, so an annotation drawn over a link takes the press.
                    if (annotation == null)
                    {
                        var link = FindFileLink(e.Source as Visual, page);
                        if (link != null)
                        {
                            _pressedFileLink = link;
                            // Capturing sends the release here even if the pointer leaves the
                            // link; the release handler then checks whether it ended over the
                            // link.
                            e.Pointer.Capture(canvas);
                            e.Handled = true;
                            return;
                        }
                    }
                    // Text boxes and form fields are not picked up here: a click on them,
                    // or on nothing, clears the selection.
                    if (annotation == null || annotation is TextAnnotation or FieldAnnotation)
                    {
                        SelectAnnotation(null);
                        Focus();
                        return;
                    }
                    // Other annotations are selected and flagged for moving, but nothing moves
                    // until the pointer has travelled past the drag threshold.
                    SelectAnnotation(annotation);
                    _active = annotation;
                    _moving = true;
                    break;
                }
                case AnnotationTool.SelectFields:
                {
                    PageAnnotation hit = FindAnnotation(e.Source as Visual, canvas);
                    // Only form fields can be picked up with this tool; a hit on anything else
                    // counts as an empty click.
                    if (hit is not FieldAnnotation field)
                    {
                        // An empty click clears the selection.
                        SelectAnnotation(null);
                        Focus();
                        return;
                    }
                    SelectAnnotation(field);
                    // A double click opens the field's properties instead of starting a move. The
                    // task is not awaited, so the handler returns at once.
                    if (e.ClickCount >= 2)
                    {
                        e.Handled = true;
                        _ = EditFieldPropertiesAsync(field);
                        return;
                    }
                    _active = field;
                    _moving = true;
                    break;
                }
                case AnnotationTool.FieldText:
                case AnnotationTool.FieldCheckBox:
                case AnnotationTool.FieldRadio:
                case AnnotationTool.FieldComboBox:
                case AnnotationTool.FieldListBox:
                case AnnotationTool.FieldSignature:
                    Focus(); // for keyboard adjustment of the new box
                    // The new field starts as a zero-size rectangle at the press point and grows
                    // as the pointer moves; its kind is derived from the tool.
                    _active = NewField(page, new Rect(point, point), FieldKindOf(Tool).Value);
                    break;
                case AnnotationTool.SelectText:
                    Focus();
                    BeginTextSelection(page, point);
                    break;
                case AnnotationTool.Capture:
                case AnnotationTool.Crop:
                case AnnotationTool.SignArea:
                case AnnotationTool.ZoomArea:
                    // These four tools share one area-drag gesture, and FinishCaptureAsync runs
                    // when it ends.
                    BeginCapture(page, point);
                    break;
                case AnnotationTool.Rectangle:
                case AnnotationTool.Ellipse:
                {
                    // An ellipse is a RectangleAnnotation with Round set, so it shares the
                    // rectangle's resize and size check on move and release.
                    bool round = Tool == AnnotationTool.Ellipse;
                    var rectangle = Styled(new RectangleAnnotation { Page = page, Area = new Rect(point, point), Round = round });
                    // A transparent fill, rather than none, makes presses inside the shape hit it,
                    // so it can be picked up by its interior.
                    rectangle.Visual = round
                        ? new Ellipse { Fill = Brushes.Transparent }
                        : new Rectangle { Fill = Brushes.Transparent };
                    Add(rectangle, record: true);
                    _active = rectangle;
                    break;
                }
                case AnnotationTool.Link:
                    _active = NewLink(page, new Rect(point, point), null);
                    break;
                case AnnotationTool.Redact:
                    // On text the redaction follows the selected text and is applied on release;
                    // elsewhere a redaction box is drawn as an area.
                    if (StartsOnText(page, point))
                    {
                        Focus();
                        _redactingText = true;
                        BeginTextSelection(page, point);
                    }
                    else
                    {
                        _active = NewRedaction(page, new Rect(point, point), null);
                    }
                    break;
                case AnnotationTool.Arrow:
                case AnnotationTool.Line:
                case AnnotationTool.Callout:
                {
                    // Head is set for Arrow and Callout but not for Line.
                    var arrow = Styled(new ArrowAnnotation
                    {
                        Page = page, From = point, To = point, Head = Tool != AnnotationTool.Line
                    });
                    arrow.Visual = new Avalonia.Controls.Shapes.Path { StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round };
                    // For a callout the move handler drags From and leaves the press point as To;
                    // on release the arrow is handed to FinishCallout.
                    _drawingCallout = Tool == AnnotationTool.Callout;
                    Add(arrow, record: true);
                    _active = arrow;
                    break;
                }
                // This guarded case must stay ahead of the plain Highlight case further down,
                // which catches a highlight started off text.
                case AnnotationTool.Highlight when StartsOnText(page, point):
                    // On text the highlight follows the selected lines; elsewhere it is
                    // drawn as an area.
                    Focus();
                    _markingText = MarkupKind.Highlight;
                    BeginTextSelection(page, point);
                    break;
                case AnnotationTool.Underline:
                case AnnotationTool.Strikeout:
                case AnnotationTool.Squiggly:
                case AnnotationTool.ReplaceText:
                {
                    Focus();
                    // ReplaceText reaches Strikeout through the default arm; _replacingText then
                    // makes the release replace the selection instead of marking it.
                    var kind = Tool switch
                    {
                        AnnotationTool.Underline => MarkupKind.Underline,
                        AnnotationTool.Squiggly => MarkupKind.Squiggly,
                        _ => MarkupKind.Strikeout
                    };
                    _markingText = kind;
                    _replacingText = Tool == AnnotationTool.ReplaceText;
                    BeginTextSelection(page, point);
                    break;
                }
                case AnnotationTool.Highlight:
                case AnnotationTool.AreaHighlight:
                {
                    var highlight = Styled(new HighlightAnnotation { Page = page, Area = new Rect(point, point) });
                    highlight.Visual = MarkupVisual(MarkupKind.Highlight, highlight.Color);
                    Add(highlight, record: true);
                    _active = highlight;
                    break;
                }
                case AnnotationTool.Draw:
                case AnnotationTool.Marker:
                {
                    var ink = Styled(new InkAnnotation { Page = page, Marker = Tool == AnnotationTool.Marker });
                    // Ink starts with the press point, and the move handler appends points to it.
                    ink.Points.Add(point);
                    ink.Visual = new Polyline { StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round };
                    Add(ink, record: true);
                    _active = ink;
                    break;
                }
                case AnnotationTool.MeasureDistance:
                {
                    var distance = NewPoly(page, AnnotationTool.MeasureDistance);
                    // Two equal points: the second is the moving end that the move handler
                    // overwrites.
                    distance.Points.Add(point);
                    distance.Points.Add(point);
                    Add(distance, record: true);
                    _active = distance;
                    break;
                }
                case AnnotationTool.Polygon:
                case AnnotationTool.Polyline:
                case AnnotationTool.MeasurePerimeter:
                case AnnotationTool.MeasureArea:
                    // These shapes are built one click at a time, with the click count passed on.
                    // The handler returns before the capture at the end, and later moves go to
                    // MoveShapePoint through _poly.
                    ClickShapePoint(page, point, e.ClickCount);
                    e.Handled = true;
                    return;
                case AnnotationTool.Eraser:
                    BeginErasing(page, point);
                    break;
                case AnnotationTool.InsertText:
                    AddCaret(page, point);
                    e.Handled = true;
                    return;
                case AnnotationTool.Attach:
                    _ = AttachFileAsync(page, point);
                    e.Handled = true;
                    return;
                case AnnotationTool.Signature:
                case AnnotationTool.Stamp:
                    // With no image picked the press is ignored. With one, an image annotation
                    // starts at the press point and its size follows the drag.
                    if (_pendingImage != null)
                    {
                        var image = new ImageAnnotation { Page = page, Image = _pendingImage, Label = _pendingLabel, Area = new Rect(point, point) };
                        var control = new Image { Source = _pendingBitmap, Stretch = Stretch.Fill };
                        // High-quality interpolation because the bitmap is stretched to whatever
                        // size the drag gives.
                        RenderOptions.SetBitmapInterpolationMode(control, BitmapInterpolationMode.HighQuality);
                        image.Visual = control;
                        Add(image, record: true);
                        _active = image;
                        break;
                    }
                    return;
                case AnnotationTool.Note:
                    AddNote(page, point);
                    e.Handled = true;
                    return;
                case AnnotationTool.TextBox:
                case AnnotationTool.Typewriter:
                    AddTextBox(page, point, Tool == AnnotationTool.TextBox);
                    e.Handled = true;
                    return;
                // The magnifier creates nothing, but it still reaches the pointer capture below.
                case AnnotationTool.Magnifier:
                    break;
                default:
                    return;
            }

            // The pointer stays with the overlay until released.
            e.Pointer.Capture(canvas);
            e.Handled = true;
        }

        /// <summary>
        /// The mode flags are checked in a fixed order and the first one set takes the move. Only
        /// an active annotation on this same page is updated.
        /// </summary>
        private void OnOverlayMoved(object sender, PointerEventArgs e)
        {
            if (sender is not Canvas canvas || canvas.Tag is not int page) return;
            // GetPosition is relative to the overlay canvas, so the point is in the same page
            // coordinates the press used.
            var point = ClampToPage(page, e.GetPosition(canvas));

            if (_poly != null)
            {
                MoveShapePoint(page, point);
                return;
            }
            if (_erasing)
            {
                EraseAt(page, point);
                return;
            }
            if (_selectingText)
            {
                UpdateTextSelection(page, point);
                return;
            }
            if (_capturing)
            {
                UpdateCapture(page, point);
                return;
            }
            // A move over another page's overlay is ignored, since an annotation belongs to one
            // page.
            if (_active == null || page != _active.Page) return;

            if (_moving)
            {
                var movement = point - _dragStart;
                // The threshold is the sum of the X and Y distances: a movement of (1, 0.5) sums
                // to 1.5 and is ignored. Once it is crossed, every later step is applied.
                if (!_dragMoved && Math.Abs(movement.X) + Math.Abs(movement.Y) < 2) return;
                _dragMoved = true;
                // Advancing _dragStart keeps each step relative to the last position applied, so
                // movements are not added twice.
                _dragStart = point;
                // Grouped annotations move together.
                foreach (var moved in Members(_active))
                {
                    moved.Move(movement);
                    moved.UpdateVisual();
                }
                UpdateSelectionFrame();
                return;
            }

            // Otherwise the active annotation is still being drawn, and its shape is rebuilt from
            // the press point to the current point.
            switch (_active)
            {
                case HighlightAnnotation highlight:
                    // Normalize gives a positive size whichever way the drag goes: a press at
                    // (50,50) dragged to (20,30) gives x 20, y 30, width 30, height 20.
                    highlight.Area = new Rect(_dragStart, point).Normalize();
                    break;
                case InkAnnotation ink:
                    var last = ink.Points[^1];
                    // Points within 0.6 (X plus Y distance) of the last one are skipped, so slow
                    // strokes don't pile up near-duplicate points.
                    if (Math.Abs(point.X - last.X) + Math.Abs(point.Y - last.Y) < 0.6) return;
                    ink.Points.Add(point);
                    break;
                case ImageAnnotation image:
                    // Only the horizontal distance sets the width, and the height follows the
                    // image's aspect. Dragging left of the press point grows the image leftward.
                    image.Area = ImageArea(image, _dragStart, Math.Abs(point.X - _dragStart.X), point.X < _dragStart.X);
                    break;
                case RectangleAnnotation rectangle:
                    rectangle.Area = new Rect(_dragStart, point).Normalize();
                    break;
                case LinkAnnotation link:
                    link.Area = new Rect(_dragStart, point).Normalize();
                    break;
                case FieldAnnotation field:
                    field.Area = new Rect(_dragStart, point).Normalize();
                    break;
                case RedactAnnotation redaction:
                    redaction.Area = new Rect(_dragStart, point).Normalize();
                    break;
                case ArrowAnnotation arrow:
                    if (_drawingCallout) arrow.From = point;
                    else arrow.To = point;
                    break;
                // Only the distance measurement is drawn by dragging; the other multi-point kinds
                // are driven through _poly.
                case PolyAnnotation { Measure: MeasureKind.Distance } poly:
                    poly.Points[^1] = point;
                    break;
            }
            _active.UpdateVisual();
        }

        /// <summary>
        /// Release ends whatever the press started, checked in roughly the reverse of how press set
        /// it up, beginning with a pressed file link.
        /// </summary>
        private void OnOverlayReleased(object sender, PointerReleasedEventArgs e)
        {
            // A link from the file itself is followed when the press ends over it.
            if (_pressedFileLink is FileLink followed)
            {
                _pressedFileLink = null;
                e.Pointer.Capture(null);
                e.Handled = true;
                // The link is followed only if the release lands inside its visual bounds;
                // releasing elsewhere cancels it.
                if (sender is Canvas canvas &&
                    followed.Visual.Bounds.Contains(e.GetPosition(canvas)))
                {
                    FollowLink(followed.Link.Uri, followed.Link.TargetPage);
                }
                return;
            }

            if (_selectingText)
            {
                // The mode flags are cleared before the selection is marked or replaced, so a
                // later gesture starts clean.
                _selectingText = false;
                e.Pointer.Capture(null);
                e.Handled = true;
                if (_redactingText)
                {
                    _redactingText = false;
                    MarkSelectionForRedaction();
                }
                else if (_markingText is { } kind)
                {
                    _markingText = null;
                    if (_replacingText) ReplaceSelection();
                    else MarkSelection(kind);
                }
                _replacingText = false;
                return;
            }
            if (_erasing)
            {
                _erasing = false;
                e.Pointer.Capture(null);
                e.Handled = true;
                FinishErasing();
                return;
            }
            if (_capturing)
            {
                _capturing = false;
                e.Pointer.Capture(null);
                e.Handled = true;
                _ = FinishCaptureAsync();
                return;
            }
            // The released annotation is taken and _active cleared before any finishing call, so
            // later moves no longer update it.
            if (_active == null) return;
            var released = _active;
            _active = null;
            e.Pointer.Capture(null);
            e.Handled = true;

            if (_moving)
            {
                _moving = false;
                // A drag is recorded as a single move of the whole group by the total offset since
                // the press.
                if (_dragMoved)
                {
                    // The whole group is recorded as one move.
                    RecordMoved(Members(released), _dragStart - _moveOrigin);
                    MarkChanged();
                }
                else if (released is TextAnnotation)
                {
                    // A click without a drag on a text box focuses it with the caret at the end;
                    // for the text "abc" the caret goes to 3.
                    if (released.Visual is TextBox box)
                    {
                        box.Focus();
                        box.CaretIndex = box.Text?.Length ?? 0;
                    }
                }
                else if (released is NoteAnnotation note)
                {
                    EditNote(note);
                }
                else if (released is CaretAnnotation caret)
                {
                    EditCaret(caret);
                }
                else if (released is LinkAnnotation { HasTarget: true } link && Tool == AnnotationTool.Pan)
                {
                    // Links are followed on click only with the Pan tool, so the select tool picks
                    // a link without navigating.
                    FollowLink(link.Uri, link.TargetPage);
                }
                return;
            }

            // A drawn callout is completed on release.
            if (_drawingCallout && released is ArrowAnnotation calloutArrow)
            {
                // The callout flag is reset here so a later arrow drawn with another tool drags To
                // again.
                _drawingCallout = false;
                FinishCallout(calloutArrow);
                return;
            }

            switch (released)
            {
                // A mark too small to be worth keeping is discarded.
                case LinkAnnotation link:
                    // A link smaller than 4 in either dimension is dropped. Otherwise the tool
                    // reverts to the base tool and the link editor opens.
                    if (link.Area.Width < 4 || link.Area.Height < 4)
                    {
                        Remove(released);
                        return;
                    }
                    SetTool(_baseTool);
                    MarkChanged();
                    EditLink(link, true);
                    return;
                case FieldAnnotation field:
                    FinishNewField(field);
                    return;
                // The size limits differ by kind: 3 for highlights and rectangles, 2 for
                // redactions, a length of 4 for arrows and distances, and at least 2 points for
                // ink. An arrow from (0,0) to (3,2), about 3.6 long, is removed.
                case HighlightAnnotation { Area: { Width: < 3 } or { Height: < 3 } }:
                case InkAnnotation { Points.Count: < 2 }:
                case RectangleAnnotation { Area: { Width: < 3 } or { Height: < 3 } }:
                case RedactAnnotation { Area: { Width: < 2 } or { Height: < 2 } }:
                case ArrowAnnotation arrow when ((Vector)(arrow.To - arrow.From)).Length < 4:
                case PolyAnnotation { Measure: MeasureKind.Distance } poly when ((Vector)(poly.Points[^1] - poly.Points[0])).Length < 4:
                    Remove(released);
                    return;
                case ImageAnnotation image:
                    // A width under 10 is treated as a click, and the image gets DefaultImageWidth
                    // or 60% of the page width, whichever is smaller.
                    if (image.Area.Width < 10)
                    {
                        // A single click places the image at a default size.
                        image.Area = ImageArea(image, _dragStart, Math.Min(DefaultImageWidth, _widthPoints[image.Page] * 0.6), false);
                        image.UpdateVisual();
                    }
                    SetTool(_baseTool);
                    break;
            }
            // Marks that passed the size checks, and placed images, reach here and mark the
            // document changed.
            MarkChanged();
        }

        // The area of a placed image: the aspect comes from what was picked, a click
        // places a default-sized one, and the rectangle never runs off the page.
        private Rect ImageArea(ImageAnnotation image, Point corner, double width, bool toTheLeft)
        {
            // Example: a 200x100 image gives aspect 0.5, so a width of 300 on a 612x792 page gives
            // height 150. With its corner at x 500, x is clamped into 0 to 312, giving 312.
            double pageW = _widthPoints[image.Page], pageH = _heightPoints[image.Page];
            double aspect = (double)image.Image.Height / image.Image.Width;
            width = Math.Min(width, pageW);
            // If the height would exceed the page, the width is reduced until the height fits
            // exactly.
            if (width * aspect > pageH) width = pageH / aspect;
            double height = width * aspect;
            // Both clamps have a non-negative upper bound because width and height were already
            // limited to the page. Placing to the left from x 100 with width 300 gives -200, which
            // is clamped to 0.
            double x = Math.Clamp(toTheLeft ? corner.X - width : corner.X, 0, pageW - width);
            double y = Math.Clamp(corner.Y, 0, pageH - height);
            return new Rect(x, y, width, height);
        }

        /// <summary>
        /// Walks from the hit visual up through its parents, matching each against every
        /// annotation's Visual. A hit on a child, such as the glyph inside a note chip, therefore
        /// resolves to its annotation. The walk returns null when it reaches the canvas or runs out
        /// of parents.
        /// </summary>
        private PageAnnotation FindAnnotation(Visual source, Canvas canvas)
        {
            while (source != null && source != canvas)
            {
                foreach (var annotation in _annotations)
                {
                    if (annotation.Visual == source) return annotation;
                }
                source = source.GetVisualParent();
            }
            return null;
        }

        // A note is placed centred on the click, kept on the page, and opened
        // for editing straight away.
        private void AddNote(int page, Point point)
        {
            // Math.Max keeps the upper bound from going negative on a page narrower than NoteSize,
            // since Math.Clamp throws when its minimum exceeds its maximum.
            double x = Math.Clamp(point.X - NoteSize / 2, 0, Math.Max(0, _widthPoints[page] - NoteSize));
            double y = Math.Clamp(point.Y - NoteSize / 2, 0, Math.Max(0, _heightPoints[page] - NoteSize));
            var note = NewNote(page, new Point(x, y), string.Empty, ColorFor(AnnotationTool.Note));
            SetTool(_baseTool);
            MarkChanged();
            // Posting at Loaded priority defers the editor until after the current input handling
            // and pending layout-level work, so the new chip is in place before the flyout is
            // shown on it.
            Dispatcher.UIThread.Post(() => EditNote(note), DispatcherPriority.Loaded);
        }

        private NoteAnnotation NewNote(int page, Point position, string text, Color color)
        {
            var note = new NoteAnnotation { Page = page, Position = position, Text = text, Color = color };
            var chip = new Border
            {
                Width = NoteSize,
                Height = NoteSize,
                Background = NoteFill,
                BorderBrush = NoteLine,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
            };
            // A small note glyph inside the chip, so it reads as a note rather than
            // a dot; the text itself lives in the popup opened on click.
            chip.Child = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M4,5.5 H14 M4,9 H14 M4,12.5 H10"),
                Stroke = NoteLine,
                StrokeThickness = 1.3
            };
            note.Visual = chip;
            // The tooltip shows the note text on hover and is set only when there is text.
            if (text.Length > 0) ToolTip.SetTip(note.Visual, text);
            Add(note, record: true);
            return note;
        }

        // Opens the popup editor over a note; the edited text is kept when it closes.
        private void EditNote(NoteAnnotation note)
        {
            // This can run later through the dispatcher, so the view may have been disposed or the
            // note removed in the meantime.
            if (_disposed || !_annotations.Contains(note)) return;
            var box = new TextBox { Text = note.Text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FontSize = 12, Width = 240, MinHeight = 80 };
            Loc.Bind(box, TextBox.PlaceholderTextProperty, "Cmd.Note");

            var flyout = new Flyout { Content = box, Placement = PlacementMode.BottomEdgeAlignedLeft };
            flyout.Opened += (_, _) =>
            {
                box.Focus();
            };
            flyout.Closed += (_, _) =>
            {
                string text = box.Text ?? string.Empty;
                // Only a real change updates the note and marks the document changed.
                // Whitespace-only text is stored but clears the tooltip.
                if (text != note.Text)
                {
                    note.Text = text;
                    ToolTip.SetTip(note.Visual, string.IsNullOrWhiteSpace(text) ? null : text);
                    MarkChanged();
                }
            };
            // The flyout is anchored to the note's chip, so it opens just below the note.
            flyout.ShowAt(note.Visual);
        }
    }
}
