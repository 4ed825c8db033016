/*
 * Runs the page-organizing commands of the main window. RunMorePageCommandsAsync maps a command
 * string to a handler. Most handlers show a FormDialog, turn its answers into zero-based page
 * indices plus a delegate over the PDF, and pass that delegate, a status message and a page to
 * focus to EditPagesAsync. Page numbers shown to the user are one-based, so values are converted
 * on the way in and out. The _pageToolBusy flag is checked by link removal and crop, and set by
 * link removal for the length of its edit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Threading;
using PdfApp.Localization;

namespace PdfApp.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The sender's string Tag chooses the mode: "web" removes only web links, and any other tag
    /// removes all links. Links are counted in two places, in the PDF bytes and in the view's own
    /// app-held links, and the counts decide which removal path runs.
    /// </summary>
    private async void OnRemoveLinksClick(object? sender, RoutedEventArgs e)
    {
        var view = CurrentView;
        // Exits silently when no tab is selected, there is no current view, another page tool is
        // running, or the sender carries no string Tag.
        if (Tabs.SelectedItem is not TabItem tab || view == null
            || _pageToolBusy || sender is not Control { Tag: string kind })
            return;
        var webOnly = kind == "web";
        var pages = view.SelectedPages;
        var dialog = new FormDialog(Loc.T(webOnly ? "Links.RemoveWebTitle" : "Links.RemoveAllTitle"),
            Loc.T("Org.Remove"), FlowDirection);
        dialog.AddNote(Loc.T("Links.RemoveNote"));
        var scope = dialog.Add<ComboBox>(Loc.T("Org.Pages"), Scope(pages));
        // Stops if the dialog was cancelled, or if another document became current while it was
        // open, so the edit cannot land on a view the user has left.
        if (!await dialog.ShowAsync(this) || !ReferenceEquals(CurrentView, view)) return;
        var targets = Targets(view, pages, scope);
        // Set only after the dialog closes and cleared in the finally block, so every early return
        // and every exception leaves the flag false again.
        _pageToolBusy = true;
        try
        {
            // The bytes are read on the UI thread before Task.Run, so the worker uses a local
            // reference and never touches the view.
            var bytes = view.Bytes;
            var pdfLinks = await Task.Run(() => PageTools.CountLinks(bytes, targets, webOnly));
            var appLinks = view.AppLinkCount(targets, webOnly);
            if (pdfLinks + appLinks == 0)
            {
                ShowMessage(Loc.T(webOnly ? "Links.NoneWeb" : "Links.None"));
                return;
            }
            // With only app-held links present, for example pdfLinks 0 and appLinks 3, the links
            // are removed from the view and "3" is reported, without rewriting the PDF.
            if (pdfLinks == 0)
            {
                view.RemoveAppLinks(targets, webOnly);
                UpdateToolbar();
                ShowMessage(Loc.F("Links.Removed", appLinks));
                return;
            }
            // The reported total counts both kinds of link. The count that RemoveLinks returns
            // through its out parameter is discarded.
            await EditPagesAsync(tab, view,
                pdf => PageTools.RemoveLinks(pdf, targets, webOnly, out _),
                Loc.F("Links.Removed", pdfLinks + appLinks), view.CurrentPage, false);
        }
        catch (Exception ex)
        {
            // Any failure is reported as a message rather than rethrown, because an exception
            // escaping an async void handler would not reach a caller.
            ShowMessage(Loc.F("Pages.Failed", ex.Message));
        }
        finally
        {
            _pageToolBusy = false;
        }
    }

    /// <summary>
    /// Returns true when the command is one of these, and false for any other string so the caller
    /// can try other handlers. Duplicate and reverse read pages[^1] or pages[0], so they need a
    /// non-empty selection.
    /// </summary>
    private async Task<bool> RunMorePageCommandsAsync(string command, TabItem tab,
        PdfDocumentView view, IReadOnlyList<int> pages)
    {
        switch (command)
        {
            case "move":
                await MovePagesDialogAsync(tab, view, pages);
                return true;
            case "duplicate":
                // Copies are placed after the last selected page. With pages [2, 5], focus goes to
                // index 6, and indices 6 and 7 are selected afterwards.
                await EditPagesAsync(tab, view, pdf => PageTools.Duplicate(pdf, pages),
                    Loc.F("Org.Duplicated", pages.Count), pages[^1] + 1, false);
                SelectAfterChange(Enumerable.Range(pages[^1] + 1, pages.Count).ToList());
                return true;
            case "replace":
                await ReplacePagesAsync(tab, view, pages);
                return true;
            case "swap":
                await SwapPagesAsync(tab, view, pages);
                return true;
            case "reverse":
                // The message depends on the selection size: two or more pages report their count,
                // and otherwise the all-pages message is used.
                await EditPagesAsync(tab, view, pdf => PageTools.Reverse(pdf, pages),
                    pages.Count >= 2 ? Loc.F("Org.ReversedSome", pages.Count) : Loc.T("Org.ReversedAll"),
                    pages[0], false);
                return true;
            case "overlay":
                await OverlayAsync(tab, view, pages);
                return true;
            case "find-duplicates":
                await FindDuplicatesAsync(view);
                return true;
            case "crop":
                // Crop only arms the crop tool here and makes no edit to the pages.
                view.SetTool(AnnotationTool.Crop);
                UpdateToolbar();
                return true;
            case "resize":
                await ResizeAsync(tab, view, pages);
                return true;
            case "margins":
                await MarginsAsync(tab, view, pages);
                return true;
            case "watermark":
                await WatermarkAsync(tab, view, pages);
                return true;
            case "background":
                await BackgroundAsync(tab, view, pages);
                return true;
            case "header-footer":
                await HeaderFooterAsync(tab, view, pages);
                return true;
            case "number-pages":
                await NumberPagesAsync(tab, view, pages);
                return true;
            case "bates":
                await BatesAsync(tab, view, pages);
                return true;
            case "delete-blank":
                await DeleteBlankPagesAsync(tab, view, pages);
                return true;
            case "normalize":
                await NormalizeAsync(tab, view, pages);
                return true;
            case "remove-watermark":
                await RemoveMarksAsync(tab, view, pages, MarkKind.Watermark);
                return true;
            case "remove-background":
                await RemoveMarksAsync(tab, view, pages, MarkKind.Background);
                return true;
            case "remove-header-footer":
                await RemoveMarksAsync(tab, view, pages, MarkKind.HeaderFooter);
                return true;
            case "remove-numbers":
                await RemoveMarksAsync(tab, view, pages, MarkKind.PageNumbers);
                return true;
            case "remove-bates":
                await RemoveMarksAsync(tab, view, pages, MarkKind.Bates);
                return true;
            case "remove-all-marks":
                // Passes every MarkKind value, so all mark types are removed in one edit.
                await RemoveMarksAsync(tab, view, pages, System.Enum.GetValues<MarkKind>());
                return true;
        }
        return false;
    }

    private async Task MovePagesToAsync(TabItem tab, PdfDocumentView view,
        IReadOnlyList<int> pages, int target)
    {
        // Gives the index where the moved block starts once the moved pages are taken out in front
        // of target. With pages [1, 2] and target 5, two pages lie below 5, so first is 3; the
        // message shows page 4, and indices 3 and 4 are selected.
        var first = target - pages.Count(p => p < target);
        await EditPagesAsync(tab, view,
            pdf => PageTools.Move(pdf, pages, target, out _),
            Loc.F("Org.Moved", pages.Count, first + 1), first, false);
        SelectAfterChange(Enumerable.Range(first, pages.Count).ToList());
    }

    /// <summary>Selects the given pages once the document has been rebuilt.</summary>
    private void SelectAfterChange(IReadOnlyList<int> pages)
    {
        // Does nothing when no view is current. The selection is posted at Background priority, so
        // it runs after the dispatcher work that is already queued at higher priority.
        if (CurrentView is { } view)
            Dispatcher.UIThread.Post(() => view.SelectPages(pages), DispatcherPriority.Background);
    }

    /// <summary>Puts the pages of another document in place of the selection.</summary>
    private async Task ReplacePagesAsync(TabItem tab, PdfDocumentView view,
        IReadOnlyList<int> pages)
    {
        // The false argument asks for a single file. Only files[0] is used.
        var files = await PickPdfFilesAsync(Loc.T("Org.ReplaceFrom"), false);
        if (files.Count == 0) return;
        var other = await File.ReadAllBytesAsync(files[0]);
        // The page count of the other file is read off the UI thread.
        var otherCount = await Task.Run(() => PageTools.PageCount(other));
        var dialog = new FormDialog(Loc.T("Org.ReplaceTitle"), Loc.T("Cmd.ReplacePages"), FlowDirection);
        dialog.AddNote(Loc.F("Org.Replacing", DescribePages(pages), Path.GetFileName(files[0]), otherCount));
        // The start page is one-based and is limited to the other file's page count.
        var start = dialog.Add<NumericUpDown>(Loc.T("Org.StartAt"), FormDialog.Number(1, 1, otherCount, 1, "0"));
        if (!await dialog.ShowAsync(this)) return;
        var first = (int)start.Value.GetValueOrDefault(1) - 1;
        // The reported count is limited by the pages left in the other file from the start page.
        // With 5 selected pages, a 4-page file and start page 2, first is 1 and count is min(5, 3)
        // = 3.
        var count = Math.Min(pages.Count, otherCount - first);
        await EditPagesAsync(tab, view,
            pdf => PageTools.Replace(pdf, pages, other, first, out _),
            Loc.F("Org.Replaced", count), pages[0], false);
    }

    /// <summary>Exchanges two pages.</summary>
    private async Task SwapPagesAsync(TabItem tab, PdfDocumentView view,
        IReadOnlyList<int> pages)
    {
        int page, other;
        // Exactly two selected pages are swapped at once, without asking.
        if (pages.Count == 2)
        {
            (page, other) = (pages[0], pages[1]);
        }
        else
        {
            var dialog = new FormDialog(Loc.T("Org.SwapTitle"), Loc.T("Cmd.Swap"), FlowDirection);
            var first = dialog.Add<NumericUpDown>(Loc.T("Org.Page"),
                FormDialog.Number(pages[0] + 1, 1, view.PageCount, 1, "0"));
            var second = dialog.Add<NumericUpDown>(Loc.T("Org.WithPage"),
                FormDialog.Number(Math.Min(view.PageCount, pages[0] + 2), 1, view.PageCount, 1, "0"));
            // A non-null string from Validate is shown as the error and keeps the dialog open;
            // null accepts the input.
            dialog.Validate = () => first.Value == second.Value ? Loc.T("Org.SwapSame") : null;
            if (!await dialog.ShowAsync(this)) return;
            page = (int)first.Value.GetValueOrDefault(1) - 1;
            other = (int)second.Value.GetValueOrDefault(1) - 1;
        }
        // Focus goes to the lower of the two swapped indices.
        await EditPagesAsync(tab, view, pdf => PageTools.Swap(pdf, page, other),
            Loc.F("Org.Swapped", page + 1, other + 1), Math.Min(page, other), false);
    }

    /// <summary>Stamps the pages of another document over or under the selection.</summary>
    private async Task OverlayAsync(TabItem tab, PdfDocumentView view,
        IReadOnlyList<int> pages)
    {
        var files = await PickPdfFilesAsync(Loc.T("Org.OverlayFrom"), false);
        if (files.Count == 0) return;
        var other = await File.ReadAllBytesAsync(files[0]);
        var dialog = new FormDialog(Loc.T("Org.OverlayTitle"), Loc.T("Cmd.Overlay"), FlowDirection);
        dialog.AddNote(Path.GetFileName(files[0]));
        var layer = dialog.Add<ComboBox>(Loc.T("Org.Layer"),
            FormDialog.Choice(new[] { Loc.T("Org.Over"), Loc.T("Org.Under") }));
        var which = dialog.Add<ComboBox>(Loc.T("Org.UsePages"),
            FormDialog.Choice(new[] { Loc.T("Org.FirstOnEvery"), Loc.T("Org.PageByPage") }));
        var scope = dialog.Add<ComboBox>(Loc.T("Org.Pages"), Scope(pages));
        if (!await dialog.ShowAsync(this)) return;
        var targets = Targets(view, pages, scope);
        // Index 1 of the layer choice is "under"; index 0 stamps over the page.
        var under = layer.SelectedIndex == 1;
        var firstOnly = which.SelectedIndex == 0;
        var otherCount = await Task.Run(() => PageTools.PageCount(other));
        // In first-page mode every target gets the first page of the other file. Page by page, the
        // count stops at the shorter document: 6 targets and a 4-page file report 4.
        var used = firstOnly ? targets.Count : Math.Min(targets.Count, otherCount);
        await EditPagesAsync(tab, view,
            pdf => PageTools.Overlay(pdf, targets, other, under, firstOnly, out _),
            Loc.F("Org.Overlaid", used), targets[0], false);
    }

    /// <summary>Reports pages with identical content.</summary>
    private async Task FindDuplicatesAsync(PdfDocumentView view)
    {
        // This message is shown first and is then replaced by the result or by the no-duplicates
        // message.
        ShowMessage(Loc.T("Org.Searching"));
        var found = await view.FindDuplicatePagesAsync();
        if (found.Count == 0)
        {
            ShowMessage(Loc.T("Org.NoDuplicates"));
            return;
        }
        // The duplicates found are selected, so further page commands act on them.
        view.SelectPages(found);
        ShowMessage(Loc.F("Org.DuplicatesFound", found.Count, DescribePages(found)));
    }

    /// <summary>Applies a crop to the pages chosen in the dialog.</summary>
    private async Task CropAsync(PdfDocumentView view, int page, Rect area)
    {
        if (Tabs.SelectedItem is not TabItem tab || _pageToolBusy) return;
        var pages = view.SelectedPages;
        var dialog = new FormDialog(Loc.T("Org.CropTitle"), Loc.T("Cmd.Crop"), FlowDirection);
        dialog.AddNote(Loc.T("Org.CropNote"));
        var scope = dialog.Add<ComboBox>(Loc.T("Org.Pages"),
            FormDialog.Choice(new[] { Loc.F("Org.ThisPage", page + 1), Loc.F("Org.SelectedPages", DescribePages(pages)),
                Loc.T("Org.AllPages") }));
        var shown = await dialog.ShowAsync(this);
        // The tool is reset whether the dialog was accepted or cancelled, so the crop tool is
        // disarmed in both cases.
        view.ResetTool();
        if (!shown) return;
        // Index 0 is the single page given, index 1 is the current selection, and any other index
        // covers every page of the document.
        var targets = scope.SelectedIndex switch
        {
            0 => new[] { page },
            1 => pages,
            _ => Enumerable.Range(0, view.PageCount).ToList()
        };
        await RunBusyAsync(() => EditPagesAsync(tab, view,
            pdf => PageTools.Crop(pdf, targets, area),
            Loc.F("Org.Cropped", targets.Count), page, false));
    }

    /// <summary>Sets a new page size or scales pages that do not match it.</summary>
    private async Task ResizeAsync(TabItem tab, PdfDocumentView view,
        IReadOnlyList<int> pages)
    {
        var dialog = new FormDialog(Loc.T("Org.ResizeTitle"), Loc.T("Cmd.Resize"), FlowDirection);
        // The list is laid out as index 0 "same as first page", then one entry per PaperSizes
        // item, then "custom" last. That layout is why PaperSizes is read at SelectedIndex - 1.
        var names = PaperSizes.Select(p => $"{p.Key} ({p.W:0.#} × {p.H:0.#} mm)")
            .Prepend(Loc.T("Org.SameAsFirst")).Append(Loc.T("Org.Custom")).ToList();
        var size = dialog.Add<ComboBox>(Loc.T("Org.Size"), FormDialog.Choice(names, 2));
        var width = dialog.Add<NumericUpDown>(Loc.T("Org.WidthMm"), FormDialog.Number(210, 20, 2000, 1, "0.#"));
        var height = dialog.Add<NumericUpDown>(Loc.T("Org.HeightMm"), FormDialog.Number(297, 20, 2000, 1, "0.#"));
        var orientation = dialog.Add<ComboBox>(Loc.T("Org.Orientation"),
            FormDialog.Choice(new[] { Loc.T("Org.KeepOrientation"), Loc.T("Org.Portrait"), Loc.T("Org.Landscape") }));
        var scope = dialog.Add<ComboBox>(Loc.T("Org.Pages"), Scope(pages));
        dialog.AddNote(Loc.T("Org.ResizeNote"));
        // The width and height fields are enabled only for the custom entry, and the orientation
        // choice is disabled for "same as first page".
        var updatePanels = () =>
        {
            var custom = size.SelectedIndex == names.Count - 1;
            width.IsEnabled = height.IsEnabled = custom;
            orientation.IsEnabled = size.SelectedIndex > 0;
        };
        size.SelectionChanged += (_, _) => updatePanels();
        // Called once here so the initial selection sets the enabled state before the dialog
        // opens.
        updatePanels();
        if (!await dialog.ShowAsync(this)) return;
        var targets = Targets(view, pages, scope);
        double w, h;
        if (size.SelectedIndex == 0)
        {
            (w, h) = view.PageSizePoints(0);
        }
        else if (size.SelectedIndex < names.Count - 1)
        {
            // Paper sizes are stored in millimetres and converted to points with PointsPerMm.
            w = PaperSizes[size.SelectedIndex - 1].W * PointsPerMm;
            h = PaperSizes[size.SelectedIndex - 1].H * PointsPerMm;
        }
        else
        {
            w = (double)width.Value.GetValueOrDefault(210) * PointsPerMm;
            h = (double)height.Value.GetValueOrDefault(297) * PointsPerMm;
        }
        // Orientation is forced to 0 for "same as first page", which ignores the disabled combo
        // box's value.
        var choice = size.SelectedIndex == 0 ? 0 : orientation.SelectedIndex;
        // Every target page maps to the same (w, h) size.
        var sizes = targets.ToDictionary(p => p, _ => (w, h));
        await EditPagesAsync(tab, view,
            pdf => PageTools.Resize(pdf, sizes, choice),
            Loc.F("Org.Resized", targets.Count), targets[0], false);
    }

    /// <summary>Adds blank space around the pages chosen in the dialog.</summary>
    private async Task MarginsAsync(TabItem tab, PdfDocumentView view,
        IReadOnlyList<int> pages)
    {
        var dialog = new FormDialog(Loc.T("Org.MarginsTitle"), Loc.T("Cmd.Margins"), FlowDirection);
        var top = dialog.Add<NumericUpDown>(Loc.T("Org.TopMm"), FormDialog.Number(10, 0, 500, 1, "0.#"));
        var bottom = dialog.Add<NumericUpDown>(Loc.T("Org.BottomMm"), FormDialog.Number(10, 0, 500, 1, "0.#"));
        var left = dialog.Add<NumericUpDown>(Loc.T("Org.LeftMm"), FormDialog.Number(10, 0, 500, 1, "0.#"));
        var right = dialog.Add<NumericUpDown>(Loc.T("Org.RightMm"), FormDialog.Number(10, 0, 500, 1, "0.#"));
        var scope = dialog.Add<ComboBox>(Loc.T("Org.Pages"), Scope(pages));
        if (!await dialog.ShowAsync(this)) return;
        var targets = Targets(view, pages, scope);
        // The dialog asks for top, bottom, left, right, but these are converted in the order l, t,
        // r, b that AddMargins takes.
        var l = PointsFromMm(left);
        var t = PointsFromMm(top);
        var r = PointsFromMm(right);
        var b = PointsFromMm(bottom);
        await EditPagesAsync(tab, view,
            pdf => PageTools.AddMargins(pdf, targets, l, t, r, b),
            Loc.F("Org.MarginsAdded", targets.Count), targets[0], false);
    }

    /// <summary>Stamps text over the pages chosen in the dialog.</summary>
    private async Task WatermarkAsync(TabItem tab, PdfDocumentView view,
        IReadOnlyList<int> pages)
    {
        var dialog = new FormDialog(Loc.T("Org.WatermarkTitle"), Loc.T("Cmd.Watermark"), FlowDirection, 440);
        var text = dialog.Add<TextBox>(Loc.T("Org.Text"), FormDialog.Text(Loc.T("Org.WatermarkDefault")));
        var fontSize = dialog.Add<NumericUpDown>(Loc.T("Org.FontSize"), FormDialog.Number(60, 6, 300, 1, "0"));
        var colors = dialog.Add<WrapPanel>(Loc.T("Org.Color"), FormDialog.Colors(Color.FromRgb(120, 120, 120)));
        var opacity = dialog.Add<NumericUpDown>(Loc.T("Org.OpacityPercent"), FormDialog.Number(30, 5, 100, 5, "0"));
        var layout = dialog.Add<ComboBox>(Loc.T("Org.Layout"),
            FormDialog.Choice(new[] { Loc.T("Org.Diagonal"), Loc.T("Org.Horizontal") }));
        var layer = dialog.Add<ComboBox>(Loc.T("Org.Layer"),
            FormDialog.Choice(new[] { Loc.T("Org.Over"), Loc.T("Org.Under") }));
        var scope = dialog.Add<ComboBox>(Loc.T("Org.Pages"), Scope(pages));
        // Blocks confirmation while the text is empty or only whitespace.
        dialog.Validate = () => string.IsNullOrWhiteSpace(text.Text) ? Loc.T("Org.NeedText") : null;
        if (!await dialog.ShowAsync(this)) return;
        var targets = Targets(view, pages, scope);
        // The trimmed text is rendered to an image once and reused on every target page. The Tag
        // of the colour panel holds the chosen colour.
        var (image, size) = PageMarkText.Render(text.Text!.Trim(), (double)fontSize.Value.GetValueOrDefault(60),
            (Color)colors.Tag!, true);
        var marks = targets.Select(p =>
        {
            var (w, h) = view.PageSizePoints(p);
            // The diagonal layout angles the text along the page diagonal, in degrees. For a 595 ×
            // 842 pt page, atan2(842, 595) is about 54.8°. The horizontal layout uses 0.
            var angle = layout.SelectedIndex == 0
                ? Math.Atan2(h, w) * 180.0 / Math.PI : 0;
            // The opacity percent becomes a fraction, so 30 gives 0.3. Layer index 1 puts the mark
            // under the page content.
            return new PageMark(p, image, size, MarkPosition.Center, 0, angle,
                (double)opacity.Value.GetValueOrDefault(30) / 100.0, layer.SelectedIndex == 1, MarkKind.Watermark);
        }).ToList();
        await EditPagesAsync(tab, view, pdf => PageTools.Marks(pdf, marks),
            Loc.F("Org.WatermarkAdded", targets.Count), targets[0], false);
    }

    /// <summary>Paints a tint behind the pages chosen in the dialog.</summary>
    private async Task BackgroundAsync(TabItem tab, PdfDocumentView view,
        IReadOnlyList<int> pages)
    {
        var dialog = new FormDialog(Loc.T("Org.BackgroundTitle"), Loc.T("Cmd.Background"), FlowDirection, 440);
        var colors = dialog.Add<WrapPanel>(Loc.T("Org.Color"), FormDialog.Colors(AnnotationColors.Palette[2]));
        var strength = dialog.Add<NumericUpDown>(Loc.T("Org.StrengthPercent"), FormDialog.Number(20, 5, 100, 5, "0"));
        var scope = dialog.Add<ComboBox>(Loc.T("Org.Pages"), Scope(pages));
        dialog.AddNote(Loc.T("Org.BackgroundNote"));
        if (!await dialog.ShowAsync(this)) return;
        var tone = (Color)colors.Tag!;
        var amount = (double)strength.Value.GetValueOrDefault(20) / 100.0;
        // Blends the chosen tone with white in proportion to the strength, with a floor of 5%. For
        // a channel of 0 at 20%, 0 × 0.2 + 255 × 0.8 gives 204. The result is truncated to a byte.
        var tint = Color.FromRgb((byte)(tone.R * Math.Max(amount, 0.05) + 255 * (1 - Math.Max(amount, 0.05))),
            (byte)(tone.G * Math.Max(amount, 0.05) + 255 * (1 - Math.Max(amount, 0.05))),
            (byte)(tone.B * Math.Max(amount, 0.05) + 255 * (1 - Math.Max(amount, 0.05))));
        var targets = Targets(view, pages, scope);
        await EditPagesAsync(tab, view,
            pdf => PageTools.Background(pdf, targets, tint),
            Loc.F("Org.BackgroundAdded", targets.Count), targets[0], false);
    }
}
