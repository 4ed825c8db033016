/*
 * Runs the page-mark and page-cleanup dialogs: header and footer text, page numbers, Bates
 * numbers, mark removal, blank-page deletion and page-size normalization. Each command builds a
 * FormDialog and awaits ShowAsync. It then resolves the target pages through Targets and passes an
 * edit lambda, a status message and a page to show to EditPagesAsync. Header/footer and page
 * numbering share BuildMarks, which fills in tokens and renders each distinct text once; Bates
 * builds its marks itself. Several commands compare CurrentView with view after an await and stop
 * if another document became current. RunBusyAsync uses the _pageToolBusy flag to keep two page
 * tools from running at once.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PdfApp.Localization;
using System.IO;

namespace PdfApp.Views;

public partial class MainWindow
{
    // ---------------- Menu ----------------

    private async Task HeaderFooterAsync(TabItem tab, PdfDocumentView view, IReadOnlyList<int> pages)
    {
        // The form lines match the alignments in the menu.
        var form = new FormDialog(
                Loc.T("Org.HeaderFooterTitle"), Loc.T("Org.Add"), FlowDirection, width: 460);
        // Each box is paired with the position it fills, and only boxes left non-blank become
        // marks; the bottom-center box starts filled with the Org.Format3 template.
        var fields = new (MarkPosition At, TextBox Box)[]
        {
            (MarkPosition.TopLeft, form.Add(Loc.T("Org.HeaderLeft"), FormDialog.Text())),
            (MarkPosition.TopCenter, form.Add(Loc.T("Org.HeaderCenter"), FormDialog.Text())),
            (MarkPosition.TopRight, form.Add(Loc.T("Org.HeaderRight"), FormDialog.Text())),
            (MarkPosition.BottomLeft, form.Add(Loc.T("Org.FooterLeft"), FormDialog.Text())),
            (MarkPosition.BottomCenter, form.Add(Loc.T("Org.FooterCenter"), FormDialog.Text(Loc.T("Org.Format3")))),
            (MarkPosition.BottomRight, form.Add(Loc.T("Org.FooterRight"), FormDialog.Text()))
        };
        form.AddNote(Loc.T("Org.Tokens"));
        var fontSize = form.Add(Loc.T("Org.FontSize"), FormDialog.Number(10, 5, 72, 1, "0"));
        var margin = form.Add(Loc.T("Org.MarginMm"), FormDialog.Number(10, 0, 100, 1, "0.#"));
        var scope = form.Add(Loc.T("Org.Pages"), Scope(pages));
        // Returns the NeedText message when every one of the six boxes is empty or whitespace, and
        // null otherwise.
        form.Validate = () => fields.All(f => string.IsNullOrWhiteSpace(f.Box.Text))
            ? Loc.T("Org.NeedText") : null;
        if (!await form.ShowAsync(this))
            return;
        var targets = Targets(view, pages, scope);
        var lines = fields.Where(f => !string.IsNullOrWhiteSpace(f.Box.Text))
            .Select(f => (f.At, f.Box.Text!.Trim())).ToList();
        // The null fallbacks repeat the dialog defaults, the margin is converted from millimetres
        // to points, and p => p + 1 turns the zero-based page index into the printed number, so
        // index 0 prints as 1.
        var marks = BuildMarks(view, targets, lines, (double)(fontSize.Value ?? 10), (double)(margin.Value ?? 10) * PointsPerMm, p => p + 1);
        await EditPagesAsync(tab, view,
            pdf => PageTools.Marks(pdf, marks),
            Loc.F("Org.HeaderFooterAdded", targets.Count), targets[0]);
    }

    private async Task NumberPagesAsync(TabItem tab, PdfDocumentView view, IReadOnlyList<int> pages)
    {
        var form = new FormDialog(Loc.T("Org.NumberTitle"), Loc.T("Org.Add"), FlowDirection, width: 400);
        // Index 4 in PositionChoice's list is the footer-center entry.
        var position = form.Add(Loc.T("Org.Position"), PositionChoice(4));  // footer center
        var format = form.Add(Loc.T("Org.Format"), FormDialog.Choice(
            new[] { "Org.Format1", "Org.Format2", "Org.Format3", "Org.Format4" }.Select(k => Example(Loc.T(k)))));
        var start = form.Add(Loc.T("Org.StartNumber"), FormDialog.Number(1, 0, 100000, 1, "0"));
        var fontSize = form.Add(Loc.T("Org.FontSize"), FormDialog.Number(10, 5, 72, 1, "0"));
        var margin = form.Add(Loc.T("Org.MarginMm"), FormDialog.Number(10, 0, 100, 1, "0.#"));
        var scope = form.Add(Loc.T("Org.Pages"), Scope(pages));
        if (!await form.ShowAsync(this))
            return;
        var targets = Targets(view, pages, scope);
        // Reads the raw template again by key, so the tokens reach BuildMarks rather than the
        // example text; selected index 0 maps to Org.Format1.
        var template = Loc.T($"Org.Format{format.SelectedIndex + 1}");
        int first = (int)(start.Value ?? 1);
        // The number counts the selected pages, not the file.
        var numbers = targets.Select((p, k) => (p, k))
                             .ToDictionary(x => x.p, x => first + x.k);
        var marks = BuildMarks(view, targets, [(Positions[position.SelectedIndex], template)],
            (double)(fontSize.Value ?? 10), (double)(margin.Value ?? 10) * PointsPerMm,
            p => numbers[p], first + targets.Count - 1, MarkKind.PageNumbers);
        await EditPagesAsync(tab, view,
            pdf => PageTools.Marks(pdf, marks),
            Loc.F("Org.Numbered", targets.Count), targets[0]);
    }

    private async Task BatesAsync(TabItem tab, PdfDocumentView view, IReadOnlyList<int> pages)
    {
        var form = new FormDialog(Loc.T("Org.BatesTitle"), Loc.T("Org.Add"), FlowDirection, width: 400);
        var prefix = form.Add(Loc.T("Org.Prefix"), FormDialog.Text("DOC-"));
        var start = form.Add(Loc.T("Org.StartNumber"), FormDialog.Number(1, 0, 999_999_999, 1, "0"));
        var digits = form.Add(Loc.T("Org.Digits"), FormDialog.Number(6, 1, 12, 1, "0"));
        var suffix = form.Add(Loc.T("Org.Suffix"), FormDialog.Text());
        var position = form.Add(Loc.T("Org.Position"), PositionChoice(5));  // footer right
        var fontSize = form.Add(Loc.T("Org.FontSize"), FormDialog.Number(9, 5, 72, 1, "0"));
        var margin = form.Add(Loc.T("Org.MarginMm"), FormDialog.Number(8, 0, 100, 1, "0.#"));
        var scope = form.Add(Loc.T("Org.Pages"), Scope(pages));
        var example = new TextBlock { Opacity = 0.75 };
        form.Add(Loc.T("Org.Example"), example);

        // The "D" format pads with zeros up to the digit count but never cuts a longer number:
        // prefix DOC-, n = 42 and 6 digits give DOC-000042, while 1234567 stays 1234567.
        string Number(long n) =>
            (prefix.Text ?? "") + n.ToString("D" + (int)(digits.Value ?? 6)) + (suffix.Text ?? "");

        // Rebuilds the sample label from the current prefix, start, digits and suffix; the
        // handlers below call it on every change, and the direct call fills the label before the
        // dialog opens.
        void UpdateExample()
        {
            var p = prefix.Text ?? ""; var su = suffix.Text ?? "";
            example.Text = p + ((long)(start.Value ?? 1)).ToString("D" + (int)(digits.Value ?? 6)) + su;
        }

        prefix.TextChanged += (_, _) => UpdateExample();
        suffix.TextChanged += (_, _) => UpdateExample();
        start.ValueChanged += (_, _) => UpdateExample();
        digits.ValueChanged += (_, _) => UpdateExample();
        UpdateExample();
        if (!await form.ShowAsync(this))
            return;
        var targets = Targets(view, pages, scope);
        // The number counts the selected pages, not the file.
        long first = (long)(start.Value ?? 1);
        double size = (double)(fontSize.Value ?? 9);
        var color = Colors.Black;
        // Rendered text is cached by its final string, so an identical number is drawn only once.
        var cache = new Dictionary<string, (RasterImage Image, Size Size)>();
        var marks = targets.Select((p, k) =>
        {
            // The number counts the target pages in order: a start of 100 gives 100, 101, 102 and
            // so on, whatever the page indices are.
            string number = prefix.Text + (first + k)
                .ToString("D" + (int)(digits.Value ?? 6)) + (suffix.Text ?? "");
            if (!cache.TryGetValue(number, out var text))
                cache[number] = text = PageMarkText.Render(number, size, color);
            return new PageMark(p, text.Image, text.Size, Positions[position.SelectedIndex],
                (double)(margin.Value ?? 8) * PointsPerMm, Kind: MarkKind.Bates);
        }).ToList();
        await EditPagesAsync(tab, view,
            pdf => PageTools.Marks(pdf, marks),
            Loc.F("Org.BatesAdded", targets.Count, Number(first), Number(first + targets.Count - 1)), targets[0]);
    }

    private async Task RemoveMarksAsync(TabItem tab, PdfDocumentView view, IReadOnlyList<int> pages, params MarkKind[] kinds)
    {
        // A single kind takes its own name from the Org.Kind key for that enum value; several
        // kinds share the KindAll name.
        string name = kinds.Length == 1 ? Loc.T($"Org.Kind{kinds[0]}") : Loc.T("Org.KindAll");
        var form = new FormDialog(Loc.F("Org.RemoveTitle", name), Loc.T("Org.Remove"), FlowDirection,
            width: 400);
        // The "is Rotate or Scale" pattern binds tighter than &&, so RemoveOwnNote appears only
        // when the single kind given is Rotate or Scale.
        form.AddNote(Loc.T(kinds.Length == 1
                && kinds[0] is MarkKind.Rotate or MarkKind.Scale ? "Org.RemoveOwnNote" : "Org.RemoveNote"));
        var scope = form.Add(Loc.T("Org.Pages"), Scope(pages));
        if (!await form.ShowAsync(this) || CurrentView != view)
            return;
        var targets = Targets(view, pages, scope);
        var set = kinds.ToHashSet();
        // Count on a copy — editing in place would reload a large file.
        byte[] current = await view.GetPrintableBytesAsync();
        // Counting runs on the thread pool over the printable bytes. The count shown in the
        // message comes from this pass, and RemoveMarks' own count is discarded.
        int found = await Task.Run(() => PageTools.CountMarks(current, targets, set));
        // With nothing to remove, no edit is made, so the document is not touched.
        if (found == 0)
        {
            ShowMessage(Loc.F("Org.NoMarks", name));
            return;
        }
        await EditPagesAsync(tab, view,
            pdf => PageTools.RemoveMarks(pdf, targets, set, out _),
            Loc.F("Org.MarksRemoved", found), targets[0]);
    }

    private async Task DeleteBlankPagesAsync(TabItem tab, PdfDocumentView view, IReadOnlyList<int> pages)
    {
        var form = new FormDialog(Loc.T("Org.BlankTitle"), Loc.T("Org.Find"), FlowDirection, width: 440);
        // Most documents carry a little marking on every page — a folio
        // number, a stamp, an edge rule — and that is still a blank page.
        var strictness = form.Add(Loc.T("Org.BlankCounts"), FormDialog.Choice(
            [Loc.T("Org.BlankStrict"), Loc.T("Org.BlankNearly")]));
        var scope = form.Add(Loc.T("Org.Pages"), Scope(pages));
        form.AddNote(Loc.T("Org.BlankNote"));
        if (!await form.ShowAsync(this) || CurrentView != view)
            return;
        var targets = Targets(view, pages, scope);
        ShowMessage(Loc.T("Org.Searching"));
        // Choice index 1 is the "nearly blank" option, which lets small markings still count as
        // blank.
        var blank = await view.FindBlankPagesAsync(targets, strictness.SelectedIndex == 1);
        if (CurrentView != view)
            return;
        if (blank.Count == 0)
        {
            ShowMessage(Loc.T("Org.NoBlank"));
            return;
        }
        // The found pages are selected first, so they are visible while the user confirms.
        view.SelectPages(blank);
        // Stops before offering to delete every page of the document.
        if (blank.Count >= view.PageCount)
        {
            ShowMessage(Loc.T("Org.AllBlank"));
            return;
        }
        var ask = new FormDialog(Loc.T("Org.BlankTitle"), Loc.T("Cmd.Delete"), FlowDirection, width: 400);
        ask.AddNote(Loc.F("Org.BlankFound", blank.Count, DescribePages(blank)));
        if (!await ask.ShowAsync(this) || CurrentView != view)
            return;
        await EditPagesAsync(tab, view,
            pdf => PageTools.Delete(pdf, blank),
            Loc.F("Pages.Deleted", blank.Count), Math.Min(blank[0], view.PageCount - blank.Count - 1));
    }

    private async Task NormalizeAsync(TabItem tab, PdfDocumentView view, IReadOnlyList<int> pages)
    {
        var form = new FormDialog(Loc.T("Org.NormalizeTitle"), Loc.T("Cmd.Normalize"), FlowDirection, width: 440);
        var target = form.Add(Loc.T("Org.Size"), FormDialog.Choice([
            Loc.T("Org.MostCommon"), Loc.T("Org.Largest"), Loc.T("Org.Smallest"), Loc.T("Org.SameAsFirst")]));
        var turn = form.Add(Loc.T("Org.Orientation"), FormDialog.Choice([
            Loc.T("Org.KeepOrientation"), Loc.T("Org.SameOrientation")]));
        var content = form.Add(Loc.T("Org.Content"), FormDialog.Choice([
            Loc.T("Org.ScaleToFit"), Loc.T("Org.KeepContentSize")]));
        var scope = form.Add(Loc.T("Org.Pages"), Scope(pages));
        if (!await form.ShowAsync(this) || CurrentView != view)
            return;
        var targets = Targets(view, pages, scope);
        // Choice index 0 keeps each page's orientation.
        bool keepOrientation = turn.SelectedIndex == 0;

        (double W, double H) Upright((double W, double H) s) =>
            keepOrientation && s.W > s.H ? (s.H, s.W) : s;

        var sizes = targets.ToDictionary(p => p, p => view.PageSizePoints(p));
        var values = sizes.Values.Select(s => Upright(s)).ToList();
        (double W, double H) goal = target.SelectedIndex switch
        {
            1 => values.MaxBy(s => s.W * s.H),
            2 => values.MinBy(s => s.W * s.H),
            3 => Upright(view.PageSizePoints(0)),
            _ => values.GroupBy(s => s).OrderByDescending(g => g.Count()).First().Key
        };
        // Landscape pages that were portrait sizes turn on the page.
        var changes = new Dictionary<int, (double W, double H)>();
        // The goal is turned back to landscape for landscape pages, and differences of 1 point or
        // less are ignored. With a goal of 595×842, a page of 842×595 gets 842×595 as its goal and
        // is left unchanged.
        foreach (var (p, size) in sizes)
        {
            (double W, double H) goalForPage = keepOrientation && size.Width > size.Height
                ? (goal.H, goal.W) : goal;
            if (Math.Abs(size.Width - goalForPage.W) > 1 || Math.Abs(size.Height - goalForPage.H) > 1)
                changes[p] = goalForPage;
        }
        // Pages that already match within the tolerance are never resized; if none differ, the
        // file is not edited.
        if (changes.Count == 0)
        {
            ShowMessage(Loc.T("Org.AlreadySameSize"));
            return;
        }
        bool scale = content.SelectedIndex == 0;
        // The message shows the goal size rounded to whole millimetres, and the view goes to the
        // lowest changed page.
        await EditPagesAsync(tab, view,
            pdf => PageTools.Resize(pdf, changes, scale, out _),
            Loc.F("Org.Normalized", changes.Count,
                $"{goal.W / PointsPerMm:0} × {goal.H / PointsPerMm:0} mm"), changes.Keys.Min());
    }

    // ---------------- Shared ----------------

    private static ComboBox PositionChoice(int selected) =>
        FormDialog.Choice(
        [
            Loc.T("Org.HeaderLeft"), Loc.T("Org.HeaderCenter"), Loc.T("Org.HeaderRight"),
            Loc.T("Org.FooterLeft"), Loc.T("Org.FooterCenter"), Loc.T("Org.FooterRight")
        ], selected);

    /// <summary>
    /// Uses fixed sample values for [page] and [pages]; other tokens stay as written.
    /// </summary>
    private static string Example(string template) =>
        template.Replace("[page]", "1").Replace("[pages]", "8");

    private static ComboBox Scope(IReadOnlyList<int> pages) =>
        FormDialog.Scope(DescribePages(pages), pages.Count > 1);

    /// <summary>
    /// Scope index 1 means the given pages; any other choice means every page of the document.
    /// </summary>
    private static IReadOnlyList<int> Targets(PdfDocumentView view, IReadOnlyList<int> pages, ComboBox scope) =>
        scope.SelectedIndex == 1 ? pages : Enumerable.Range(0, view.PageCount).ToList();

    /// <summary>One mark per page and line, rendering each text once.</summary>
    private static List<PageMark> BuildMarks(PdfDocumentView view, IReadOnlyList<int> targets,
        IEnumerable<(MarkPosition At, string Text)> lines, double fontSize, double margin,
        Func<int, int> pageNumber, int? totalPages = null, MarkKind kind = MarkKind.HeaderFooter)
    {
        // The [date] token uses today's short date in the current culture, [file] uses the file
        // name without its extension, and [pages] uses totalPages when given, otherwise the page
        // count.
        string date = DateTime.Today.ToString("d", CultureInfo.CurrentCulture);
        string file = Path.GetFileNameWithoutExtension(view.FilePath);
        string pages = (totalPages ?? view.PageCount).ToString(CultureInfo.CurrentCulture);
        var cache = new Dictionary<string, (RasterImage Image, Size Size)>();
        var marks = new List<PageMark>();
        foreach (int page in targets)
            foreach (var (at, template) in lines)
            {
                // [file] is replaced last, so token-like text inside a file name stays literal.
                // Replacing [page] does not touch [pages], because its match needs the closing
                // bracket right after "page".
                string text = template
                    .Replace("[page]", pageNumber(page).ToString(CultureInfo.CurrentCulture))
                    .Replace("[pages]", pages).Replace("[date]", date).Replace("[file]", file);
                // A line without [page], such as a fixed header, renders once and its image is
                // shared by every page.
                if (!cache.TryGetValue(text, out var rendered))
                    cache[text] = rendered = PageMarkText.Render(text, fontSize, Colors.Black);
                marks.Add(new PageMark(page, rendered.Image, rendered.Size, at, margin, Kind: kind));
            }
        return marks;
    }

    // ---------------- Menu plumbing ----------------

    private async Task RunBusyAsync(Func<Task> work)
    {
        // A second click while a tool is still running is ignored without any message.
        if (_pageToolBusy)
            return;
        _pageToolBusy = true;
        // Any exception from the work is shown as a Pages.Failed message, and finally clears the
        // flag, so one failure does not block later page tools.
        try { await work(); }
        catch (Exception ex) { ShowMessage(Loc.F("Pages.Failed", ex.Message)); }
        finally { _pageToolBusy = false; }
    }

    private void OnPageToolClick(object? sender, RoutedEventArgs e)
    {
        // The button's Tag string is the command name passed on; senders without a string Tag do
        // nothing.
        if (sender is Control { Tag: string tag })
            RunPageCommandAsync(tag);
    }
}
