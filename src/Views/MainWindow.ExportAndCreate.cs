/*
 * Exports a document's comments as XFDF or a text summary, flattens comments on chosen pages, and
 * builds new PDFs from files, a clipboard picture or blank pages. Each feature collects its
 * choices in a FormDialog, asks for a save location, then runs the PageTools work on the thread
 * pool before writing or opening the result. New-file targets are refused when they match an open
 * document, and export targets are refused when they match the current document's path. The fields
 * _pageToolBusy and _exportBusy drop a second request while one is still running. Picture layout
 * fields are read only after their dialog has closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PdfApp.Localization;

namespace PdfApp.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The sender's Tag picks the format: "summary" gives a text summary and any other string gives
    /// XFDF. Without a current view or a string Tag, nothing happens.
    /// </summary>
    private async void OnExportCommentsClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentView is not { } view || ((Control?)sender)?.Tag is not string kind) return;
        var summary = kind == "summary";
        var baseName = Path.GetFileNameWithoutExtension(view.FilePath);
        var folder = Path.GetDirectoryName(view.FilePath);

        var result = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T(summary ? "Dlg.ExportSummaryTitle" : "Dlg.ExportCommentsTitle"),
            SuggestedFileName = summary ? Loc.F("Export.SummaryName", baseName) + ".txt" : baseName + ".xfdf",
            DefaultExtension = summary ? "txt" : "xfdf",
            SuggestedStartLocation = string.IsNullOrEmpty(folder) ? null
                : await StorageProvider.TryGetFolderFromPathAsync(folder),
            FileTypeChoices = [new FilePickerFileType(Loc.T(summary ? "Dlg.TextFiles" : "Dlg.FilterXfdf"))
                { Patterns = [summary ? "*.txt" : "*.xfdf"] }]
        });
        // A cancelled picker and a location with no local path both end up empty here and are
        // treated the same.
        string? target = result?.TryGetLocalPath();
        if (string.IsNullOrEmpty(target)) return;
        // Full paths are compared without case, so "C:\Docs\a.pdf" and "c:\docs\A.PDF" count as
        // the same file and the export will not overwrite the open PDF.
        if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(view.FilePath), StringComparison.OrdinalIgnoreCase))
        {
            ShowMessage(Loc.T("Save.Original"));
            return;
        }

        try
        {
            // The export works from the bytes the view returns rather than re-reading the file
            // from disk.
            var pdf = await view.GetPrintableBytesAsync();
            int count;
            if (summary)
            {
                var comments = await Task.Run(() => PageTools.ListComments(pdf));
                count = comments.Count;
                // When there are no comments, no file is written, so the chosen target is left
                // untouched and only the "none" message appears.
                if (count > 0)
                    await File.WriteAllTextAsync(target, Summary(Path.GetFileName(view.FilePath), comments),
                        new System.Text.UTF8Encoding(true));
            }
            else
            {
                // This has to be initialised because the compiler cannot see that the lambda
                // assigns it before it is read after the await.
                var exported = 0;
                var xfdf = await Task.Run(() => PageTools.ExportXfdf(pdf, Path.GetFileName(view.FilePath), out exported));
                count = exported;
                if (count > 0)
                    await File.WriteAllTextAsync(target, xfdf, new System.Text.UTF8Encoding(false));
            }
            // Reading, parsing and writing all fall into the one catch below, which reports the
            // exception message.
            ShowMessage(count == 0 ? Loc.T("Export.None") : Loc.F("Export.Done", count, target));
        }
        catch (Exception ex) { ShowMessage(Loc.F("Export.Failed", ex.Message)); }
    }

    /// <summary>
    /// Builds a title and a count line, then one block per page in ascending page order. Within a
    /// page, comments are numbered from 1, and each gets a header line (kind · author · date)
    /// followed by its non-blank text lines, trimmed and indented.
    /// </summary>
    private static string Summary(string fileName, List<CommentInfo> comments)
    {
        var lines = new System.Text.StringBuilder();
        lines.AppendLine(Loc.F("Summary.Title", fileName));
        lines.AppendLine(Loc.F("Summary.Count", comments.Count));
        foreach (var page in comments.GroupBy(c => c.Page).OrderBy(g => g.Key))
        {
            lines.AppendLine();
            // The page key is shown plus one, so a key of 0 prints as page 1.
            lines.AppendLine(Loc.F("Summary.Page", page.Key + 1));
            var n = 0;
            foreach (var comment in page)
            {
                var kind = Loc.T("Kind." + comment.Kind);
                // A result equal to the key itself is treated as a missing translation, so unknown
                // kinds fall back to Kind.Other.
                if (kind == "Kind." + comment.Kind) kind = Loc.T("Kind.Other");
                var header = new List<string> { kind };
                if (comment.Author.Length > 0) header.Add(comment.Author);
                // The fixed format and invariant culture keep dates the same whatever the UI
                // language.
                if (comment.Date is { } date) header.Add(date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                lines.AppendLine($"  {++n}. {string.Join(" · ", header)}");
                // CRLF and lone CR are first turned into LF so all three line-ending styles split
                // alike. For example, "a\r\n\r\nb" splits into "a", "" and "b", and the blank
                // entry is dropped.
                foreach (var line in comment.Text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
                    if (line.Trim().Length > 0)
                        lines.AppendLine($"     {line.Trim()}");
            }
        }
        return lines.ToString();
    }

    private async void OnFlattenClick(object? sender, RoutedEventArgs e)
    {
        // Checking the busy flag first stops a second flatten from starting while one is running.
        if (CurrentView is not { } view || Tabs.SelectedItem is not TabItem tab || _pageToolBusy) return;
        var pages = view.SelectedPages;
        var dialog = new FormDialog(Loc.T("Flatten.Title"), Loc.T("Cmd.Flatten"), FlowDirection);
        dialog.AddNote(Loc.T("Flatten.Note"));
        var scope = dialog.Add(Loc.T("Org.Pages"), Scope(pages));
        // The dialog's await lets the user switch tabs, so the view must still be current before
        // its pages are edited.
        if (!await dialog.ShowAsync(this) || !ReferenceEquals(CurrentView, view)) return;
        // The page selection is captured before the dialog and resolved into targets only after
        // the dialog closes.
        var targets = Targets(view, pages, scope);

        _pageToolBusy = true;
        try
        {
            var current = await view.GetPrintableBytesAsync();
            // The pre-count avoids an edit and a new undo state when none of the target pages has
            // anything to flatten.
            if (await Task.Run(() => PageTools.FlattenableCount(current, targets)) == 0)
            {
                ShowMessage(Loc.T("Flatten.None"));
                return;
            }
            // These are initialised for the same definite-assignment reason as the export count,
            // and are read after the edit completes.
            var flattened = 0;
            var skipped = 0;
            await EditPagesAsync(tab, view,
                b => PageTools.Flatten(b, targets, out flattened, out skipped),
                "", view.CurrentPage);
            ShowMessage(skipped > 0
                ? Loc.F("Flatten.DoneSkipped", flattened, skipped)
                : Loc.F("Flatten.Done", flattened));
        }
        catch (Exception ex) { ShowMessage(Loc.F("Pages.Failed", ex.Message)); }
        finally { _pageToolBusy = false; }
    }

    // Picture patterns -------------------------------------------------------

    private static bool IsPicturePath(string path) =>
        PicturePatterns.Any(p => path.EndsWith(p[1..], StringComparison.OrdinalIgnoreCase));

    private static bool IsSourcePath(string path) => IsPicturePath(path) || path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    // Create from existing files ----------------------------------------------

    private async void OnCreateFromFilesClick(object? sender, RoutedEventArgs e)
    {
        var files = await PickSourceFilesAsync(this);
        if (files.Count > 0) await CreateFromFilesAsync(files);
    }

    /// <summary>
    /// The owner parameter lets the file dialog's own Add button open a picker parented to that
    /// dialog.
    /// </summary>
    private async Task<List<string>> PickSourceFilesAsync(TopLevel owner)
    {
        var picked = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Conv.PickFiles"),
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType(Loc.T("Conv.PdfAndPictures")) { Patterns = [.. PicturePatterns.Prepend("*.pdf")] },
                new FilePickerFileType(Loc.T("Pdf.File")) { Patterns = ["*.pdf"] },
                new FilePickerFileType(Loc.T("Conv.Pictures")) { Patterns = PicturePatterns },
            ],
        });
        // Items with no local path are dropped. Files whose extension is not a PDF or picture are
        // also dropped, even if the picker let them through.
        return picked.Select(f => f.TryGetLocalPath()).OfType<string>().Where(IsSourcePath).ToList();
    }

    private async Task CreateFromFilesAsync(List<string> start)
    {
        // The starting order sorts by file name only, ignoring the folder, using the natural order
        // so "2" comes before "10".
        var paths = start.OrderBy(Path.GetFileName, Comparer<string>.Create(NaturalCompare)).ToList();
        var dialog = new FormDialog(Loc.T("Conv.FromFilesTitle"), Loc.T("Conv.Create"), FlowDirection, 480);
        var list = new ListBox { Height = 170, FontSize = 12 };

        // Rebuilds the list from paths and keeps the selection in range. For example, removing the
        // last of three items at index 2 leaves index 1 selected. The old index is read before
        // Clear resets it.
        Action refresh = () =>
        {
            var selected = list.SelectedIndex;
            list.Items.Clear();
            foreach (var path in paths) list.Items.Add(Path.GetFileName(path));
            if (paths.Count > 0) list.SelectedIndex = Math.Clamp(selected, 0, paths.Count - 1);
        };
        refresh();

        var buttons = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        foreach (var (key, action) in new[]
        {
            ("Conv.AddFiles", (Action)(async () =>
            {
                var more = await PickSourceFilesAsync(dialog);
                // Duplicates are skipped by a case-insensitive comparison of the path strings as
                // given, without normalising them.
                foreach (var path in more.Where(p => !paths.Contains(p, StringComparer.OrdinalIgnoreCase)))
                    paths.Add(path);
                refresh();
            })),
            ("Conv.MoveUp", (Action)(() => { if (list.SelectedIndex > 0) { (paths[list.SelectedIndex], paths[list.SelectedIndex - 1]) = (paths[list.SelectedIndex - 1], paths[list.SelectedIndex]); list.SelectedIndex -= 1; } refresh(); })),
            ("Conv.MoveDown", (Action)(() => { if (list.SelectedIndex >= 0 && list.SelectedIndex < paths.Count - 1) { (paths[list.SelectedIndex], paths[list.SelectedIndex + 1]) = (paths[list.SelectedIndex + 1], paths[list.SelectedIndex]); list.SelectedIndex += 1; } refresh(); })),
            ("Conv.Remove", (Action)(() => { if (list.SelectedIndex >= 0) paths.RemoveAt(list.SelectedIndex); refresh(); })),
            ("Conv.SortByName", (Action)(() => { paths.Sort((a, b) => NaturalCompare(Path.GetFileName(a), Path.GetFileName(b))); refresh(); })),
        })
        {
            var button = ActionButton(key, action);
            button.Margin = new Thickness(0, 0, 6, 4);
            buttons.Children.Add(button);
        }
        dialog.Add(Loc.T("Conv.Files"), new StackPanel { Children = { list, buttons } });
        dialog.AddNote(Loc.T("Conv.PictureNote"));
        // With pictureSizeFirst false, the default size index is 2, which is PaperSizes[1] because
        // the picture-size entry sits at 0.
        var layout = AddPictureLayoutFields(dialog, pictureSizeFirst: false);

        // Confirming is blocked while the list is empty, so paths[0] below always exists.
        dialog.Validate = () => paths.Count == 0 ? Loc.T("Conv.NoFiles") : null;
        if (!await dialog.ShowAsync(this)) return;
        var chosen = layout();

        var name = Path.GetFileNameWithoutExtension(paths[0]);
        // A single file keeps its own name. Several files use the Conv.CombinedName format around
        // the first file's name in the final order.
        var combinedName = paths.Count == 1 ? name : Loc.F("Conv.CombinedName", name);
        var target = await PickNewPdfPathAsync(Loc.T("Conv.SaveNewTitle"), combinedName + ".pdf", Path.GetDirectoryName(paths[0]));
        if (target is null) return;

        await BuildNewPdfAsync(target, () => PageTools.Combine(paths, chosen));
    }

    // Create from picture -----------------------------------------------------

    private async void OnCreateFromClipboardClick(object? sender, RoutedEventArgs e)
    {
        if (Clipboard is not { } clipboard) return;

        // Copied files take priority over a bitmap on the clipboard and go through the same file
        // dialog.
        var copied = (await clipboard.TryGetFilesAsync())?
            .Select(i => i.TryGetLocalPath()).OfType<string>().Where(IsSourcePath).ToList() ?? [];
        if (copied.Count > 0)
        {
            await CreateFromFilesAsync(copied);
            return;
        }

        var bitmap = await clipboard.TryGetBitmapAsync();
        if (bitmap is null)
        {
            ShowMessage(Loc.T("Conv.ClipboardEmpty"));
            return;
        }

        // The bitmap is disposed when this block ends, including the early returns after the
        // dialog or picker is cancelled.
        using (bitmap)
        {
            var picture = Picture.FromRaster(PdfDocumentView.ToRaster(bitmap));
            var dialog = new FormDialog(Loc.T("Conv.FromClipboardTitle"), Loc.T("Conv.Create"), FlowDirection);
            dialog.AddNote(Loc.F("Conv.ClipboardPicture", picture.Width, picture.Height));
            var layout = AddPictureLayoutFields(dialog, pictureSizeFirst: true);
            if (!await dialog.ShowAsync(this)) return;
            var chosen = layout();

            // Dots separate hours and minutes because ":" is not allowed in Windows file names.
            var suggestion = $"{Loc.T("Conv.ClipboardName")} {DateTime.Now:yyyy-MM-dd HH.mm}.pdf";
            var target = await PickNewPdfPathAsync(Loc.T("Conv.SaveNewTitle"), suggestion, null);
            if (target is null) return;

            await BuildNewPdfAsync(target, () => PageTools.Combine([picture], chosen));
        }
    }

    private async void OnCreateBlankClick(object? sender, RoutedEventArgs e)
    {
        var dialog = new FormDialog(Loc.T("Conv.BlankTitle"), Loc.T("Conv.Create"), FlowDirection);
        // FindIndex gives -1 when the stored key matches no paper size, and the choice then
        // defaults to index 1.
        var rememberedSize = Array.FindIndex(PaperSizes, p => p.Key == Settings.Get(BlankSizeKey));
        var size = dialog.Add(Loc.T("Conv.PageSize"), FormDialog.Choice(
            PaperSizes.Select(p => $"{p.Key} ({p.W:0.#} × {p.H:0.#} mm)"), rememberedSize >= 0 ? rememberedSize : 1));
        var orientation = dialog.Add(Loc.T("Org.Orientation"),
            FormDialog.Choice(new[] { Loc.T("Org.Portrait"), Loc.T("Org.Landscape") },
                Settings.Get(BlankOrientationKey) == "landscape" ? 1 : 0));
        var count = dialog.Add(Loc.T("Conv.PageCount"), FormDialog.Number(1, 1, 1000, 1, "0"));
        if (!await dialog.ShowAsync(this)) return;

        // Math.Max guards against a selection of -1.
        var paper = PaperSizes[Math.Max(0, size.SelectedIndex)];
        var width = paper.W * PointsPerMm;
        var height = paper.H * PointsPerMm;
        // Paper sizes are given portrait-first in millimetres, so landscape just swaps the width
        // and height in points.
        if (orientation.SelectedIndex == 1) (width, height) = (height, width);
        // An empty number field falls back to one page.
        var pages = (int)(count.Value ?? 1);

        var target = await PickNewPdfPathAsync(Loc.T("Conv.SaveNewTitle"), Loc.T("Conv.BlankName") + ".pdf",
            CurrentView is { } view ? Path.GetDirectoryName(view.FilePath) : null);
        if (target is not null)
            await BuildNewPdfAsync(target, () => PageTools.Blank(width, height, pages));
    }

    /// <summary>
    /// Adds the page size pickers used when a whole new file is built, and returns a function
    /// that reads them back.
    /// </summary>
    private Func<PictureLayout> AddPictureLayoutFields(FormDialog dialog, bool pictureSizeFirst)
    {
        // Index 0 is the picture-size entry, so paper size i sits at index i + 1, and chosen - 1
        // maps it back.
        var sizes = PaperSizes.Select(p => $"{p.Key} ({p.W:0.#} × {p.H:0.#} mm)").ToList();
        sizes.Insert(0, Loc.T("Conv.PictureSize"));
        var size = dialog.Add(Loc.T("Conv.PageSize"), FormDialog.Choice(sizes, pictureSizeFirst ? 0 : 2));
        var orientation = dialog.Add(Loc.T("Org.Orientation"), FormDialog.Choice(
            new[] { Loc.T("Conv.MatchPicture"), Loc.T("Org.Portrait"), Loc.T("Org.Landscape") }, 0));
        var margin = dialog.Add(Loc.T("Conv.MarginMm"), FormDialog.Number(pictureSizeFirst ? 0 : 10, 0, 50, 1, "0"));
        // Orientation only applies to a fixed size.
        orientation.IsEnabled = size.SelectedIndex != 0;
        // Orientation is turned on and off whenever the size changes, keeping it disabled for the
        // picture-size entry.
        size.SelectionChanged += (_, _) => orientation.IsEnabled = size.SelectedIndex != 0;
        return () =>
        {
            var chosen = size.SelectedIndex;
            double outWidth = 0, outHeight = 0;
            // For the picture-size entry, or no selection, width and height stay 0 × 0.
            if (chosen > 0)
            {
                outWidth = PaperSizes[chosen - 1].W * PointsPerMm;
                outHeight = PaperSizes[chosen - 1].H * PointsPerMm;
            }
            // The cast relies on the choice order (match picture, portrait, landscape) lining up
            // with the PictureOrientation values. The margin is converted from millimetres to
            // points.
            return new PictureLayout(outWidth, outHeight, (PictureOrientation)Math.Max(0, orientation.SelectedIndex),
                (double)(margin.Value ?? 0) * PointsPerMm);
        };
    }

    private async Task BuildNewPdfAsync(string target, Func<byte[]> build)
    {
        // A second build requested while one is running is dropped without any message.
        if (_exportBusy) return;
        _exportBusy = true;
        ShowMessage(Loc.T("Conv.Working"));
        try
        {
            // The build runs on the thread pool. The file is written before it is opened, and the
            // page count in the message comes from the same bytes.
            var bytes = await Task.Run(build);
            await File.WriteAllBytesAsync(target, bytes);
            OpenDocument(target);
            ShowMessage(Loc.F("Conv.Created", PageTools.PageCount(bytes), Path.GetFileName(target)));
        }
        catch (SourceException se) { ShowMessage(Loc.F("Conv.CannotRead", se.File, se.Message)); }
        catch (Exception ex) { ShowMessage(Loc.F("Conv.Failed", ex.Message)); }
        finally { _exportBusy = false; }
    }

    /// <summary>Asks where to save a new file, refusing to touch an open document.</summary>
    private async Task<string?> PickNewPdfPathAsync(string title, string suggestedName, string? folder)
    {
        var result = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = "pdf",
            SuggestedStartLocation = string.IsNullOrEmpty(folder) ? null
                : await StorageProvider.TryGetFolderFromPathAsync(folder),
            FileTypeChoices = [new FilePickerFileType(Loc.T("Pdf.File")) { Patterns = ["*.pdf"] }],
        });
        var path = result?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return null;

        // Every open view is checked using case-insensitive full paths, so a new file can never
        // replace a document that is open in any tab.
        if (OpenViews().Any(v => string.Equals(Path.GetFullPath(v.FilePath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)))
        {
            ShowMessage(Loc.T("Save.Original"));
            return null;
        }
        return path;
    }

    /// <summary>"page2" sorts before "page10".</summary>
    private static int NaturalCompare(string? a, string? b)
    {
        a ??= ""; b ??= "";
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                var start = i; while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                var startB = j; while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                var left = a[start..i].TrimStart('0');
                var right = b[startB..j].TrimStart('0');
                // Comparing lengths and then digits avoids parsing, so very long digit runs cannot
                // overflow. Runs such as "007" and "7" count as equal, and the comparison
                // continues.
                var c = left.Length == right.Length ? string.CompareOrdinal(left, right) : left.Length.CompareTo(right.Length);
                if (c != 0) return c;
                continue;
            }
            var d = string.Compare(a[i].ToString(), b[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
            if (d != 0) return d;
            i++; j++;
        }
        // Once either string runs out, the one with fewer characters left sorts first. For
        // example, "a" sorts before "ab".
        return (a.Length - i).CompareTo(b.Length - j);
    }
}
