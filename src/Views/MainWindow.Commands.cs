/*
 * Handles the window's toolbar, menu and keyboard commands by forwarding each one to the current
 * document view: navigation, zoom, rotation, find, annotation tools, colour and width pickers,
 * stamps, clipboard, saving and printing. Most handlers do nothing when CurrentView is null. Many
 * end with UpdateToolbar so that toggles and buttons match the view's new state. Results reach the
 * user through FindStatus, StatusText or ShowMessage. SaveCopyAsync returns whether a copy was
 * written, and ConfirmCloseAsync relies on that result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Path = System.IO.Path;

namespace PdfApp.Views;

public partial class MainWindow : Window
{
    // Navigation
    private void OnPrevClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) => CurrentView?.PreviousPage();
    private void OnNextClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) => CurrentView?.NextPage();
    private void OnZoomInClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) => CurrentView?.ZoomIn();
    private void OnZoomOutClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) => CurrentView?.ZoomOut();
    private void OnFitWidthClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) => CurrentView?.FitWidth();
    /// <summary>
    /// Actual size is a factor of 1.0, the same scale that the zoom box passes to SetZoom after
    /// dividing the typed percentage by 100.
    /// </summary>
    private void OnActualSizeClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) => CurrentView?.SetZoom(1.0);
    private void OnFitPageClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) => CurrentView?.FitPage();
    /// <summary>
    /// Left rotation is -90 degrees and right rotation is +90.
    /// </summary>
    private void OnRotateLeftClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) => CurrentView?.RotateView(-90);
    private void OnRotateRightClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) => CurrentView?.RotateView(90);

    /// <summary>
    /// The menu item's Tag holds the preset. "width" and "page" select the fit modes, and any other
    /// tag is parsed invariantly as a zoom factor, so "1.5" gives SetZoom(1.5). A tag that does not
    /// parse is ignored.
    /// </summary>
    private void OnZoomPresetClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (CurrentView is not { } view || sender is not MenuItem { Tag: string tag }) return;
        if (tag == "width") { view.FitWidth(); return; }
        if (tag == "page") { view.FitPage(); return; }
        if (double.TryParse(tag, NumberStyles.Float, CultureInfo.InvariantCulture, out var level)) view.SetZoom(level);
    }

    /// <summary>
    /// Escape throws away the typed text and returns focus to the view. Enter applies the text as a
    /// percentage.
    /// </summary>
    private void OnZoomBoxKeyDown(object? sender, global::Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == global::Avalonia.Input.Key.Escape)
        {
            UpdateZoomBox(force: true);
            CurrentView?.Focus();
            e.Handled = true;
        }
        else if (e.Key == global::Avalonia.Input.Key.Enter)
        {
            // Removing the percent sign lets "150%" and "150 %" both reduce to "150".
            var text = (ZoomBox.Text ?? string.Empty).Replace("%", string.Empty).Trim();
            // The current culture is tried first so that "12,5" works in comma-decimal locales,
            // with invariant parsing as the fallback. Zero and negative values are rejected.
            if (CurrentView is { } view
                && (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var typed)
                    || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out typed))
                && typed > 0)
            {
                // A typed 150 becomes a factor of 1.5.
                view.SetZoom(typed / 100.0);
            }
            // The box is rewritten with force whether or not the input was accepted, so text like
            // "abc" reverts to the view's actual zoom.
            UpdateZoomBox(force: true);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Leaving the box discards any unfinished text in favour of the real zoom.
    /// </summary>
    private void OnZoomBoxLostFocus(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) => UpdateZoomBox(force: true);

    /// <summary>Shows the current zoom in the box; while the user is typing, leaves their text alone.</summary>
    private void UpdateZoomBox(bool force)
    {
        // The status display is refreshed even when the box keeps the user's text.
        UpdateZoomStatus(CurrentView);
        // Without force, focus inside the box means the user is editing, so their text is left
        // alone.
        if (!force && ZoomBox.IsKeyboardFocusWithin) return;
        // Math.Round rounds midpoints to even: 1.234 shows as "123%", and 0.125 gives 12.5, which
        // shows as "12%".
        ZoomBox.Text = CurrentView is { } view ? $"{Math.Round(view.Zoom * 100)}%" : string.Empty;
    }

    // Find
    private void OnFindClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) => OpenFindBar();

    private void OpenFindBar()
    {
        // The bar only opens when there is a document to search.
        if (CurrentView is null) return;
        FindBar.IsVisible = true;
        FindStatus.Text = string.Empty;
        // Focusing and selecting are deferred to Loaded priority, so they run after the visibility
        // change has been processed by the dispatcher.
        Dispatcher.UIThread.Post(() => { FindBox.Focus(); FindBox.SelectAll(); }, DispatcherPriority.Loaded);
    }

    private void CloseFindBar()
    {
        FindBar.IsVisible = false;
        // Keyboard focus goes back to the document view once the bar is hidden.
        CurrentView?.Focus();
    }

    private void OnFindCloseClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) => CloseFindBar();
    /// <summary>
    /// The task is discarded, and FindAsync reports its own outcome in FindStatus.
    /// </summary>
    private void OnFindNextClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) => _ = FindAsync(false);
    private void OnFindPreviousClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) => _ = FindAsync(true);

    private void OnFindBoxKeyDown(object? sender, global::Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == global::Avalonia.Input.Key.Enter)
        {
            // Shift+Enter searches backwards and plain Enter searches forwards.
            _ = FindAsync(e.KeyModifiers.HasFlag(global::Avalonia.Input.KeyModifiers.Shift));
            e.Handled = true;
        }
        else if (e.Key == global::Avalonia.Input.Key.Escape)
        {
            CloseFindBar();
            e.Handled = true;
        }
    }

    private async Task FindAsync(bool backwards)
    {
        // An empty or whitespace-only term never starts a search and leaves the status text
        // unchanged.
        var term = FindBox.Text ?? string.Empty;
        if (CurrentView is not { } view || string.IsNullOrWhiteSpace(term)) return;
        FindStatus.Text = Localization.Loc.T("Find.Searching");
        // The page returned is zero-based, so 1 is added for display. A wrapped result picks its
        // wording by direction, because a backward search wraps to the end and a forward one wraps
        // to the start.
        var (outcome, page) = await view.FindAsync(term, backwards);
        FindStatus.Text = outcome switch
        {
            FindOutcome.Found => Localization.Loc.F("Find.Page", page + 1),
            FindOutcome.Wrapped => Localization.Loc.F(backwards ? "Find.FromEnd" : "Find.FromStart", page + 1),
            _ => Localization.Loc.T("Find.NotFound")
        };
    }

    // File menu
    private void OnCloseDocumentClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Only the selected tab is closed. ConfirmCloseAsync is not called here.
        if (Tabs.SelectedItem is TabItem tab) CloseTab(tab);
    }

    private void OnExitClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) => Close();

    // Annotations
    private async void OnToolClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // A sender without a string Tag naming an AnnotationTool is ignored, apart from the
        // toolbar refresh below.
        if (CurrentView is { } view && sender is global::Avalonia.Controls.Primitives.ToggleButton { Tag: string tag }
            && Enum.TryParse<AnnotationTool>(tag, out var tool))
        {
            // The permission check comes first, so a refused tool never acts. The empty branch
            // still reaches UpdateToolbar, which resyncs the toggle.
            if (RightsFor(tool) is { } needed && view.RefusedBy(needed))
            {
                // The document's permissions refuse this tool.
            }
            else if (MarkupOf(tool) is { } markup && view.HasTextSelection)
            {
                view.MarkSelection(markup);
            }
            else if (tool == AnnotationTool.ReplaceText && view.HasTextSelection)
            {
                view.ReplaceSelection();
            }
            else if (tool == AnnotationTool.Link && view.HasTextSelection)
            {
                view.LinkSelection();
            }
            else if (tool == AnnotationTool.Redact && view.HasTextSelection)
            {
                view.MarkSelectionForRedaction();
            }
            else if (view.Tool == tool && !PdfDocumentView.IsBaseTool(tool))
            {
                view.ResetTool();
            }
            else if (tool == AnnotationTool.Signature)
            {
                await PickSignatureAsync(view);
            }
            else
            {
                view.SetTool(tool);
            }
        }

        // This runs on every click, because a ToggleButton flips its own IsChecked when clicked
        // and has to be brought back in line with the view's actual tool.
        UpdateToolbar();
    }

    /// <summary>
    /// Only the four text-markup tools map to a MarkupKind. Null means the tool is not applied
    /// through MarkSelection.
    /// </summary>
    private static MarkupKind? MarkupOf(AnnotationTool tool) => tool switch
    {
        AnnotationTool.Highlight => MarkupKind.Highlight,
        AnnotationTool.Underline => MarkupKind.Underline,
        AnnotationTool.Strikeout => MarkupKind.Strikeout,
        AnnotationTool.Squiggly => MarkupKind.Squiggly,
        _ => null
    };

    /// <summary>
    /// Builds a six-column grid with one swatch per palette colour. Each click closure keeps its
    /// own colour, because the foreach variable is fresh on each iteration.
    /// </summary>
    private Flyout CreateColorFlyout()
    {
        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        var grid = new global::Avalonia.Controls.Primitives.UniformGrid { Columns = 6, Margin = new global::Avalonia.Thickness(2) };
        foreach (var colour in AnnotationColors.Palette)
        {
            var swatch = new Button
            {
                Width = 24, Height = 24, Margin = new global::Avalonia.Thickness(2),
                Padding = new global::Avalonia.Thickness(0), MinWidth = 0, MinHeight = 0,
                Background = new global::Avalonia.Media.SolidColorBrush(colour) { Opacity = 1 },
                BorderBrush = new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.Parse("#40000000")) { Opacity = 1 },
                BorderThickness = new global::Avalonia.Thickness(1),
                CornerRadius = new global::Avalonia.CornerRadius(3)
            };
            swatch.Click += (_, _) =>
            {
                // The flyout is hidden before styling so that any message appears with the flyout
                // already closed.
                flyout.Hide();
                // SetColor returning false means the view had nothing to restyle, and the user is
                // told so.
                if (CurrentView is { } target && !target.SetColor(colour))
                    ShowMessage(Localization.Loc.T("Msg.NoStyleTarget"));
                UpdateToolbar();
            };
            grid.Children.Add(swatch);
        }
        flyout.Content = grid;
        return flyout;
    }

    private MenuFlyout CreateWidthFlyout()
    {
        var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        // The LineWidth assignment is posted to the UI thread, so it runs after the click handling
        // finishes. It reads CurrentView at that moment.
        void pick(double width) => Dispatcher.UIThread.Post(() => { if (CurrentView is { } view) view.LineWidth = width; });

        void AddRows()
        {
            // One row per width, drawn at that width, with its own name where it has one.
            foreach (var option in AnnotationColors.Widths.Where(o => o <= 6))
                flyout.Items.Add(OptionRow(option, $"{option:0.#}", () => pick(option), option == 1));

            // Widths above 6 go into a "More" submenu, which is added after a separator only when
            // such widths exist.
            var thicker = AnnotationColors.Widths.Where(o => o > 6).ToList();
            if (thicker.Count > 0)
            {
                var more = new MenuItem { Header = Localization.Loc.T("Sign.More") };
                foreach (var option in thicker)
                    more.Items.Add(OptionRow(option, $"{option:0.#}", () => pick(option), false));
                flyout.Items.Add(new Separator());
                flyout.Items.Add(more);
            }
            // The hint row is disabled, so it cannot be picked. The suggested width is shown
            // rounded to a whole number.
            if (ThicknessPicker.ForClipboard() is { } suited)
            {
                flyout.Items.Add(new Separator());
                flyout.Items.Add(new MenuItem
                {
                    Header = Localization.Loc.F("Style.ThicknessHint", $"{suited:0}"),
                    IsEnabled = false
                });
            }
        }

        AddRows();
        flyout.Opening += (_, _) =>
        {
            // With no view, current is null, so every dot is dimmed.
            var current = CurrentView?.LineWidth;
            // The scan covers top-level items plus the items of submenus one level down.
            // Separators and the hint row are skipped because their header is not a Grid.
            foreach (var child in flyout.Items.Concat(flyout.Items.OfType<MenuItem>().SelectMany(m => m.Items)))
            {
                if (child is MenuItem row && row.Header is Grid g
                    && g.Children.OfType<Ellipse>().FirstOrDefault() is { } dot)
                {
                    // Only the row whose Tag is within 0.01 of the view's LineWidth is fully
                    // opaque, which absorbs rounding in stored widths.
                    dot.Opacity = current is { } value && row.Tag is double width && Math.Abs(width - value) < 0.01 ? 1 : 0.2;
                }
            }
        };
        return flyout;

        // A thin bar at the width it picks, labelled when it has a name.
        static MenuItem OptionRow(double width, string label, Action pick, bool ticked)
        {
            // The dot marks the chosen row, at full opacity when chosen and 0.2 otherwise.
            var indicator = new Ellipse
            {
                Width = 8, Height = 8, Fill = Brushes.Black, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                Opacity = ticked ? 1 : 0.2
            };
            // The columns are an 18-pixel dot, the label filling the middle, and a 56-pixel sample
            // bar whose height equals the width it picks.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("18,*,56"),
                Children =
                {
                    indicator,
                    new TextBlock { Text = label, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center, [Grid.ColumnProperty] = 1 },
                    new Rectangle { Height = width, Fill = Brushes.Black, HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch, [Grid.ColumnProperty] = 2 }
                }
            };
            // Tag stores the width so that the Opening handler can match rows against the view's
            // LineWidth.
            var item = new MenuItem { Header = row, MinWidth = 160, Tag = width };
            item.Click += (_, _) =>
            {
                pick();
                // After picking, the clicked row's dot is brightened and every other row's dot is
                // dimmed among the logical descendants of the item's parent. Rows outside that
                // parent keep their opacity until the next Opening.
                if (item.Parent is Control menu)
                {
                    foreach (var sibling in System.Linq.Enumerable.OfType<Control>(System.Linq.Enumerable.Concat(System.Linq.Enumerable.OfType<Control>(menu.GetLogicalDescendants()), [menu])))
                    {
                        if (sibling is MenuItem other && other is not null && other.Header is Grid g
                            && g.Children.OfType<Ellipse>().FirstOrDefault() is { } dot)
                        {
                            dot.Opacity = ReferenceEquals(other, item) ? 1 : 0.2;
                        }
                    }
                }
            };
            return item;
        }
    }

    /// <summary>
    /// Looks the key up for the window's current theme variant. It returns null when the key is
    /// missing or the value is not a T.
    /// </summary>
    private T? Resource<T>(string key) where T : class
        => this.TryFindResource(key, ActualThemeVariant, out var value) ? value as T : null;

    private void OnCommentsPaneClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // An indeterminate IsChecked (null) counts as off.
        CurrentView?.SetCommentsPaneVisible(CommentsToggle.IsChecked == true);
        UpdateToolbar();
    }

    private void OnShowCommentsClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // An indeterminate IsChecked counts as hidden.
        CurrentView?.SetCommentsVisible(ShowCommentsToggle.IsChecked == true);
        UpdateToolbar();
    }

    private void OnStampClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // A Tag that does not name a StampKind is ignored, and the toolbar is then not refreshed.
        if (CurrentView is { } view && sender is Control { Tag: string tag }
            && Enum.TryParse<StampKind>(tag, out var kind))
        {
            view.BeginStamp(kind);
            UpdateToolbar();
        }
    }

    private void OnStampMenuOpening(object? sender, EventArgs e)
    {
        // Removing the earlier "customstamp" entries first keeps repeated openings from
        // duplicating them.
        if (sender is not MenuFlyout menu) return;

        // Drawn afresh each time, so a new wording appears without restarting.
        foreach (var added in menu.Items.OfType<Control>().Where(c => c.Classes.Contains("customstamp")).ToList())
            menu.Items.Remove(added);

        var custom = Stamps.LoadCustom();
        // With no stored custom stamps, the clear entry is not added either.
        if (custom.Count == 0) return;

        // Items are inserted before whatever is last after the removal. Incrementing "at" keeps
        // the stamps in stored order.
        var at = menu.Items.Count - 1; // before the last entry
        foreach (var stamp in custom)
        {
            var item = new MenuItem
            {
                // Kept one way round whatever the wording is, as the options above are.
                Header = new TextBlock
                {
                    Text = "\u2068" + stamp.Text + "\u2069",
                    Foreground = new SolidColorBrush(Stamps.CustomColors[stamp.Color]),
                    MaxWidth = 260,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                }
            };
            item.Classes.Add("customstamp");
            item.Click += (_, _) => UseCustomStamp(stamp);
            menu.Items.Insert(at++, item);
        }

        var clear = new MenuItem();
        clear.Classes.Add("customstamp");
        Localization.Loc.Bind(clear, MenuItem.HeaderProperty, "Stamp.ClearCustom");
        // Clearing only changes the store. The menu shows the change the next time it opens.
        clear.Click += (_, _) => Stamps.ClearCustom();
        menu.Items.Add(clear);
    }

    private async void OnCustomStampClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (CurrentView is not { } view) return;
        // The dialog is prefilled from the first stored custom stamp, or from defaults when none
        // exists.
        var last = Stamps.LoadCustom().FirstOrDefault();

        var dialog = new FormDialog(Localization.Loc.T("Stamp.CustomTitle"), Localization.Loc.T("Stamp.Place"), FlowDirection, 400);
        var text = dialog.Add(Localization.Loc.T("Stamp.Wording"), FormDialog.Text(last?.Text ?? string.Empty, Localization.Loc.T("Stamp.WordingHint")));
        text.MaxLength = 60;

        // Without a stored stamp, index 2 preselects the third choice, which is red in the list's
        // order.
        var color = dialog.Add(Localization.Loc.T("Stamp.Colour"), FormDialog.Choice(
            [Localization.Loc.T("Stamp.Green"), Localization.Loc.T("Stamp.Blue"), Localization.Loc.T("Stamp.Red")],
            last?.Color ?? 2));

        // The date box defaults to checked when there is no stored stamp.
        var date = dialog.Add(string.Empty, new CheckBox { IsChecked = last?.Date ?? true });
        Localization.Loc.Bind(date, ContentControl.ContentProperty, "Stamp.WithDate");

        // Validate returns an error message for blank wording and null when the wording is
        // acceptable.
        dialog.Validate = () => string.IsNullOrWhiteSpace(text.Text) ? Localization.Loc.T("Stamp.NoWording") : null;
        // The stamp is abandoned if the dialog is cancelled or the user switched documents while
        // it was open.
        if (!await dialog.ShowAsync(this) || CurrentView != view) return;

        // The wording is trimmed. The colour index is clamped into the palette, so an unselected
        // -1 becomes 0.
        UseCustomStamp(new Stamps.Custom(text.Text!.Trim(), Math.Clamp(color.SelectedIndex, 0, Stamps.CustomColors.Length - 1), date.IsChecked == true));
    }

    private void UseCustomStamp(Stamps.Custom stamp)
    {
        if (CurrentView is not { } view) return;
        // The stamp is remembered before placement begins, so the stamp menu lists it the next
        // time it opens.
        Stamps.RememberCustom(stamp);
        view.BeginStamp(stamp);
        UpdateToolbar();
    }

    private async void OnFindLinksClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (CurrentView is not { } view) return;
        var found = await view.FindWebAddressesAsync();
        // found is the number of web addresses the view located, and zero gets its own message.
        ShowMessage(found == 0 ? Localization.Loc.T("Msg.NoLinksFound") : Localization.Loc.F("Msg.LinksFound", found));
    }

    private async void OnCopyTextClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // A false result from CopySelectionAsync means nothing was selected to copy.
        if (CurrentView is { } view && !await view.CopySelectionAsync())
            ShowMessage(Localization.Loc.T("Msg.NothingSelected"));
    }

    private async void OnCopyPageClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (CurrentView is { } view) await view.CopyPageAsync();
    }

    private async void OnPastePictureClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (CurrentView is not { } view) return;
        try
        {
            // False means the clipboard held no picture. Thrown errors are shown with their
            // message, and the toolbar is refreshed either way.
            if (!await view.PastePictureAsync()) ShowMessage(Localization.Loc.T("Msg.NoPicture"));
        }
        catch (Exception ex)
        {
            ShowMessage(Localization.Loc.F("Err.Picture", ex.Message));
        }
        UpdateToolbar();
    }

    /// <summary>Any picture file, not only a saved signature.</summary>
    private async Task PickSignatureAsync(PdfDocumentView view)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localization.Loc.T("Dlg.SignatureTitle"),
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(Localization.Loc.T("Dlg.Pictures")) { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.bmp"] }]
        });
        // A cancelled picker returns no files, and nothing happens.
        if (files.Count == 0) return;

        try
        {
            // The stream is disposed when this block exits, after the Bitmap has been built from
            // it.
            await using var stream = await files[0].OpenReadAsync();
            view.BeginSignature(new Bitmap(stream));
        }
        catch (Exception ex)
        {
            // Load failures go to the status bar rather than a message box.
            StatusText.Text = Localization.Loc.F("Err.Picture", ex.Message);
        }
    }

    private void OnUndoClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) => UndoLastChange();

    private void OnDeleteClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) => CurrentView?.DeleteSelected();

    private async void OnSaveAsClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (CurrentView is { } view) await SaveCopyAsync(view);
    }

    private async Task<bool> SaveCopyAsync(PdfDocumentView view, string? startFolder = null)
    {
        // Permission and signed-document checks run before any picker, and either one can end the
        // save with false.
        if (RefusesSaving(view) || !await ConfirmSavingSignedAsync(view)) return false;
        var folder = startFolder ?? Path.GetDirectoryName(view.FilePath);
        // With a start folder and no unsaved edits, the current file name is suggested. Otherwise
        // the name gets a localized suffix, so "report" becomes "report <suffix>.pdf", with the
        // suffix chosen by whether annotations exist.
        var continuing = startFolder is not null && !view.HasUnsavedChanges;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Localization.Loc.T("Dlg.SaveCopy"),
            SuggestedFileName = continuing
                ? Path.GetFileName(view.FilePath)
                : Path.GetFileNameWithoutExtension(view.FilePath) + " " + Localization.Loc.T(view.HasAnnotations ? "Dlg.AnnotatedSuffix" : "Dlg.EditedSuffix") + ".pdf",
            DefaultExtension = "pdf",
            // Where the caller asked for, falling back to where the file already is.
            SuggestedStartLocation = string.IsNullOrEmpty(folder) ? null : await StorageProvider.TryGetFolderFromPathAsync(folder),
            FileTypeChoices = [new FilePickerFileType(Localization.Loc.T("Pdf.File")) { Patterns = ["*.pdf"] }]
        });

        // A cancelled picker gives a null file, and storage without a local path gives a null
        // path. Both return false.
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return false;
        // Writing over the open file is refused. Paths are compared case-insensitively after being
        // made full.
        if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(view.FilePath), StringComparison.OrdinalIgnoreCase))
        {
            StatusText.Text = Localization.Loc.T("Save.Original");
            return false;
        }

        try
        {
            await view.SaveCopyAsync(path);
            StatusText.Text = Localization.Loc.F("Save.Done", Ltr(path));
            // Only a successful save is added to recent files and returns true.
            RecentFiles.Add(path);
            return true;
        }
        catch (Exception ex)
        {
            StatusText.Text = Localization.Loc.F("Err.Save", ex.Message);
            return false;
        }
    }

    private async Task<bool> ConfirmCloseAsync(PdfDocumentView view)
    {
        // A document without unsaved changes may close without asking.
        if (!view.HasUnsavedChanges) return true;

        var answer = await AskAsync(Localization.Loc.T("Dlg.Unsaved"), Localization.Loc.F("Dlg.UnsavedText", Path.GetFileName(view.FilePath)),
            (Localization.Loc.T("Dlg.SaveCopy"), "save"), (Localization.Loc.T("Dlg.Discard"), "discard"), (Localization.Loc.T("Dlg.Cancel"), "cancel"));
        // "save" closes only if the copy was written, so a cancelled or failed save keeps the
        // document open. Any other answer, including dismissing the dialog, returns false.
        return answer switch
        {
            "save" => await SaveCopyAsync(view),
            "discard" => true,
            _ => false
        };
    }

    private async void OnPrintClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) => await PrintAsync();

    private async Task PrintAsync()
    {
        // _printing blocks a second print from starting while one is in progress.
        if (CurrentView is not { } view || _printing) return;
        if (view.RefusedBy(PdfRights.Print)) return;

        if (!Printers.IsSupported)
        {
            StatusText.Text = Localization.Loc.T(OperatingSystem.IsLinux() ? "Print.NoCups" : "Print.NotSupported");
            return;
        }

        // Taken from the document as it stands, edits included.
        Task<byte[]> printable = view.GetPrintableBytesAsync();
        var dialog = new PrintDialog(new PrintSource(view.PageCount, view.CurrentPage, view.SelectedPages, Path.GetFileName(view.FilePath), printable), FlowDirection);
        await dialog.ShowDialog(this);

        var job = dialog.Job;
        // A null Job means the dialog was closed without printing.
        if (job is null) return;

        _printing = true;
        StatusText.Text = Localization.Loc.T("Print.Preparing");
        try
        {
            var bytes = await printable;
            // Progress reports are posted to the UI thread before StatusText is touched.
            await Printers.PrintAsync(bytes, job, dialog.JobPaper, (done, total) => Dispatcher.UIThread.Post(()
                => StatusText.Text = Localization.Loc.F("Print.Progress", done, total)));
            ShowMessage(Localization.Loc.F("Print.Done", job.Pages.Count, job.PrinterName));
        }
        catch (Exception ex)
        {
            ShowMessage(Localization.Loc.F("Print.Failed", ex.Message));
        }
        finally
        {
            // The flag is cleared on both success and failure so that printing can be retried.
            _printing = false;
        }
    }

    private void OnThumbnailsClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // An indeterminate IsChecked counts as hidden.
        CurrentView?.SetThumbnailsVisible(ThumbnailsToggle.IsChecked == true);
        UpdateToolbar();
    }
}
