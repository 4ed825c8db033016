/*
 * Handles the main window's keyboard shortcuts, the About box, a small modal choice dialog, the
 * measurement-scale dialog and XFDF comment import, and keeps the toolbar in step with the active
 * document. Most actions work on CurrentView and then call UpdateToolbar, which rebuilds the state
 * of the buttons, page box, title and status text from scratch. Fields shared across these methods
 * include _ocrCancel, the transient _message with its _messageUntil expiry, and the _toolButtons
 * and _documentButtons lists. In OnKeyDown, the order of the checks sets which handler wins a key.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Messaging;
using PdfApp;
using PdfApp.Localization;

namespace PdfApp.Views;

public partial class MainWindow : Window
{
    private async void OnAboutClick(object? sender, RoutedEventArgs e)
    {
        var asm = typeof(MainWindow).Assembly;
        var company = asm.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "";
        var copyright = asm.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

        await AskAsync(Loc.T("Tip.About"),
            $"{Loc.T("App.Name")} {asm.GetName().Version?.ToString(2)}\n" +
            $"{Loc.F("About.Publisher", $"\u2066{company}\u2069")}\n\n" +
            $"{Loc.T("About.Line1")}\n{Loc.T("About.Line2")}\n\n" +
            $"\u2066{copyright}\u2069",
            (Loc.T(nameof(Loc.OK)), "ok"));
    }

    // A modal message box with one or more labelled choices; the first button
    // is the default. Returns the "value" of the button that was chosen.
    private Task<string?> AskAsync(string title, string message, params (string Label, string Value)[] choices)
    {
        // Copies the owner's FlowDirection so the dialog mirrors for right-to-left languages. The
        // width is fixed and the height follows the content.
        var dialog = new Window
        {
            Title = title,
            Width = 380,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            FontSize = 12,
            FlowDirection = FlowDirection,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // With a single choice, that button is both default and cancel, so Enter and Escape both
        // return its value. With several choices, Escape picks the last one.
        for (int i = 0; i < choices.Length; i++)
        {
            var (label, value) = choices[i];
            var button = new Button
            {
                Content = label,
                FontSize = 12,
                MinWidth = 72,
                MinHeight = 26,
                Padding = new Thickness(12, 3),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                IsDefault = i == 0,
                IsCancel = i == choices.Length - 1,
            };
            if (i == 0) button.Classes.Add("accent");
            // Each button closes the dialog with its own value. Closing the window any other way
            // completes ShowDialog with no result, which is null.
            button.Click += (_, _) => dialog.Close(value);
            buttons.Children.Add(button);
        }

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(16, 14),
            Spacing = 14,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, LineHeight = 17 },
                buttons,
            },
        };
        // Shown modal to this window. The task completes when the dialog closes.
        return dialog.ShowDialog<string?>(this);
    }

    /// <summary>
    /// The page box is 1-based and GoToPage takes a 0-based index, so typing "5" calls GoToPage(4).
    /// </summary>
    private void OnPageBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;

        if(CurrentView is { } view && int.TryParse(PageBox.Text, out int pageNumber))
        {
            view.GoToPage(pageNumber - 1);
        }

        // Runs even when parsing fails, because UpdateToolbar rewrites PageBox from the view's
        // current page and so replaces invalid text.
        UpdateToolbar();
        
        // OnKeyDown returns early for handled events, so this Enter is not also treated as
        // finishing a shape.
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Base and control handlers get the key first. Anything they marked handled is left alone.
        base.OnKeyDown(e);
        if (e.Handled) return;

        // Escape on the OCR notice cancels the recognition in progress.
        if (_ocrCancel is not null && e.Key == Key.Escape)
        {
            _ocrCancel.Cancel();
            e.Handled = true;
            return;
        }

        // App-level: works wherever focus is, even inside the backstage itself.
        if (Backstage.IsVisible && e.Key == Key.Escape)
        {
            CloseBackstage();
            e.Handled = true;
            return;
        }

        var view = CurrentView;

        // View-specific keys take precedence over everything below. A true result means the key
        // was consumed.
        if (HandleViewKeys(e, view))
            return;

        // Escape backs out one level per press: it first resets a non-base tool, then closes the
        // find bar, and then clears the selection.
        if (e.Key == Key.Escape && CurrentView is { } v)
        {
            if (!PdfDocumentView.IsBaseTool(v.Tool)) v.ResetTool();
            else if (FindBar.IsVisible) CloseFindBar();
            else v.ClearSelection();
            e.Handled = true;
            return;
        }

        // Enter finishes a shape that is placed point by point.
        bool finish = e.Key == Key.Enter &&
            CurrentView is { Tool: AnnotationTool.MeasurePerimeter or AnnotationTool.MeasureArea
                or AnnotationTool.Polygon or AnnotationTool.Polyline };
        // Skipped while a TextBox has focus, so Enter typed there is not taken as the end of a
        // shape. The null-forgiving view is non-null here because finish requires CurrentView, and
        // view was read from it above.
        if (finish && FocusManager?.GetFocusedElement() is not TextBox)
        {
            view!.FinishShape();
            e.Handled = true;
            return;
        }

        // Only bare Delete is handled. Handled is set to whatever DeleteSelected returns, so the
        // key stays unhandled when nothing was removed.
        if (e.Key == Key.Delete && CurrentView is { } dv && e.KeyModifiers == KeyModifiers.None)
        {
            e.Handled = dv.DeleteSelected();
            return;
        }

        // If the find bar is open with text, F3 searches again and passes whether Shift is held.
        // Otherwise F3 opens the find bar.
        if (e.Key == Key.F3)
        {
            if (FindBar.IsVisible && !string.IsNullOrWhiteSpace(FindBox.Text))
                FindAsync(e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            else OpenFindBar();
            e.Handled = true;
            return;
        }
        // Every shortcut below requires Control. Shift and Alt are not excluded except where a
        // case checks for them.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control))
            return;

        switch (e.Key)
        {
            case Key.O: OnOpenClick(this, new RoutedEventArgs()); e.Handled = true; break;
            case Key.Add or Key.OemPlus: CurrentView?.ZoomIn(); e.Handled = true; break;
            case Key.Subtract or Key.OemMinus: CurrentView?.ZoomOut(); e.Handled = true; break;
            // Ctrl+0 resets the zoom to a factor of 1.
            case Key.D0 or Key.NumPad0: CurrentView?.SetZoom(1); e.Handled = true; break;
            // Ctrl+B adds a bookmark only without Shift and outside a focused TextBox. Otherwise
            // no case matches and the key stays unhandled.
            case Key.B when !e.KeyModifiers.HasFlag(KeyModifiers.Shift) &&
                            CurrentView is { } bv && FocusManager?.GetFocusedElement() is not TextBox:
                bv.AddBookmark(false);
                UpdateToolbar();
                e.Handled = true;
                break;
            case Key.W:
                if (Tabs.SelectedItem is TabItem tab) CloseTab(tab);
                e.Handled = true;
                break;
            case Key.S:
                // Ctrl+Shift+S saves a copy and Ctrl+S saves. Both are marked handled even when no
                // document is open.
                if (CurrentView is { } s)
                    if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) SaveCopyAsync(s);
                    else SaveAsync(s);
                e.Handled = true;
                break;
            case Key.P: PrintAsync(); e.Handled = true; break;
            case Key.Z: UndoLastChange(); e.Handled = true; break;
            // Ctrl+C is claimed only when the view has a text selection, so copying elsewhere is
            // left to the focused control.
            case Key.C when CurrentView is { HasTextSelection: true }:
                CurrentView.CopySelectionAsync();
                e.Handled = true;
                break;
            // Ctrl+V pastes a picture unless a TextBox has focus, which keeps ordinary text
            // pasting working in text fields.
            case Key.V when CurrentView is { } && FocusManager?.GetFocusedElement() is not TextBox:
                OnPastePictureClick(this, new RoutedEventArgs());
                e.Handled = true;
                break;
            case Key.F: OpenFindBar(); e.Handled = true; break;
        }
    }

    /// <summary>
    /// Maps the active tool to a localized status hint. The measuring tools insert the current
    /// scale ratio, or empty text when no view is open. Unlisted tools such as Pan return null, and
    /// UpdateToolbar then falls back to the file path.
    /// </summary>
    private string? ToolHint(AnnotationTool tool) => tool switch
    {
        AnnotationTool.SelectText => Loc.T("Hint.SelectText"),
        AnnotationTool.SelectAnnotations => Loc.T("Tip.SelectAnnotations"),
        AnnotationTool.Capture => Loc.T("Hint.Capture"),
        AnnotationTool.Crop => Loc.T("Hint.Crop"),
        AnnotationTool.SignArea => Loc.T("Hint.SignArea"),
        AnnotationTool.ZoomArea => Loc.T("Hint.ZoomArea"),
        AnnotationTool.Magnifier => Loc.T("Hint.Magnifier"),
        AnnotationTool.MeasureDistance => Loc.F("Hint.MeasureDistance", CurrentView?.Scale.Ratio ?? ""),
        AnnotationTool.MeasurePerimeter => Loc.F("Hint.MeasurePerimeter", CurrentView?.Scale.Ratio ?? ""),
        AnnotationTool.MeasureArea => Loc.F("Hint.MeasureArea", CurrentView?.Scale.Ratio ?? ""),
        AnnotationTool.Rectangle => Loc.T("Hint.Rectangle"),
        AnnotationTool.Arrow => Loc.T("Hint.Arrow"),
        AnnotationTool.Highlight => Loc.T("Hint.Highlight"),
        AnnotationTool.Note => Loc.T("Hint.Note"),
        AnnotationTool.TextBox => Loc.T("Hint.TextBox"),
        AnnotationTool.Draw => Loc.T("Hint.Draw"),
        AnnotationTool.Signature => Loc.T("Hint.Signature"),
        AnnotationTool.Stamp => Loc.T("Hint.Stamp"),
        AnnotationTool.Underline => Loc.T("Hint.Underline"),
        AnnotationTool.Strikeout => Loc.T("Hint.Strikeout"),
        AnnotationTool.Typewriter => Loc.T("Hint.Typewriter"),
        AnnotationTool.Link => Loc.T("Hint.Link"),
        AnnotationTool.AreaHighlight => Loc.T("Hint.AreaHighlight"),
        AnnotationTool.Squiggly => Loc.T("Hint.Squiggly"),
        AnnotationTool.Marker => Loc.T("Hint.Marker"),
        AnnotationTool.Line => Loc.T("Hint.Line"),
        AnnotationTool.Ellipse => Loc.T("Hint.Ellipse"),
        AnnotationTool.Polygon or AnnotationTool.Polyline => Loc.T("Hint.Polygon"),
        AnnotationTool.Eraser => Loc.T("Hint.Eraser"),
        AnnotationTool.InsertText => Loc.T("Hint.InsertText"),
        AnnotationTool.ReplaceText => Loc.T("Hint.ReplaceText"),
        AnnotationTool.Callout => Loc.T("Hint.Callout"),
        AnnotationTool.Attach => Loc.T("Hint.Attach"),
        AnnotationTool.SelectFields => Loc.T("Hint.SelectFields"),
        AnnotationTool.FieldText or AnnotationTool.FieldCheckBox or AnnotationTool.FieldRadio or
        AnnotationTool.FieldComboBox or AnnotationTool.FieldListBox or AnnotationTool.FieldSignature =>
            Loc.T("Hint.NewField"),
        _ => null,
    };

    /// <summary>
    /// Recomputes all toolbar state from CurrentView, so callers can invoke it after any change to
    /// the page, tool, selection or undo history. With no view open, every document-dependent
    /// control is disabled.
    /// </summary>
    private void UpdateToolbar()
    {
        var view = CurrentView;
        bool open = view is not null;
        UpdateStartPage();
        if (!open && FindBar.IsVisible) FindBar.IsVisible = false;
        // Prev and Next are disabled at the ends. For a 10-page document on index 9, Next is
        // disabled because 9 < 9 is false.
        PrevButton.IsEnabled = open && view!.CurrentPage > 0;
        NextButton.IsEnabled = open && view!.CurrentPage < view.PageCount - 1;
        PageBox.IsEnabled = open;
        ZoomBox.IsEnabled = open;
        UpdateBackstageNav(open);
        UndoButton.IsEnabled = open && view!.CanUndo;
        PagesUndoButton.IsEnabled = UndoButton.IsEnabled;
        DeleteButton.IsEnabled = open && view!.HasSelectedAnnotation;
        {
            var color = view?.CurrentColor;
            ColorButton.IsEnabled = color is not null;
            // Transparent, not null, when the tool has no colour: a null Fill
            // means "inherit", so the swatch would keep the last colour.
            ColorSwatch.Background = color is { } c ? new SolidColorBrush(c) : Brushes.Transparent;
        }
        WidthButton.IsEnabled = view?.CurrentWidth is not null;
        CommentsToggle.IsChecked = view?.CommentsPaneVisible ?? false;
        // With no view open, the thumbnails toggle shows the application default.
        ThumbnailsToggle.IsChecked = view?.ThumbnailsVisible ?? _thumbnailsDefault;
        {
            // With no view open, comments count as visible, which keeps the open-eye icon.
            bool on = view?.CommentsVisible ?? true;
            ShowCommentsToggle.IsChecked = on;
            ShowCommentsIcon.Data = this.Resource<Geometry>(on ? "IconEye" : "IconEyeOff");
        }
        foreach (var button in _documentButtons) button.IsEnabled = open;
        UpdateViewTab(view);
        UpdateFormTab(view);

        // With no view open, the current tool is taken as Pan. Each tool button names its tool in
        // its Tag, and a button whose Tag does not parse as an AnnotationTool is never checked.
        var current = view?.Tool ?? AnnotationTool.Pan;
        foreach (var button in _toolButtons)
        {
            button.IsEnabled = open;
            button.IsChecked = open &&
                Enum.TryParse<AnnotationTool>(button.Tag as string, out var tool) &&
                tool == current;
        }

        UpdateZoomBox(false);

        // A transient message is shown only until _messageUntil, compared in UTC.
        string? message = DateTime.UtcNow < _messageUntil ? _message : null;

        if (view is null)
        {
            PageBox.Text = string.Empty;
            PageCountText.Text = "/ 0";
            Title = Loc.T("App.Name");
            // Status text is reset only when no tabs exist. If tabs exist without a current view,
            // the existing status text is kept.
            if (Tabs.ItemCount == 0)
                StatusText.Text = message ?? Loc.T("Status.NoDocument");
        }
        else
        {
            PageBox.Text = (view.CurrentPage + 1).ToString();
            PageCountText.Text = $"/ {view.PageCount}";
            Title = Loc.F("Title.WithFile", Path.GetFileName(view.FilePath));
            // Status priority runs from the view's error, to the transient message, to the tool
            // hint, and finally to the file path in isolation marks.
            StatusText.Text = view.Error ?? message ?? ToolHint(current) ?? Ltr(view.FilePath);
        }
    }

    // Wraps a path in left-to-right isolation marks so it reads correctly in
    // right-to-left text.
    internal static string Ltr(string path) => "\u2066" + path + "\u2069";

    private async void OnScaleClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentView is not { } view) return;
        var current = view.CurrentScale;
        var units = MeasureScale.Units.Select(u => u.Symbol).ToList();

        var dialog = new FormDialog(Loc.T("Scale.Title"), Loc.T(nameof(Loc.Set)),
            FlowDirection, width: 400);
        dialog.AddNote(Loc.T("Scale.Note"));
        var (pageValue, pageUnit) = LengthRow(dialog, Loc.T("Scale.OnPage"),
            current.PageValue, 1e6, current.PageUnit, units);
        var (realValue, realUnit) = LengthRow(dialog, Loc.T("Scale.InReality"),
            current.RealValue, 1e9, current.RealUnit, units);
        // Stops if the dialog was cancelled or the active tab changed while it was open, so the
        // scale never lands on another document.
        if (!await dialog.ShowAsync(this) || CurrentView != view) return;

        // An empty value becomes 1, and a missing unit selection (index -1) becomes the first
        // unit.
        var scale = new MeasureScale(
            (double)(pageValue.Value ?? 1), units[Math.Max(0, pageUnit.SelectedIndex)],
            (double)(realValue.Value ?? 1), units[Math.Max(0, realUnit.SelectedIndex)]);
        bool applied = view.SetScale(scale);
        UpdateToolbar();
        // SetScale's result picks between the "Scale.SetSelected" and "Scale.Set" messages.
        ShowMessage(Loc.F(applied ? "Scale.SetSelected" : "Scale.Set", scale.Ratio));
    }

    private async void OnImportCommentsClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentView is not { } view) return;

        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = Loc.T("Dlg.ImportCommentsTitle"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType(Loc.T("Dlg.FilterXfdf"))
                {
                    Patterns = new[] { "*.xfdf", "*.xml" },
                },
            },
        });
        // Only picks with a local path go further. A cancelled picker or storage without a local
        // path returns here.
        string? path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (string.IsNullOrEmpty(path)) return;

        try
        {
            // Refuse an oversized file before reading it.
            var fi = new FileInfo(path);
            // The size is checked before reading so an oversized file is never loaded into memory.
            if (fi.Length > MaxXfdfBytes)
            {
                ShowMessage(Loc.T("Import.TooLarge"));
                return;
            }

            var xfdf = await File.ReadAllTextAsync(path);
            // Parse off the UI thread against a snapshot of the document bytes.
            byte[] document = view.Bytes;
            int skipped = 0;
            List<ImportedComment> imported;
            imported = await Task.Run(() => PageTools.ReadXfdf(document, xfdf, out skipped));
            // The parse can outlast the tab. If the view has been closed meanwhile, the result is
            // discarded.
            if (!OpenViews().Contains(view)) return;

            int added = view.AddImported(imported);
            UpdateToolbar();
            // Reports nothing imported, imported with a skipped count, or imported only.
            ShowMessage(added == 0
                ? Loc.T("Import.None")
                : skipped > 0
                    ? Loc.F("Import.DoneSkipped", added, skipped)
                    : Loc.F("Import.Done", added));
        }
        catch (System.Xml.XmlException)
        {
            // Malformed XML gets its own message. Other failures, such as I/O errors, show the
            // exception text.
            ShowMessage(Loc.T("Import.NotXfdf"));
        }
        catch (Exception ex)
        {
            ShowMessage(Loc.F("Import.Failed", ex.Message));
        }
    }
}
