/*
 * Runs the document view's side area: a rail of toggle buttons and one host in which only the
 * panel matching Pane is visible, plus helpers for redaction marks. Rail buttons, close buttons
 * and the visibility wrappers all go through ShowPane, which records that the user chose a pane so
 * SetDefaultPane stops overriding it. Both ShowPane and SetDefaultPane end in ShowPaneCore, which
 * switches frames and rail buttons through the _paneFrames and _railButtons dictionaries filled
 * while the panels are built, refreshes the shown list, and raises StateChanged. CreateSideHost
 * subscribes UpdatePaneButtons to StateChanged. The thumbnail width is static, resized live by the
 * slider, then saved and re-rendered once a timer settles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using PdfApp.Localization;

namespace PdfApp.Views;

public sealed partial class PdfDocumentView : UserControl, IDisposable
{
    /// <summary>
    /// Assigned outside these methods. ShowPaneCore, UpdateSideWidth and UseCompactLayout all use
    /// it, so they must not run before it is set.
    /// </summary>
    private Border _sideHost = null!;

    /// <summary>Removes every redaction mark from this document as one undo step and returns how many there were.</summary>
    public int ClearRedactions()
    {
        // A snapshot list, because the loop removes marks one at a time. The same list then
        // becomes the undo record, so it is typed as the base annotation class.
        var marks = _annotations.OfType<RedactAnnotation>().Cast<PageAnnotation>().ToList();
        if (marks.Count == 0)
        {
            // With no marks there is no undo step and no change mark, so the document does not
            // become dirty.
            return 0;
        }
        foreach (var mark in marks)
        {
            Remove(mark);
        }
        // One step holds every removed mark, so a single undo brings them all back together.
        _undo.Add(new UndoStep(marks, false));
        MarkChanged();
        return marks.Count;
    }

    /// <summary>Every redacted area in the document, per page, in page fractions (x, y, width, height).</summary>
    public Dictionary<int, List<Avalonia.Rect>> RedactionAreas()
    {
        var areas = new Dictionary<int, List<Avalonia.Rect>>();
        foreach (var mark in _annotations.OfType<RedactAnnotation>())
        {
            int page = mark.Page;
            // Widths and heights are in points, the same unit as the mark's Area. The area is
            // clipped to the page box so a mark hanging off the edge keeps only its on-page part.
            double width = _widthPoints[page], height = _heightPoints[page];
            var area = mark.Area.Intersect(new Avalonia.Rect(0, 0, width, height));
            // Marks fully off the page clip to an empty rect and are skipped. Example: on a
            // 600×800 page, area (300, 400, 600, 100) clips to (300, 400, 300, 100) and is stored
            // as (0.5, 0.5, 0.5, 0.125).
            if (area.Width > 0 && area.Height > 0)
            {
                (areas.TryGetValue(page, out var list) ? list : areas[page] = new()).Add(
                    new Avalonia.Rect(area.X / width, area.Y / height, area.Width / width, area.Height / height));
            }
        }
        return areas;
    }

    /// <summary>Which side panel is open: one panel at a time and a rail for switching.</summary>
    public SidePane Pane { get; private set; } = SidePane.None;

    /// <summary>
    /// These flags are derived from Pane, so they always agree with the one open panel.
    /// </summary>
    public bool ThumbnailsVisible => Pane == SidePane.Pages;
    public bool BookmarksVisible => Pane == SidePane.Bookmarks;
    public bool CommentsPaneVisible => Pane == SidePane.Comments;

    /// <summary>Thumbnail size persists across sessions (per-install setting, not per-document), loaded once before this view exists.</summary>
    public static void LoadThumbnailSize()
    {
        // Parsed with the invariant culture to match how OnThumbnailSizeSettled writes the value.
        // A missing or unparsable setting leaves the current size unchanged, and an out-of-range
        // value is clamped to the slider range.
        if (double.TryParse(Settings.Get("thumbsize"), NumberStyles.Float, CultureInfo.InvariantCulture, out var size))
        {
            _thumbnailSize = Math.Clamp(size, MinThumbnailSize, MaxThumbnailSize);
        }
    }

    /// <summary>The left rail of panel toggle buttons.</summary>
    private Control CreateRail()
    {
        var stack = new StackPanel { Spacing = 4, Margin = new Thickness(4, 6) };
        // The order of Add calls is the top-to-bottom order of the rail. Each call also registers
        // its button in _railButtons.
        stack.Children.Add(RailButton(SidePane.Bookmarks, "IconBookmarks", "Bm.Title"));
        stack.Children.Add(RailButton(SidePane.Pages, "IconThumbnails", "Pane.Pages"));
        stack.Children.Add(RailButton(SidePane.Comments, "IconCommentsList", "Comments.Title"));
        stack.Children.Add(RailButton(SidePane.Attachments, "IconAttach", "Pane.Attachments"));
        stack.Children.Add(RailButton(SidePane.Signatures, "IconCertificate", "Sig.Title"));
        return new Border { Child = stack, Classes = { "rail" } };
    }

    private ToggleButton RailButton(SidePane pane, string icon, string nameKey)
    {
        var content = new PathIcon();
        // The icon is bound to the resource, so it follows a change of that resource instead of
        // keeping one copy.
        content.Bind(PathIcon.DataProperty, content.GetResourceObservable(icon));
        var button = new ToggleButton { Content = content, Classes = { "rail" } };
        Loc.Bind(button, ToolTip.TipProperty, nameKey);
        Loc.Bind(button, Avalonia.Automation.AutomationProperties.NameProperty, nameKey);
        // Clicking the button of the pane already open closes it. ShowPaneCore then resets every
        // button's IsChecked, overriding the toggle's own flip.
        button.Click += (_, _) => ShowPane(Pane == pane ? SidePane.None : pane);
        // Keyed by pane, so each pane has exactly one rail button. A second button for the same
        // pane would replace the first.
        _railButtons[pane] = button;
        return button;
    }

    /// <summary>One host for all side panels; each panel is built by its own method.</summary>
    private Border CreateSideHost()
    {
        // All frames share one Panel and overlap; only their IsVisible flags, set in ShowPaneCore,
        // decide which one shows.
        var panes = new Panel
        {
            Children = { CreateBookmarksPane(), CreatePagesPane(), CreateCommentsPane(), CreateAttachmentsPane(), CreateSignaturesPane() },
        };
        // Starts hidden, since Pane starts as None.
        var host = new Border { Child = panes, Width = SidePaneWidth, IsVisible = false, Classes = { "sidepane" } };
        // Selection and visibility buttons are refreshed on every StateChanged, including the one
        // raised at the end of ShowPaneCore.
        StateChanged += (_, _) => UpdatePaneButtons();
        return host;
    }

    /// <summary>
    /// Builds a panel frame from a header (title plus buttons), a rule line, an optional tool row,
    /// and the body. The body is added last so the DockPanel gives it the remaining space. The
    /// frame starts hidden and is registered under its pane for ShowPaneCore.
    /// </summary>
    private Control PaneFrame(SidePane pane, string titleKey, IEnumerable<Control>? headerButtons, Control? tools, Control body)
    {
        var title = new TextBlock { FontSize = 12.5, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Classes = { "panetitle" } };
        Loc.Bind(title, TextBlock.TextProperty, titleKey);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1 };
        foreach (var button in headerButtons ?? Array.Empty<Control>())
        {
            buttons.Children.Add(button);
        }
        // The close button is always added after the caller's buttons, so it sits rightmost in the
        // header.
        buttons.Children.Add(PaneButton("IconSmallClose", "Pane.Close", () => ShowPane(SidePane.None), 11));
        // The title is the last header child, so it fills what the right-docked buttons leave and
        // trims with an ellipsis.
        var header = new DockPanel { Children = { buttons, title }, Margin = new Thickness(12, 4, 5, 4) };
        DockPanel.SetDock(buttons, Dock.Right);
        var line = new Border { Height = 1, Classes = { "paneline" } };
        var frame = new DockPanel { IsVisible = false };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(line, Dock.Top);
        frame.Children.Add(header);
        frame.Children.Add(line);
        if (tools is not null)
        {
            DockPanel.SetDock(tools, Dock.Top);
            frame.Children.Add(tools);
        }
        frame.Children.Add(body);
        _paneFrames[pane] = frame;
        return frame;
    }

    private static Button PaneButton(string icon, string tip, System.Action click, double size = 16)
    {
        var content = new PathIcon { Width = size, Height = size };
        content.Bind(PathIcon.DataProperty, content.GetResourceObservable(icon));
        var button = new Button { Content = content, Classes = { "pane" } };
        Loc.Bind(button, ToolTip.TipProperty, tip);
        Loc.Bind(button, Avalonia.Automation.AutomationProperties.NameProperty, tip); // keep the tooltip readable, e.g. with a screen reader
        ToolTip.SetShowOnDisabled(button, true); // a disabled button still explains itself
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Every pane's tool row: optional totals on top, buttons in a row under them.</summary>
    private static Control PaneTools(TextBlock? total, params Control[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var button in buttons)
        {
            row.Children.Add(button);
        }
        var stack = new StackPanel { Spacing = 3, Margin = new Thickness(8, 6, 8, 4) };
        if (total is not null)
        {
            // The total line gets its own margin and the note style only when it is supplied;
            // without it the stack holds just the button row.
            total.Margin = new Thickness(4, 0);
            total.Classes.Add("panenote");
            stack.Children.Add(total);
        }
        stack.Children.Add(row);
        return stack;
    }

    /// <summary>Panel chosen by the user through the rail or a pane button: the default pane no longer overrides it.</summary>
    public void ShowPane(SidePane pane)
    {
        // Never reset in this code, so after any user choice, later default-pane calls are
        // ignored.
        _paneChosen = true;
        ShowPaneCore(pane);
    }

    /// <summary>Pane for a freshly opened document: thumbnails or none, only while the user has not chosen a pane.</summary>
    public void SetDefaultPane(bool thumbnails)
    {
        if (!_paneChosen)
        {
            // Uses the core path so a default does not count as a user choice.
            ShowPaneCore(thumbnails ? SidePane.Pages : SidePane.None);
        }
    }

    /// <summary>Compatibility wrappers for the viewer's toggles and the per-document pane setting.</summary>
    public void SetThumbnailsVisible(bool visible) => TogglePane(SidePane.Pages, visible);
    public void SetBookmarksVisible(bool visible) => TogglePane(SidePane.Bookmarks, visible);
    public void SetCommentsPaneVisible(bool visible) => TogglePane(SidePane.Comments, visible);

    /// <summary>
    /// Hiding closes the pane only if it is the one open. Asking to hide Pages while Comments is
    /// open changes nothing. Both branches go through ShowPane and so mark the pane as chosen.
    /// </summary>
    private void TogglePane(SidePane pane, bool visible)
    {
        if (visible)
        {
            ShowPane(pane);
        }
        else if (Pane == pane)
        {
            ShowPane(SidePane.None);
        }
    }

    private void ShowPaneCore(SidePane pane)
    {
        // Showing or hiding the side host changes the viewport width. If the page fitted before, fit the width again once the layout has settled.
        bool wasFit = PageFitsWidth();
        // Set before the frame loop so later steps and StateChanged handlers see the new pane.
        Pane = pane;
        foreach (var (framePane, frame) in _paneFrames)
        {
            frame.IsVisible = framePane == pane;
        }
        foreach (var (buttonPane, button) in _railButtons)
        {
            button.IsChecked = buttonPane == pane;
        }
        _sideHost.IsVisible = pane != SidePane.None;
        // Width depends on the new pane, because the Pages pane widens with the thumbnails.
        UpdateSideWidth();
        switch (pane)
        {
            case SidePane.Pages:
                ApplyThumbnailSize();
                // The current page is clamped into the page range before the thumbnail list
                // scrolls to it.
                _thumbnails.ScrollIntoView(Math.Clamp(CurrentPage, 0, PageCount - 1));
                break;
            case SidePane.Comments:
                RefreshComments();
                // The list is refreshed at once; the asynchronous load is started without waiting
                // for it.
                LoadFileCommentsAsync();
                break;
            case SidePane.Attachments:
                RefreshAttachments();
                LoadFileAttachmentsAsync();
                break;
            case SidePane.Signatures:
                RefreshSignaturesAsync();
                break;
        }
        if (wasFit)
        {
            // Posted at Background priority so it runs after the layout pass caused by showing or
            // hiding the host. The _disposed check covers a view closed before the post runs.
            Dispatcher.UIThread.Post(() =>
            {
                if (_disposed)
                {
                    return;
                }
                _grid.UpdateLayout();
                // Refits only when the page no longer fits, for example after the pane narrowed
                // the viewport. A page that still fits keeps its zoom.
                if (!PageFitsWidth())
                {
                    FitWidth();
                }
            }, DispatcherPriority.Background);
        }
        // Raised last, after frames, buttons and width are all updated.
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Language switch refreshes the translated parts of the open pane's list.</summary>
    public void RefreshPaneText()
    {
        // Only these three panes have translated list content to rebuild. Bookmarks and Pages are
        // left as they are.
        if (Pane == SidePane.Comments)
        {
            RefreshComments();
        }
        else if (Pane == SidePane.Attachments)
        {
            RefreshAttachments();
        }
        else if (Pane == SidePane.Signatures)
        {
            RefreshSignaturesAsync();
        }
    }

    /// <summary>Whether the current page's width fits the viewport at the current zoom.</summary>
    private bool PageFitsWidth()
    {
        // Before the first layout the viewport width is zero. Returning false there means
        // ShowPaneCore schedules no refit.
        if (_scroll.Viewport.Width <= 0)
        {
            return false;
        }
        int page = Math.Clamp(CurrentPage, 0, PageCount - 1);
        // A page turned sideways shows its box height across the screen.
        double width = Sideways ? _boxHeight[page] : _boxWidth[page];
        // Fits when the page plus a margin on each side is no wider than the viewport. With a
        // 500-unit page, it fits when 500 + 2 × PageMargin ≤ viewport width.
        return width + 2 * PageMargin <= _scroll.Viewport.Width;
    }

    /// <summary>
    /// In compact layout NaN lets the host stretch over its column. The Pages pane is at least
    /// SidePaneWidth, or thumbnail width plus 80, whichever is larger; a 240 thumbnail asks for
    /// 320.
    /// </summary>
    private void UpdateSideWidth() =>
        _sideHost.Width = Compact ? double.NaN : Pane == SidePane.Pages ? Math.Max(SidePaneWidth, _thumbnailSize + 80) : SidePaneWidth;

    /// <summary>Phone layout: rail hidden, side host covering the whole content column instead of a fixed-width slice.</summary>
    public bool Compact { get; private set; }

    /// <summary>
    /// Nothing here turns Compact back off. The host moves to column 2 with a higher ZIndex so it
    /// lies over the content.
    /// </summary>
    public void UseCompactLayout()
    {
        Compact = true;
        _rail.IsVisible = false;
        Grid.SetColumn(_sideHost, 2);
        _sideHost.ZIndex = 1;
        _sideHost.Classes.Add("cover");
        UpdateSideWidth();
        foreach (var tool in _editTools)
        {
            tool.IsVisible = false; // editing goes through the Tools sheet instead
        }
        _thumbnails.ContextMenu = null;
        // Also drops the context menus, whose commands are not reachable by touch here.
        _thumbnails.SelectionMode = SelectionMode.Single; // multi-select moves by drag, which touch cannot do
        _bookmarkTree.ContextMenu = null;
        Loc.Bind(_bookmarksEmpty, TextBlock.TextProperty, "Mob.NoBookmarks");
    }

    /// <summary>
    /// Uses the core path, so closing the cover in compact layout is not recorded as a user choice.
    /// </summary>
    private void LeavePaneWhenCompact()
    {
        if (Compact && Pane != SidePane.None)
        {
            ShowPaneCore(SidePane.None);
        }
    }

    /// <summary>Buttons that depend on the selection and the comments' visibility, updated on state changes only.</summary>
    private void UpdatePaneButtons()
    {
        _deleteCommentButton.IsEnabled = _selected is not null;
        // The icon geometry is looked up only when the visibility flips, not on every state
        // change.
        if (_eyeShowsVisible != CommentsVisible)
        {
            _eyeShowsVisible = CommentsVisible;
            // If the resource is not found, the current icon geometry is kept.
            _showCommentsIcon.Data = this.TryFindResource(CommentsVisible ? "IconEye" : "IconEyeOff", out var eye) ? eye as Geometry : _showCommentsIcon.Data;
        }

        if (Pane == SidePane.Signatures)
        {
            // Updated only while the Signatures pane is open.
            _signaturesChanged.IsVisible = _signatureList.Children.Count > 0 && HasUnsavedChanges;
        }

        // The entry comes from the selected item's Tag. Save needs any entry, but delete needs one
        // backed by an annotation.
        var item = _attachmentList.SelectedItem as ListBoxItem;
        var attachment = item?.Tag as AttachmentEntry;
        _saveAttachmentButton.IsEnabled = attachment is not null;
        _deleteAttachmentButton.IsEnabled = attachment?.Annotation is not null;
    }

    private Control CreatePagesPane()
    {
        // Menu items do not act themselves; they raise PageCommand with a command string for the
        // host to handle.
        MenuItem Item(string key, string command)
        {
            var item = new MenuItem();
            Loc.Bind(item, HeaderedSelectingItemsControl.HeaderProperty, key);
            item.Click += (_, _) => PageCommand?.Invoke(this, command);
            return item;
        }

        // The button's own click does nothing; its flyout supplies the insert choices.
        var addButton = PaneButton("IconInsert", "Pane.InsertPages", () => { }, 13);
        addButton.Flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft, ItemsSource = new object[] { Item("Pages.InsertFile", "insert-file"), Item("Pages.InsertBlank", "insert-blank") } };
        // The rotate arrows keep their direction in right-to-left layouts.
        var rotateLeft = PaneButton("IconRotateLeft", "Pages.RotateLeft", () => PageCommand?.Invoke(this, "rotate-left"), 13);
        var rotateRight = PaneButton("IconRotate", "Pages.RotateRight", () => PageCommand?.Invoke(this, "rotate-right"), 13);
        rotateLeft.FlowDirection = FlowDirection.LeftToRight;
        rotateRight.FlowDirection = FlowDirection.LeftToRight;
        var tools = new StackPanel { Orientation = Orientation.Horizontal };
        // All five page tools get the same 22×22 size.
        foreach (var button in new[] { addButton, PaneButton("IconDelete", "Cmd.DeletePages", () => PageCommand?.Invoke(this, "delete"), 13), PaneButton("IconExtract", "Pane.ExtractPages", () => PageCommand?.Invoke(this, "extract"), 13), rotateLeft, rotateRight })
        {
            button.Width = 22;
            button.Height = 22;
            tools.Children.Add(button);
        }
        // Registered so UseCompactLayout can hide this row; the size slider stays.
        _editTools.Add(tools);
        // Range matches the clamp in SetThumbnailSize. The negative vertical margin and the 0.75
        // scale keep the slider low enough to fit the tool row.
        _thumbnailSlider = new Slider { Minimum = MinThumbnailSize, Maximum = MaxThumbnailSize, Value = _thumbnailSize, MinWidth = 60, Margin = new Thickness(0, -9), VerticalAlignment = VerticalAlignment.Center };
        var track = new LayoutTransformControl { LayoutTransform = new ScaleTransform(0.75, 0.75), Margin = new Thickness(6, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center, Child = _thumbnailSlider };
        Loc.Bind(_thumbnailSlider, ToolTip.TipProperty, "Pane.ThumbnailSize");
        Loc.Bind(_thumbnailSlider, Avalonia.Automation.AutomationProperties.NameProperty, "Pane.ThumbnailSize");
        _thumbnailSlider.PropertyChanged += (_, e) =>
        {
            // Only value changes resize the thumbnails; other slider property changes are ignored.
            if (e.Property == RangeBase.ValueProperty)
            {
                SetThumbnailSize(_thumbnailSlider.Value);
            }
        };
        var tool = new DockPanel { Children = { tools, track }, Margin = new Thickness(8, 3, 8, 2) };
        DockPanel.SetDock(tools, Dock.Left);
        return PaneFrame(SidePane.Pages, "Pane.Pages", null, tool, _thumbnails);
    }

    private void SetThumbnailSize(double size)
    {
        // Rounded to whole DIPs, so changes under half a unit are dropped. A slider at 150.3 with
        // size 150 rounds to 150 and does nothing.
        size = Math.Round(Math.Clamp(size, MinThumbnailSize, MaxThumbnailSize));
        if (Math.Abs(size - _thumbnailSize) < 0.5)
        {
            return;
        }
        _thumbnailSize = size;
        ApplyThumbnailSize();
        UpdateSideWidth();
        // A drag fires this per notch: re-render once, after the user stops.
        _thumbnailTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        // Stopping and starting restarts the countdown, so only the last notch within 350 ms leads
        // to a render.
        _thumbnailTimer.Stop();
        // Removing before adding keeps exactly one handler on the shared timer, however often this
        // runs.
        _thumbnailTimer.Tick -= OnThumbnailSizeSettled;
        _thumbnailTimer.Tick += OnThumbnailSizeSettled;
        _thumbnailTimer.Start();
    }

    private void OnThumbnailSizeSettled(object? sender, EventArgs e)
    {
        // Stopped first so the timer fires once per settle, not every 350 ms.
        _thumbnailTimer?.Stop();
        if (_disposed)
        {
            return;
        }
        // Saved as a whole number with the invariant culture, which LoadThumbnailSize parses back.
        Settings.Set("thumbsize", _thumbnailSize.ToString("0", CultureInfo.InvariantCulture));
        RenderThumbnailsAsync();
    }

    /// <summary>Resizes the thumbnail cells in place; the new render follows once the size settles.</summary>
    private void ApplyThumbnailSize()
    {
        // _thumbnailSizeShown records the width the cells already have, so repeated calls cost
        // nothing.
        if (Math.Abs(_thumbnailSizeShown - _thumbnailSize) < 0.5)
        {
            return;
        }
        _thumbnailSizeShown = _thumbnailSize;
        foreach (var turner in _thumbnailTurners)
        {
            // Entries that are null or hold no Border cell are skipped.
            if (turner?.Child is Border cell)
            {
                cell.Width = _thumbnailSize;
            }
        }
        // A slider out of step means the size changed by another path than the slider, so the
        // render happens here at once, but only after _started is set.
        if (Math.Abs(_thumbnailSlider.Value - _thumbnailSize) > 0.5)
        {
            _thumbnailSlider.Value = _thumbnailSize; // keeps the slider in step; its change handler then finds nothing to do
            if (_started)
            {
                RenderThumbnailsAsync();
            }
        }
    }

    /// <summary>Bitmap factor for a page's thumbnail: the thumbnail is _thumbnailSize DIPs wide (cap 260), times the display scaling.</summary>
    private double ThumbnailFactor(int page, double scaling) =>
        Math.Clamp(Math.Min(_thumbnailSize * scaling, 260) / Math.Max(72, _widthPoints[page]), 0.04, 1.5);
}
