/*
 * Lets the user select, drag, resize, nudge, delete and retype content objects (text runs and
 * pictures) shown as frames on page overlay canvases, and place new text or pictures. Frames move
 * live on the canvas. When a gesture ends, the change becomes a ContentEdit raised through
 * ContentEditRequested, or through ContentPictureRequested when a picture is to be replaced. Moves
 * are divided by the page's _widthPoints and _heightPoints. The gesture state is shared:
 * _contentSelected, _dragStart and _dragBox with the _moving, _resizing and _dragMoved flags, the
 * accumulated _nudged vector and its timer, the single _resizeHandle, and the single
 * _contentEditor TextBox.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Docnet.Core;
using Docnet.Core.Models;

namespace PdfApp.Views;

public sealed partial class PdfDocumentView
{
    /// <summary>
    /// Builds the right-click menu. Text items get an entry that opens the inline editor, pictures
    /// get one that raises ContentPictureRequested, and both get delete. Opening the menu selects
    /// the item first, so the highlight matches what the commands act on.
    /// </summary>
    private ContextMenu ContentMenu(int page, ContentItem item, Border frame)
    {
        var menu = new ContextMenu();
        if (item.Kind == ContentKind.Text)
        {
            var edit = new MenuItem();
            PdfApp.Localization.Loc.Bind(edit, HeaderedSelectingItemsControl.HeaderProperty, "Edit.EditText");
            edit.Click += (_, _) => OpenContentEditor(page, item);
            menu.Items.Add(edit);
        }
        else
        {
            var replace = new MenuItem();
            PdfApp.Localization.Loc.Bind(replace, HeaderedSelectingItemsControl.HeaderProperty, "Edit.ReplacePicture");
            replace.Click += (_, _) => ContentPictureRequested?.Invoke(this,
                Existing(ContentAction.ReplaceImage, page, item));
            menu.Items.Add(replace);
        }
        var delete = new MenuItem();
        PdfApp.Localization.Loc.Bind(delete, HeaderedSelectingItemsControl.HeaderProperty, "Cmd.Delete");
        delete.Click += (_, _) => ContentEditRequested?.Invoke(this, Existing(ContentAction.Delete, page, item));
        menu.Items.Add(delete);
        menu.Opening += (_, _) => SelectContent((page, item, frame));
        return menu;
    }

    /// <summary>
    /// Every request about an existing item carries action, page and item. The optional callback
    /// fills action-specific fields such as Shift, Target or Text before Build.
    /// </summary>
    private static ContentEdit Existing(ContentAction action, int page, ContentItem item, Action<ContentEditBuilder>? more = null)
    {
        var edit = new ContentEditBuilder { Action = action, Page = page, Item = item };
        more?.Invoke(edit);
        return edit.Build();
    }

    /// <summary>
    /// Detaches every content frame from its panel and forgets the framed pages and the resize
    /// handle, so frames can be rebuilt from nothing.
    /// </summary>
    private void ClearContentFrames()
    {
        foreach (var frame in _contentFrames)
            (frame.Parent as Panel)?.Children.Remove(frame);
        _contentFrames.Clear();
        _framedPages.Clear();
        RemoveResizeHandle();
    }

    // -------------------------------------------------- Selection, moving and resizing

    private void SelectContent((int Page, ContentItem Item, Border Frame)? selected)
    {
        // A pending nudge belongs to the currently selected frame, so it is committed before the
        // selection changes to another frame or to none. Reselecting the same frame keeps
        // accumulating.
        if (_nudged != default && _contentSelected?.Frame != selected?.Frame)
            FinishNudge();
        if (_contentSelected is var (_, _, previous))
        {
            previous.BorderBrush = EditFrameBrush;
            previous.BorderThickness = new Thickness(0.6);
            previous.Background = Brushes.Transparent;
        }
        // The handle always follows the selection: it is dropped here and added back only for a
        // selected picture, so text frames can be moved but never resized.
        RemoveResizeHandle();
        _contentSelected = selected;
        if (selected is var (_, _, current))
        {
            current.BorderBrush = EditSelectedBrush;
            current.BorderThickness = new Thickness(1.2);
            current.Background = Brushes.Transparent;
            if (selected.Value.Item.Kind == ContentKind.Image)
                AddResizeHandle(selected.Value.Page, current);
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void AddResizeHandle(int page, Border frame)
    {
        // A 7×7 bottom-right handle. Its move and release go through the same handlers as
        // dragging, distinguished by _resizing.
        _resizeHandle = new Border
        {
            Width = 7, Height = 7,
            Background = Brushes.White,
            BorderBrush = EditSelectedBrush,
            BorderThickness = new Thickness(1),
            Cursor = new Cursor(StandardCursorType.BottomRightCorner),
            ZIndex = 6
        };
        _resizeHandle.PointerPressed += (_, e) =>
        {
            // Starts the resize from the selected frame's current canvas box, which OnContentMoved
            // scales from.
            if (_contentSelected is not var (_, _, selected)) return;
            if (!e.GetCurrentPoint(_overlays[page]).Properties.IsLeftButtonPressed) return;
            _resizing = true;
            _dragMoved = false;
            _dragStart = e.GetPosition(_overlays[page]);
            _dragBox = new Rect(Canvas.GetLeft(selected), Canvas.GetTop(selected),
                selected.Width, selected.Height);
            // Capture keeps move and release events coming to the handle after the cursor leaves
            // its small square.
            e.Pointer.Capture(_resizeHandle);
            e.Handled = true;
        };
        _resizeHandle.PointerMoved += (_, e) => OnContentMoved(page, e);
        _resizeHandle.PointerReleased += (_, e) => OnContentReleased(page, e);
        PlaceResizeHandle(frame);
        _overlays[page].Children.Add(_resizeHandle);
    }

    private void PlaceResizeHandle(Border frame)
    {
        if (_resizeHandle is null) return;
        // Centres the 7-unit handle on the frame's bottom-right corner (3.5 is half of 7).
        Canvas.SetLeft(_resizeHandle, Canvas.GetLeft(frame) + frame.Width - 3.5);
        Canvas.SetTop(_resizeHandle, Canvas.GetTop(frame) + frame.Height - 3.5);
    }

    private void RemoveResizeHandle()
    {
        if (_resizeHandle?.Parent is Panel panel) panel.Children.Remove(_resizeHandle);
        _resizeHandle = null;
        // Clearing _resizing here ends any resize in progress when the handle goes away.
        _resizing = false;
    }

    // A press on an object's frame selects and begins dragging it; releasing lets go.
    private void OnContentPressed(int page, ContentItem item, Border frame, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(_overlays[page]);
        if (!point.Properties.IsLeftButtonPressed) return;
        // Later clicks of a multi-click are consumed without starting a drag.
        if (e.ClickCount > 1) { e.Handled = true; return; }
        // A press while a nudge is pending only commits that nudge; a further press is needed to
        // select or drag.
        if (_nudged != default) { FinishNudge(); e.Handled = true; return; }
        CloseContentEditor(true);
        SelectContent((page, item, frame));
        _dragStart = point.Position;
        _dragBox = new Rect(Canvas.GetLeft(frame), Canvas.GetTop(frame), frame.Width, frame.Height);
        _dragMoved = false;
        _moving = true;
        // Capture makes the frame receive the move and release events even when the pointer leaves
        // it.
        e.Pointer.Capture(frame);
        Focus();
        e.Handled = true;
    }

    private void OnContentMoved(int page, PointerEventArgs e)
    {
        if (_contentSelected is not var (_, _, frame) || (!_moving && !_resizing))
            return;
        var delta = e.GetPosition(_overlays[page]) - _dragStart;
        // Until a drag has begun, movement below 2 units of summed X and Y distance is ignored, so
        // a plain click raises no edit. For example, a delta of (1, 0.5) sums to 1.5 and is
        // ignored.
        if (!_dragMoved && Math.Abs(delta.X) + Math.Abs(delta.Y) < 2) return;
        _dragMoved = true;
        if (_resizing)
        {
            // Keeps the aspect ratio: the larger growth ratio scales both sides, never below 5%.
            // For example, a 100×50 box dragged by (20, 5) gives ratios 1.2 and 1.1, so factor 1.2
            // and a 120×60 box.
            var factor = Math.Max(0.05, Math.Max((_dragBox.Width + delta.X) / _dragBox.Width,
                (_dragBox.Height + delta.Y) / _dragBox.Height));
            frame.Width = Math.Max(4, _dragBox.Width * factor);
            frame.Height = Math.Max(4, _dragBox.Height * factor);
        }
        else
        {
            // Offsets come from the box captured at press, not from the last position, so steps do
            // not compound.
            Canvas.SetLeft(frame, _dragBox.X + delta.X);
            Canvas.SetTop(frame, _dragBox.Y + delta.Y);
        }
        PlaceResizeHandle(frame);
        e.Handled = true;
    }

    private void OnContentReleased(int page, PointerReleasedEventArgs e)
    {
        if (_contentSelected is not var (_, item, frame) || (!_moving && !_resizing))
            return;
        // Read before the flags are cleared, since the choice between resize and move depends on
        // it.
        var resized = _resizing;
        _moving = _resizing = false;
        e.Pointer.Capture(null);
        e.Handled = true;
        // Releasing without passing the drag threshold leaves the document unchanged.
        if (!_dragMoved) return;
        var area = new Rect(Canvas.GetLeft(frame), Canvas.GetTop(frame), frame.Width, frame.Height);
        if (resized)
        {
            // The requested size is the frame deflated by 1.5 on every side, converted by
            // ToFractions.
            var target = ToFractions(page, area.Deflate(1.5));
            ContentEditRequested?.Invoke(this, Existing(ContentAction.Resize, page, item,
                b => b.Target = target));
        }
        else
        {
            // The move is sent relative to the page size. For example, a frame dragged 30 units
            // right on a page whose _widthPoints is 600 gives Shift.X 0.05.
            var shift = new Avalonia.Vector((area.X - _dragBox.X) / _widthPoints[page],
                (area.Y - _dragBox.Y) / _heightPoints[page]);
            ContentEditRequested?.Invoke(this, Existing(ContentAction.Move, page, item,
                b => b.Shift = shift));
        }
    }

    // Arrow keys nudge whatever is selected; several steps in a row add up to one edit.
    internal bool NudgeSelectedContent(Key key, bool far)
    {
        // Declines unless the edit-content tool is active, no editor is open, no drag or resize
        // runs and something is selected. Returning false leaves the key to the caller.
        if (Tool != AnnotationTool.EditContent || _contentEditor is not null || _moving || _resizing
            || _contentSelected is not var (_, item, frame))
            return false;
        // Any key other than the four arrows maps to (0, 0) and is declined.
        var (dx, dy) = key switch { Key.Left => (-1.0, 0.0), Key.Right => (1.0, 0.0),
            Key.Up => (0.0, -1.0), Key.Down => (0.0, 1.0), _ => (0.0, 0.0) };
        if (dx == 0 && dy == 0) return false;
        // The arrows are screen directions; the object's frame is in the unrotated page's.
        var angle = _viewRotation * Math.PI / 180;
        var step = far ? 10 : 1;
        // Rotates the arrow's vector back into page orientation; rounding snaps it to an axis.
        // With _viewRotation 90, Right (1, 0) becomes (0, -1) times the step.
        var delta = new Avalonia.Vector(
            Math.Round(dx * Math.Cos(angle) + dy * Math.Sin(angle)) * step,
            Math.Round(-dx * Math.Sin(angle) + dy * Math.Cos(angle)) * step);
        // Steps add up in _nudged and are applied to the canvas at once. The edit itself waits for
        // FinishNudge.
        _nudged += delta;
        Canvas.SetLeft(frame, Canvas.GetLeft(frame) + delta.X);
        Canvas.SetTop(frame, Canvas.GetTop(frame) + delta.Y);
        PlaceResizeHandle(frame);
        if (_nudgeTimer is null)
        {
            _nudgeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            _nudgeTimer.Tick += (_, _) => FinishNudge();
        }
        // Restarting the timer on every press means the combined shift is committed 700 ms after
        // the last arrow key.
        _nudgeTimer.Stop();
        _nudgeTimer.Start();
        return true;
    }

    private void FinishNudge()
    {
        _nudgeTimer?.Stop();
        var shift = _nudged;
        // Reset before anything is raised, so a second call or a stray tick sends nothing twice.
        // With no selection left, the shift is dropped without an edit.
        _nudged = default;
        if (shift == default || _contentSelected is not var (page, item, _)) return;
        ContentEditRequested?.Invoke(this, Existing(ContentAction.Move, page, item,
            b => b.Shift = new Avalonia.Vector(shift.X / _widthPoints[page], shift.Y / _heightPoints[page])));
    }

    /// <summary>
    /// Raises a delete for the selection under the same tool, editor and selection conditions as
    /// nudging.
    /// </summary>
    private bool DeleteSelectedContent()
    {
        if (Tool != AnnotationTool.EditContent || _contentEditor is not null
            || _contentSelected is not var (page, item, _))
            return false;
        ContentEditRequested?.Invoke(this, Existing(ContentAction.Delete, page, item));
        return true;
    }

    // -------------------------------------------------- The editor

    private void OpenContentEditor(int page, ContentItem item)
    {
        // Commits any open editor first, so only one exists at a time.
        CloseContentEditor(true);
        var area = ToPoints(page, item.Box);
        var rtl = LooksRightToLeft(item.Text);
        var editor = NewContentEditor(item.Text, item.FontSize, item.Color, rtl);
        // At least 40 wide; otherwise the item's width plus 12.
        editor.MinWidth = Math.Max(40, area.Width + 12);
        editor.FontWeight = item.Bold ? FontWeight.Bold : FontWeight.Normal;
        editor.FontStyle = item.Italic ? FontStyle.Italic : FontStyle.Normal;
        // A (page, ContentItem) tag tells CloseContentEditor to change an existing item. New text
        // uses (page, Point) instead.
        editor.Tag = (page, item);
        Canvas.SetLeft(editor, area.X - 3);
        // Sits 3 units up and left of the item box, raised further by 0.22 of the font size;
        // 12-point text lifts it another 2.64.
        Canvas.SetTop(editor, area.Y - 3 - 0.22 * item.FontSize);
        ShowContentEditor(page, editor);
    }

    private void OpenNewTextEditor(int page, Point at)
    {
        // A press while an editor is open only closes and commits it instead of opening another.
        if (_contentEditor is not null) { CloseContentEditor(true); return; }
        var rtl = Localization.Loc.IsRightToLeft;
        var editor = NewContentEditor(string.Empty, 12, 0xFF000000, rtl);
        editor.AcceptsReturn = true;
        editor.Tag = (page, at);
        // A right-to-left editor's right edge stays at the press point. Its width is at least 80
        // and at most 260; for at.X 150 it is 150 wide with its left at 3.
        if (rtl)
        {
            editor.Width = Math.Min(260, Math.Max(80, at.X));
            Canvas.SetLeft(editor, at.X + 3 - editor.Width);
        }
        else
        {
            // Left-to-right editors start at the press point and grow rightwards from a minimum of
            // 120.
            editor.MinWidth = 120;
            Canvas.SetLeft(editor, at.X - 3);
        }
        Canvas.SetTop(editor, at.Y - 3);
        ShowContentEditor(page, editor);
    }

    private TextBox NewContentEditor(string text, double size, uint color, bool rtl)
    {
        return new TextBox
        {
            Text = text,
            FontSize = Math.Max(4, size),
            Padding = new Thickness(2),
            MinHeight = 0,
            BorderThickness = new Thickness(1),
            BorderBrush = EditSelectedBrush,
            VerticalContentAlignment = VerticalAlignment.Center,
            // Nearly opaque, so that it hides what it sits on while being worked on.
            Background = new SolidColorBrush(Color.FromArgb(235, 255, 255, 255)),
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFF000000 | color)),
            FlowDirection = rtl ? Avalonia.Media.FlowDirection.RightToLeft : Avalonia.Media.FlowDirection.LeftToRight,
            ZIndex = 10
        };
    }

    private void ShowContentEditor(int page, TextBox editor)
    {
        // Tunnel routing lets this handler see keys before the TextBox does. Escape commits too;
        // Enter closes only editors without AcceptsReturn. All other keys go to EditTextBoxKey,
        // whose result decides Handled.
        editor.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape: CloseContentEditor(true); e.Handled = true; break;
                case Key.Enter when !editor.AcceptsReturn: CloseContentEditor(true); e.Handled = true; break;
                default: e.Handled = EditTextBoxKey(editor, e); break;
            }
        }, RoutingStrategies.Tunnel);
        // Losing focus commits as well, so clicking elsewhere keeps the typed text.
        editor.LostFocus += (_, _) => CloseContentEditor(true);
        _contentEditor = editor;
        _overlays[page].Children.Add(editor);
        // Deferred to Background priority so focus and select-all run after the current input
        // handling and the editor's layout.
        Dispatcher.UIThread.Post(() => { editor.Focus(); editor.SelectAll(); }, DispatcherPriority.Background);
    }

    private void CloseContentEditor(bool commit)
    {
        if (_contentEditor is not { } editor) return;
        // Clearing the field before removal means a LostFocus raised by the removal finds no
        // editor and returns at once.
        _contentEditor = null;
        (editor.Parent as Panel)?.Children.Remove(editor);
        var text = (editor.Text ?? string.Empty).TrimEnd();
        if (!commit) return;
        switch (editor.Tag)
        {
            case (int page, ContentItem item):
                // Both sides are compared without trailing whitespace, so trailing-only changes
                // raise nothing. Emptied text deletes the item; otherwise carriage returns are
                // dropped and newlines become spaces.
                if (text != item.Text.TrimEnd())
                    ContentEditRequested?.Invoke(this, text.Length == 0
                        ? Existing(ContentAction.Delete, page, item)
                        : Existing(ContentAction.SetText, page, item,
                            b => b.Text = text.Replace("\r", string.Empty).Replace('\n', ' ')));
                break;
            case (int page, Point at):
                // An empty new editor places nothing.
                if (text.Length == 0) break;
                // Width comes from the rendered editor, at least 20, and height is the font size.
                // For right-to-left text the area extends left of the press point.
                var width = Math.Max(editor.Bounds.Width, 20);
                var area = editor.FlowDirection == Avalonia.Media.FlowDirection.RightToLeft
                    ? new Rect(at.X - width, at.Y, width, editor.FontSize)
                    : new Rect(at.X, at.Y, width, editor.FontSize);
                ContentEditRequested?.Invoke(this, new ContentEdit
                {
                    Action = ContentAction.AddText,
                    Page = page,
                    Target = ToFractions(page, area),
                    Text = text,
                    FontSize = editor.FontSize,
                    Color = 0xFF000000
                });
                break;
        }
    }

    // A press on the page while a content tool is active: clear the selection, open the
    // editor, or place the chosen picture. Returns true when handled.
    private bool OnContentToolPressed(int page, Point point, PointerPressedEventArgs e)
    {
        switch (Tool)
        {
            // Commits any editor and clears the selection, but returns false so the press still
            // reaches the page's other handling.
            case AnnotationTool.EditContent:
                CloseContentEditor(true);
                SelectContent(null);
                return false;
            case AnnotationTool.AddContentText:
                OpenNewTextEditor(page, point);
                e.Handled = true;
                return true;
            case AnnotationTool.AddContentImage:
                // Without a chosen picture the press is left unhandled.
                if (_contentPicture is not null)
                {
                    var size = _contentPictureSize;
                    // Pictures wider than half the page shrink proportionally; 800×400 on a
                    // 600-wide page becomes 300×150.
                    var maxWidth = _widthPoints[page] / 2;
                    if (size.Width > maxWidth)
                        size = new Size(maxWidth, size.Height * maxWidth / size.Width);
                    var area = new Rect(point, size);
                    // The area is pulled back left or up to stay on the page, but never to a
                    // negative position.
                    if (area.Right > _widthPoints[page]) area = area.WithX(Math.Max(0, _widthPoints[page] - size.Width));
                    if (area.Bottom > _heightPoints[page]) area = area.WithY(Math.Max(0, _heightPoints[page] - size.Height));
                    ContentEditRequested?.Invoke(this, new ContentEdit
                    {
                        Action = ContentAction.AddImage,
                        Page = page,
                        Target = ToFractions(page, area),
                        Picture = _contentPicture
                    });
                    e.Handled = true;
                    return true;
                }
                break;
        }
        return false;
    }
}
