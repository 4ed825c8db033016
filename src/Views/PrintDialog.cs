/*
 * Shows a modal print window that gathers the printer, paper form, copies, duplex, page selection,
 * layout and content choices, and draws a live preview of one printed sheet. Nearly every
 * control's change handler ends in Refresh, which works out the selected pages again, checks them,
 * updates the summary and the Print button, and redraws the preview through DrawSheet. Printer
 * forms and paper details are fetched on background tasks and posted back to the UI thread, and
 * paper details are cached under a key built from printer, form and driver settings. The preview
 * PDF loads asynchronously, and thumbnails render under PdfiumDocument.Gate into a cache, while a
 * draw counter stops stale renders from being shown. Confirm fills Job and JobPaper and copies the
 * choices into static fields that seed the next dialog.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using PdfApp.Localization;

namespace PdfApp.Views;

/// <summary>
/// Print the way every desktop app asks for it: a real dialog with a printer
/// list, a paper preview that updates as you compose, and the handful of
/// options that are worth having. Nothing is printed until the user says so.
/// </summary>
internal sealed class PrintDialog : Window
{
    /// <summary>
    /// Stays null unless Confirm runs with a printer and a non-empty page list, so a caller can
    /// tell a confirmed dialog from a cancelled one after it closes.
    /// </summary>
    public PrintJob Job { get; private set; }
    /// <summary>
    /// The paper details cached for the chosen printer at the moment of confirming; null if they
    /// had not arrived yet.
    /// </summary>
    public PaperInfo JobPaper { get; private set; }

    /// <summary>
    /// These statics outlive the window and seed the next dialog in the same process; Confirm is
    /// the only method that writes them, so cancelling keeps the previous defaults.
    /// </summary>
    private static string _lastPrinter;
    private static PrintSizing _lastSizing = PrintSizing.Fit;
    private static double _lastScale = 100;
    private static int _lastPerSheet = 1;
    private static PrintOrientation _lastOrientation = PrintOrientation.Auto;
    private static bool _lastComments = true;
    private static bool _lastGray;
    private static bool _lastCollate = true;
    private static PrintDuplex _lastDuplex = PrintDuplex.Printer;
    /// <summary>
    /// The remembered form name for each printer. Unlike the other statics it is written as soon as
    /// the user picks a form, even if the dialog is later cancelled.
    /// </summary>
    private static readonly Dictionary<string, string> _lastMedia = new();

    private readonly PrintSource _source;
    private readonly ComboBox _printers, _media;
    private readonly Control _mediaRow;
    private readonly TextBlock _status;
    private readonly NumericUpDown _copies;
    private readonly CheckBox _collate;
    private readonly ComboBox _duplex;
    private readonly RadioButton _all, _current, _selected, _range;
    private readonly TextBox _rangeBox;
    private readonly ComboBox _subset;
    private readonly CheckBox _reverse;
    private readonly ComboBox _sizing, _perSheet, _orientation, _content;
    private readonly NumericUpDown _scale;
    private readonly CheckBox _gray;
    private readonly TextBlock _summary;
    private readonly Button _print;
    private readonly TextBlock _paperText, _sheetText;
    private readonly Border _paper;
    private readonly Canvas _sheetCanvas;
    private readonly Button _previousSheet, _nextSheet;
    /// <summary>
    /// DEVMODE bytes returned by the driver's properties window, one entry per printer name; they
    /// feed PaperKey and the final job.
    /// </summary>
    private readonly Dictionary<string, byte[]> _devModes = new();
    /// <summary>
    /// Paper details keyed by PaperKey, so each printer, form and DEVMODE combination is queried
    /// only once while the window is open.
    /// </summary>
    private readonly Dictionary<string, PaperInfo> _papers = new();
    /// <summary>
    /// Rendered thumbnails keyed by page, device-pixel width, comments flag and gray flag; a change
    /// to any of these needs a new render. DisposePreview disposes them.
    /// </summary>
    private readonly Dictionary<(int Page, int Width, bool Comments, bool Gray), WriteableBitmap> _thumbs = new();
    private PdfiumDocument _preview;
    /// <summary>
    /// Page sizes in the units PageSize reports; null until LoadDocumentAsync finishes.
    /// </summary>
    private List<(double Width, double Height)> _sizes;
    /// <summary>
    /// Zero-based index of the sheet in the preview; Refresh clamps it to the current sheet count.
    /// </summary>
    private int _sheet;
    /// <summary>
    /// Draw counter: each DrawSheet increments it and captures the new value, and a late thumbnail
    /// is shown only if the counter still matches. DisposePreview also increments it, so renders
    /// that finish after closing are never attached.
    /// </summary>
    private int _drawing;
    /// <summary>
    /// _ready is set once the preview document and page sizes are loaded. _loadingMedia mutes the
    /// form box's handler while LoadMedia fills it. _closed tells a document that finishes loading
    /// late to dispose itself.
    /// </summary>
    private bool _ready, _loadingMedia, _closed;

    public PrintDialog(PrintSource source, global::Avalonia.Media.FlowDirection flowDirection)
    {
        _source = source;
        Title = Loc.T("Cmd.Print");
        Width = 940;
        Height = 720;
        MinWidth = 800;
        MinHeight = 600;
        ShowInTaskbar = false;
        FontSize = 12;
        FlowDirection = flowDirection;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // — Printer
        IReadOnlyList<string> installed = Printers.Installed();
        _printers = new ComboBox { ItemsSource = installed, HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 28 };
        // Chooses the last used printer if it is still installed, then the system default if
        // installed, then the first listed; null when none exist. The handler is attached after
        // this, so the constructor calls LoadMedia itself at the end.
        _printers.SelectedItem = _lastPrinter is not null && installed.Contains(_lastPrinter)
            ? _lastPrinter
            : Printers.Default() is { } def && installed.Contains(def) ? def : installed.FirstOrDefault();
        _printers.SelectionChanged += (_, _) =>
        {
            LoadMedia();
        };
        DockPanel printerRow = new();
        Button properties = SmallButton(Loc.T("Print.Properties"));
        DockPanel.SetDock(properties, Dock.Right);
        properties.Margin = new(6, 0, 0, 0);
        properties.IsVisible = Printers.HasPropertiesWindow;
        properties.Click += (_, _) => EditProperties();
        printerRow.Children.Add(properties);
        printerRow.Children.Add(_printers);

        _media = new ComboBox { MinHeight = 26, MinWidth = 160 };
        _media.SelectionChanged += (_, _) =>
        {
            // Skips programmatic changes made while LoadMedia fills the list, so the remembered
            // form is not overwritten and LoadPaper is not run twice.
            if (_loadingMedia || _printers.SelectedItem is not string printer)
            {
                return;
            }
            if (_media.SelectedItem is string chosen)
            {
                _lastMedia[printer] = chosen;
            }
            LoadPaper();
        };
        _mediaRow = Labelled(Loc.T("Print.PaperSize"), _media);
        _mediaRow.IsVisible = false;

        _status = Muted(string.Empty);

        _copies = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 999,
            Value = 1,
            Increment = 1,
            FormatString = "0",
            Width = 110,
            MinHeight = 26,
            Height = 26
        };
        // Collating only matters for more than one copy. An empty box counts as one copy, and the
        // box starts at one, so collate starts disabled.
        _copies.ValueChanged += (_, _) => _collate.IsEnabled = (_copies.Value ?? 1) > 1;
        _collate = new CheckBox { Content = Loc.T("Print.Collate"), IsChecked = _lastCollate, IsEnabled = false };
        // The list order must match PrintDuplex values, because the enum is cast to an index here
        // and Confirm casts the index back. The sizing and orientation choices follow the same
        // rule.
        _duplex = Choice([Loc.T("Print.DuplexPrinter"), Loc.T("Print.OneSided"), Loc.T("Print.LongEdge"), Loc.T("Print.ShortEdge")], (int)_lastDuplex);

        Border printerSection = Section(Loc.T("Print.Printer"),
            printerRow,
            _status,
            _mediaRow,
            Row(Labelled(Loc.T("Print.Copies"), _copies), _collate),
            Labelled(Loc.T("Print.TwoSided"), _duplex));

        // — Pages
        _all = Radio("pages", Loc.F("Print.All", source.PageCount), true);
        _current = Radio("pages", Loc.F("Print.Current", source.CurrentPage + 1), false);
        // The Selected option can be chosen only when more than one page is selected.
        bool hasSelection = source.SelectedPages.Count > 1;
        _selected = Radio("pages", Loc.F("Print.Selected", source.SelectedPages.Count), false);
        _selected.IsEnabled = hasSelection;
        _range = Radio("pages", Loc.T("Print.Range"), false);
        _rangeBox = new TextBox
        {
            Width = 170,
            MinHeight = 26,
            Height = 26,
            Padding = new(6, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            PlaceholderText = Loc.T("Print.RangeHint"),
            Margin = new(6, 0, 0, 0)
        };
        // Typing in the range box implies the range option, so focusing it checks that radio.
        _rangeBox.GotFocus += (_, _) => _range.IsChecked = true;
        // Resetting to the first sheet is needed because any change to the page list can change
        // how many sheets there are.
        _rangeBox.TextChanged += (_, _) => Refresh(true);
        foreach (RadioButton r in new[] { _all, _current, _selected, _range })
        {
            r.IsCheckedChanged += (_, _) => Refresh(true);
        }
        _subset = Choice([Loc.T("Print.SubsetAll"), Loc.T("Print.SubsetOdd"), Loc.T("Print.SubsetEven")], 0);
        _subset.SelectionChanged += (_, _) => Refresh(true);
        _reverse = new CheckBox { Content = Loc.T("Print.Reverse") };
        _reverse.IsCheckedChanged += (_, _) => Refresh(true);
        Border pagesSection = Section(Loc.T("Print.Pages"),
            Row(_all, _current),
            _selected,
            Row(_range, _rangeBox),
            Row(Labelled(Loc.T("Print.Subset"), _subset), _reverse));

        // — Layout
        _sizing = Choice([Loc.T("Print.Fit"), Loc.T("Print.Shrink"), Loc.T("Cmd.ActualSize"), Loc.T("Print.CustomScale")], (int)_lastSizing);
        _scale = new NumericUpDown
        {
            Minimum = 10,
            Maximum = 400,
            Value = (decimal)_lastScale,
            Increment = 5,
            FormatString = "0",
            Width = 124,
            MinHeight = 26,
            Height = 26
        };
        // IndexOf returns -1 if the remembered value is not a choice any more; Math.Max then falls
        // back to the first choice.
        int perSheetIndex = Array.IndexOf(PrintLayout.PerSheetChoices, _lastPerSheet);
        _perSheet = Choice(PrintLayout.PerSheetChoices.Select(static n => n.ToString()).ToArray(), Math.Max(0, perSheetIndex));
        _orientation = Choice([Loc.T("Print.Auto"), Loc.T("Print.Portrait"), Loc.T("Print.Landscape")], (int)_lastOrientation);
        // Sizing, scale and orientation move pages within a sheet but don't change which pages
        // share a sheet, so the shown sheet is kept. Pages-per-sheet changes the sheet count and
        // resets it.
        _sizing.SelectionChanged += (_, _) => Refresh();
        _scale.ValueChanged += (_, _) => Refresh();
        _perSheet.SelectionChanged += (_, _) => Refresh(true);
        _orientation.SelectionChanged += (_, _) => Refresh();
        Border layoutSection = Section(Loc.T("Print.Layout"),
            Row(Labelled(Loc.T("Print.Size"), _sizing), _scale, Muted("%")),
            Row(Labelled(Loc.T("Print.PerSheet"), _perSheet), Labelled(Loc.T("Print.Orientation"), _orientation)));

        // — Content
        _content = Choice([
            Loc.T("Print.WithComments"),
            Loc.T("Print.DocumentOnly")
        ], _lastComments ? 0 : 1);
        _content.SelectionChanged += (_, _) => Refresh();
        _gray = new CheckBox { Content = Loc.T("Print.Gray"), IsChecked = _lastGray };
        _gray.IsCheckedChanged += (_, _) => Refresh();
        Border contentSection = Section(Loc.T("Print.Content"), Labelled(Loc.T("Print.What"), _content), _gray);

        _summary = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new(2, 2, 2, 0) };
        StackPanel left = new() { Spacing = 10, Margin = new(14, 12, 10, 12) };
        left.Children.Add(printerSection);
        left.Children.Add(pagesSection);
        left.Children.Add(layoutSection);
        left.Children.Add(contentSection);
        left.Children.Add(_summary);
        ScrollViewer scroll = new() { Content = left, Width = 430 };

        // — Paper preview
        _paperText = Muted(string.Empty);
        _paperText.HorizontalAlignment = HorizontalAlignment.Center;
        _sheetCanvas = new Canvas { ClipToBounds = true };
        // DrawSheet sets this border's size to the paper's aspect ratio, fitted to the stage; its
        // canvas holds the printable-area outline and the page cells.
        _paper = new Border { Background = Brushes.White, BoxShadow = BoxShadows.Parse("0 1 6 0 #40000000"), Child = _sheetCanvas };
        _paper.HorizontalAlignment = HorizontalAlignment.Center;
        _paper.VerticalAlignment = VerticalAlignment.Center;
        Panel stage = new() { Margin = new(16) };
        stage.Children.Add(_paper);
        // DrawSheet measures the stage, the paper's parent, so every resize fits the paper again.
        // This also gives a first draw once layout has a size.
        stage.SizeChanged += (_, _) => DrawSheet();
        _previousSheet = SmallButton("◀");
        _previousSheet.MinWidth = 36;
        // The buttons only move the index; Refresh clamps it and redraws.
        _previousSheet.Click += (_, _) => { _sheet--; Refresh(); };
        _nextSheet = SmallButton("▶");
        _nextSheet.MinWidth = 36;
        _nextSheet.Click += (_, _) => { _sheet++; Refresh(); };
        _sheetText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MinWidth = 110, TextAlignment = TextAlignment.Center };
        StackPanel sheetNav = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new(0, 0, 0, 10)
        };
        sheetNav.Children.Add(_previousSheet);
        sheetNav.Children.Add(_sheetText);
        sheetNav.Children.Add(_nextSheet);

        // The preview is a fixed picture, so it stays LTR in RTL layouts
        // while the strip underneath holds the localized text.
        DockPanel preview = new() { FlowDirection = global::Avalonia.Media.FlowDirection.LeftToRight };
        _paperText.FlowDirection = flowDirection;
        _sheetText.FlowDirection = flowDirection;
        _paperText.Margin = new(0, 10, 0, 0);
        DockPanel.SetDock(_paperText, Dock.Bottom);
        DockPanel.SetDock(sheetNav, Dock.Top);
        preview.Children.Add(_paperText);
        preview.Children.Add(sheetNav);
        preview.Children.Add(stage);
        Border previewHost = new()
        {
            Child = preview,
            Background = new SolidColorBrush(Color.FromRgb(228, 232, 233)),
            CornerRadius = new(6),
            Margin = new(4, 12, 14, 12)
        };

        _print = SmallButton(Loc.T("Cmd.Print"));
        _print.Classes.Add("accent");
        _print.IsDefault = true;
        _print.Click += (_, _) => Confirm();
        Button cancel = SmallButton(Loc.T("Dlg.Cancel"));
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close();
        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new(14, 0, 14, 12)
        };
        buttons.Children.Add(_print);
        buttons.Children.Add(cancel);

        Grid root = new()
        {
            ColumnDefinitions = new("Auto,*"),
            RowDefinitions = new("*,Auto")
        };
        root.Children.Add(scroll);
        Grid.SetColumn(previewHost, 1);
        root.Children.Add(previewHost);
        Grid.SetRow(buttons, 1);
        Grid.SetColumnSpan(buttons, 2);
        root.Children.Add(buttons);
        Content = root;

        // At startup the document is not ready yet, so Refresh leaves the loading text and hides
        // the paper. LoadMedia starts the printer queries, and LoadDocumentAsync runs unawaited
        // because it catches its own errors.
        _scale.IsEnabled = _sizing.SelectedIndex == (int)PrintSizing.Custom;
        _sheetText.Text = Loc.T("Print.Loading");
        Refresh();
        LoadMedia();
        _ = LoadDocumentAsync();
        // Closing also runs when the user cancels; DisposePreview frees the thumbnails and the
        // document.
        Closed += (_, _) => DisposePreview();
    }

    // — Selection interpretation ----------------------------------------------

    private List<int> SelectedPages()
    {
        // Returns zero-based indices in print order, or null only when the range text is invalid.
        // Duplicates in a range are kept.
        List<int> pages;
        if (_current.IsChecked == true)
        {
            pages = [_source.CurrentPage];
        }
        else if (_selected.IsChecked == true)
        {
            // Copied into a new list so the later Reverse doesn't reorder the source's selection.
            pages = [.. _source.SelectedPages];
        }
        else if (_range.IsChecked == true)
        {
            pages = ParseRange(_rangeBox.Text ?? string.Empty, _source.PageCount);
            if (pages is null)
            {
                return null;
            }
        }
        else
        {
            pages = Enumerable.Range(0, _source.PageCount).ToList();
        }
        if (_subset.SelectedIndex == 1)
        {
            // The subset is judged by one-based page number: index 0 is page 1, so "odd" keeps
            // even indices. For example, pages 1 to 4 (indices 0 to 3) with "odd" give [0, 2].
            pages = pages.Where(static p => p % 2 == 0).ToList();
        }
        else if (_subset.SelectedIndex == 2)
        {
            pages = pages.Where(static p => p % 2 == 1).ToList();
        }
        if (_reverse.IsChecked == true)
        {
            // Reversing comes after subsetting, so with reverse on, pages 1 to 4 with "odd" print
            // as [2, 0].
            pages.Reverse();
        }
        return pages;
    }

    /// <summary>"1-3,5" → zero-based pages.</summary>
    internal static List<int> ParseRange(string text, int pageCount)
    {
        // Persian and Arabic-Indic digits become ASCII digits, the Arabic comma and semicolon
        // become commas, and en and em dashes become hyphens, so localized input parses like
        // ASCII.
        string normalized = new(text.Select(static c => c switch
        {
            >= '0' and <= '9' => c,
            >= '۰' and <= '۹' => (char)('0' + (c - '۰')),   // Persian
            >= '٠' and <= '٩' => (char)('0' + (c - '٠')),   // Arabic-Indic
            ',' or '،' or ';' => ',',
            '-' or '–' or '—' => '-',
            _ => c
        }).ToArray());
        List<int> list = [];
        // Each comma-separated part is a single number or "a-b". Parts are kept in written order
        // and duplicates remain, so "1-3,5" with ten pages gives [0, 1, 2, 4].
        foreach (string part in normalized.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] bounds = part.Split('-', StringSplitOptions.TrimEntries);
            if (bounds.Length < 1 || bounds.Length > 2)
            {
                // Two or more hyphens, such as "1-2-3", make the whole range invalid.
                return null;
            }
            // A leading hyphen such as "-3" leaves the first bound empty, so parsing fails and the
            // whole text is rejected. Numbers too large for an int are also rejected here.
            if (!int.TryParse(bounds[0], out int first))
            {
                return null;
            }
            int last = first;
            if (bounds.Length == 2)
            {
                if (bounds[1].Length == 0)
                {
                    // An open end such as "3-" runs to the last page.
                    last = pageCount;
                }
                else if (!int.TryParse(bounds[1], out last))
                {
                    return null;
                }
            }
            // Any bound outside 1..pageCount invalidates the whole text rather than being clipped.
            if (first < 1 || last < 1 || first > pageCount || last > pageCount)
            {
                return null;
            }
            // Descending ranges are allowed: "4-2" adds indices [3, 2, 1]. Both bounds are in
            // range, so the loop always reaches last + step.
            int step = last >= first ? 1 : -1;
            for (int p = first; p != last + step; p += step)
            {
                list.Add(p - 1);
            }
        }
        // Blank or separator-only text gives an empty list, which is reported as null, the same as
        // invalid text.
        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// Math.Max guards against a SelectedIndex of -1. The casts to enums depend on each list's item
    /// order matching the enum values.
    /// </summary>
    private int PerSheet => PrintLayout.PerSheetChoices[Math.Max(0, _perSheet.SelectedIndex)];
    private PrintSizing Sizing => (PrintSizing)Math.Max(0, _sizing.SelectedIndex);
    private PrintOrientation SheetOrientation => (PrintOrientation)Math.Max(0, _orientation.SelectedIndex);
    private double CustomScale => (double)(_scale.Value ?? 100);
    private bool Comments => _content.SelectedIndex == 0;
    private bool Gray => _gray.IsChecked == true;

    // — Drawing ----------------------------------------------------------------

    private void Refresh(bool resetSheet = false)
    {
        // Returns early until the constructor has created these controls, so change events raised
        // while the window is still being built are ignored.
        if (_summary is null || _print is null || _sheetText is null)
        {
            return;
        }
        _scale.IsEnabled = Sizing == PrintSizing.Custom;
        List<int> pages = SelectedPages();
        bool printerOk = _printers.SelectedItem is not null;
        bool valid = pages is { Count: > 0 } && printerOk;
        int sheets = pages is { Count: > 0 } ? PrintLayout.Sheets(pages, PerSheet).Count : 0;
        // When more than one problem applies, the first one in the order checked is shown. An
        // empty list is possible, for example when the current page is page 2 and the subset is
        // "odd".
        _summary.Text = !printerOk ? Loc.T("Print.NoPrinter")
            : pages is null ? Loc.F("Print.BadRange", _source.PageCount)
            : pages.Count == 0 ? Loc.T("Print.NoPages")
            : Loc.F("Print.Sheets", pages.Count, sheets) + " " + Loc.T(Comments ? "Print.WithAnnotations" : "Print.WithoutAnnotations");
        if (valid)
        {
            // Clearing the local value lets the theme's colour apply again instead of pinning a
            // fixed one.
            _summary.ClearValue(TextBlock.ForegroundProperty);
        }
        else
        {
            _summary.Foreground = new SolidColorBrush(Color.FromRgb(196, 43, 28));
        }
        _print.IsEnabled = valid;
        if (resetSheet)
        {
            _sheet = 0;
        }
        // With no sheets, the upper bound becomes 0, so the index settles at 0 and both arrows are
        // disabled.
        _sheet = Math.Clamp(_sheet, 0, Math.Max(0, sheets - 1));
        _previousSheet.IsEnabled = _sheet > 0;
        _nextSheet.IsEnabled = _sheet < sheets - 1;
        if (_ready)
        {
            // Waits until the document is ready, so the loading text set in the constructor stays
            // until then.
            _sheetText.Text = sheets > 0 ? Loc.F("Print.SheetOf", _sheet + 1, sheets) : string.Empty;
        }
        DrawSheet();
    }

    // — Printer preferences ----------------------------------------------------

    /// <summary>Forms the printer advertises.</summary>
    private void LoadMedia()
    {
        // On platforms with a driver properties window, forms are not listed: the paper comes from
        // the DEVMODE, the form row stays hidden and ChosenMedia is null.
        if (Printers.HasPropertiesWindow || _printers.SelectedItem is not string printer)
        {
            LoadPaper();
            return;
        }
        _status.Text = Loc.T("Print.Checking");
        Task.Run(() =>
        {
            try
            {
                IReadOnlyList<string> names = Printers.PaperSizes(printer, out string standard);
                return (Names: names, Standard: standard);
            }
            catch (Exception)
            {
                // A failed query is treated like a printer without forms, which hides the form
                // row.
                return (Names: (IReadOnlyList<string>)[], Standard: (string)null);
            }
        }).ContinueWith(task => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Drops the result if the user switched printers while the query ran.
            if (!Equals(_printers.SelectedItem, printer))
            {
                return;
            }
            (IReadOnlyList<string> names, string standard) = task.Result;
            _loadingMedia = true;
            _media.ItemsSource = names;
            // Prefers the form remembered for this printer, then the printer's standard form, then
            // the first one listed.
            _media.SelectedItem = _lastMedia.TryGetValue(printer, out string remembered) && names.Contains(remembered)
                ? remembered
                : standard is not null && names.Contains(standard) ? standard : names.FirstOrDefault();
            _loadingMedia = false;
            _mediaRow.IsVisible = names.Count > 0;
            LoadPaper();
        }));
    }

    /// <summary>
    /// Only a form from a visible, in-use form row counts; otherwise the paper query and the job
    /// get null.
    /// </summary>
    private string ChosenMedia =>
        Printers.HasPropertiesWindow || !_mediaRow.IsVisible ? null : _media.SelectedItem as string;

    private void LoadPaper()
    {
        if (_printers.SelectedItem is not string printer)
        {
            Refresh();
            return;
        }
        // The key is computed now, on the UI thread, together with the DEVMODE and form passed to
        // the query. A late result is stored under the settings it was asked for, while ShowPaper
        // reads whatever printer is selected by then.
        string key = PaperKey(printer);
        if (_papers.ContainsKey(key))
        {
            ShowPaper();
            return;
        }
        _status.Text = Loc.T("Print.Checking");
        _devModes.TryGetValue(printer, out byte[] devMode);
        string media = ChosenMedia;
        _ = Task.Run(() =>
        {
            try
            {
                return Printers.Paper(printer, devMode, media);
            }
            catch (Exception)
            {
                // Failures are not cached, so the next LoadPaper with the same key queries again;
                // meanwhile ShowPaper shows an unknown status.
                return null;
            }
        }).ContinueWith(task => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (task.Result is not null)
            {
                _papers[key] = task.Result;
            }
            ShowPaper();
        }));
    }

    /// <summary>
    /// The DEVMODE is folded in as a Base64 SHA-1 hash, so edits made in the properties window
    /// produce a new key and fresh paper details. Without a DEVMODE the key ends in an empty part,
    /// as in "P|A4|".
    /// </summary>
    private string PaperKey(string printer) =>
        printer + "|" + ChosenMedia + "|" + (_devModes.TryGetValue(printer, out byte[] mode)
            ? Convert.ToBase64String(System.Security.Cryptography.SHA1.HashData(mode))
            : "");

    private PaperInfo CurrentPaper =>
        _printers.SelectedItem is string printer && _papers.TryGetValue(PaperKey(printer), out PaperInfo paper) ? paper : null;

    private void ShowPaper()
    {
        PaperInfo paper = CurrentPaper;
        if (paper is null)
        {
            _status.Text = Loc.F("Print.Status", Loc.T("Print.StatusUnknown"));
            _paperText.Text = string.Empty;
            _duplex.IsEnabled = false;
        }
        else
        {
            // The status holds a localization key, optionally followed by "|" and a waiting-job
            // count; a missing or unparsable count counts as zero.
            string[] parts = paper.Status.Split('|');
            int waiting = parts.Length > 1 && int.TryParse(parts[1], out int n) ? n : 0;
            _status.Text = Loc.F("Print.Status", Loc.T(parts[0])) + (waiting > 0 ? "  ·  " + Loc.F("Print.Waiting", waiting) : "");
            // The factor 0.254 turns hundredths of an inch into millimetres, so 850 × 1100 shows
            // as 216 × 279 mm. The invariant culture keeps the number format stable.
            _paperText.Text = Loc.F("Print.Paper", paper.Name,
                string.Create(CultureInfo.InvariantCulture, $"{paper.Width * 0.254:0} × {paper.Height * 0.254:0} mm"));
            _duplex.IsEnabled = paper.CanDuplex;
        }
        Refresh();
    }

    /// <summary>The driver's own page, with the DEVMODE it returns — what the user
    /// set there is what the next print uses.</summary>
    private void EditProperties()
    {
        if (_printers.SelectedItem is not string printer)
        {
            return;
        }
        // The properties window is Windows-only, so other platforms return without doing anything.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        nint owner = TryGetPlatformHandle()?.Handle ?? nint.Zero;
        _devModes.TryGetValue(printer, out byte[] current);
        // Passes the DEVMODE saved earlier so the driver opens with the user's previous edits; a
        // null result leaves the settings as they were.
        byte[] edited = PdfPrinter.EditPrinterProperties(owner, printer, current);
        if (edited is not null)
        {
            _devModes[printer] = edited;
            // The new DEVMODE changes PaperKey, so this fetches paper details for the edited
            // settings.
            LoadPaper();
        }
    }

    // — Document loading ------------------------------------------------------

    private async Task LoadDocumentAsync()
    {
        PdfiumDocument document = null;
        try
        {
            byte[] pdf = await _source.Pdf;
            (PdfiumDocument Document, List<(double Width, double Height)> Sizes) loaded = await Task.Run(() =>
            {
                // The document is opened and every page size read under the shared Gate lock, away
                // from the UI thread.
                lock (PdfiumDocument.Gate)
                {
                    PdfiumDocument d = new(pdf);
                    var pageSizes = Enumerable.Range(0, d.PageCount).Select(d.PageSize).ToList();
                    return (d, pageSizes);
                }
            });
            document = loaded.Document;
            // If the window closed during loading, DisposePreview found nothing to free, so this
            // document is disposed here under the lock.
            if (_closed)
            {
                lock (PdfiumDocument.Gate)
                {
                    document.Dispose();
                }
                return;
            }
            _preview = document;
            _sizes = loaded.Sizes;
            _ready = true;
            Refresh();
        }
        catch (Exception ex)
        {
            // Errors from fetching or opening the PDF end up as a message in the sheet label, and
            // the preview stays hidden.
            _sheetText.Text = Loc.F("Print.PreviewFailed", ex.Message);
        }
    }

    private void DisposePreview()
    {
        _closed = true;
        // Incrementing the counter stops thumbnail callbacks that are still pending from attaching
        // bitmaps to a window that is closing.
        _drawing++;
        foreach (WriteableBitmap thumb in _thumbs.Values)
        {
            thumb.Dispose();
        }
        _thumbs.Clear();
        PdfiumDocument document = _preview;
        // Clearing the field makes render tasks that haven't started skip their work, because they
        // compare their captured document to this field.
        _preview = null;
        if (document is not null)
        {
            // Disposal waits for the Gate lock on a worker thread, so closing doesn't block while
            // a render is in progress.
            _ = Task.Run(() =>
            {
                lock (PdfiumDocument.Gate)
                {
                    document.Dispose();
                }
            });
        }
    }

    /// <summary>
    /// Returns a fixed 612 × 792 until page sizes are loaded, or for an index beyond the list.
    /// </summary>
    private (double Width, double Height) PageSize(int page) =>
        _sizes is not null && page < _sizes.Count ? _sizes[page] : (612, 792);

    private void DrawSheet()
    {
        if (_sheetCanvas is null || _paper.Parent is not Panel host)
        {
            return;
        }
        // The counter value taken here identifies this draw; thumbnails that arrive later are
        // shown only if no newer draw has started.
        int drawing = ++_drawing;
        _sheetCanvas.Children.Clear();
        PaperInfo paper = CurrentPaper;
        List<int> pages = SelectedPages();
        if (paper is null || pages is null || pages.Count <= 0 || !_ready)
        {
            _paper.IsVisible = false;
            return;
        }
        List<int[]> sheets = PrintLayout.Sheets(pages, PerSheet);
        int[] onSheet = sheets[Math.Clamp(_sheet, 0, sheets.Count - 1)];
        // The sheet's orientation is decided from the first page placed on it.
        bool landscape = PrintLayout.Landscape(SheetOrientation, PerSheet, PageSize(onSheet[0]));
        (double width, double height) = landscape ? (paper.Height, paper.Width) : (paper.Width, paper.Height);
        // In landscape the paper's width and height swap, and the printable box is rotated into
        // the new frame. Paper 850 × 1100 with printable (25, 25, 800, 1050) becomes (1100 − 25 −
        // 1050, 25, 1050, 800), that is (25, 25, 1050, 800).
        Box printable = landscape
            ? new Box(paper.Height - paper.Printable.Y - paper.Printable.Height, paper.Printable.X, paper.Printable.Height, paper.Printable.Width)
            : paper.Printable;
        Size outer = host.Bounds.Size;
        // A host under 20 units has not been laid out yet; its SizeChanged handler draws again
        // once it has a size.
        if (outer.Width < 20 || outer.Height < 20)
        {
            return;
        }
        // One factor for both axes keeps the paper's proportions while fitting it inside the host.
        double scale = Math.Min(outer.Width / width, outer.Height / height);
        _paper.Width = width * scale;
        _paper.Height = height * scale;
        _paper.IsVisible = true;
        // A dashed outline marks the printable area the driver reports.
        _sheetCanvas.Children.Add(Placed(new global::Avalonia.Controls.Shapes.Rectangle
        {
            Stroke = new SolidColorBrush(Color.FromArgb(112, 192, 64, 64)),
            StrokeThickness = 1,
            StrokeDashArray = [3, 3]
        }, printable, scale));

        var cells = PrintLayout.Place(onSheet, PageSize, printable, landscape, PerSheet, Sizing, CustomScale, false);
        double renderScale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        bool comments = Comments;
        bool gray = Gray;
        foreach ((int page, Box box) in cells)
        {
            Image image = new() { Stretch = Stretch.Fill };
            Border frame = new()
            {
                Child = image,
                BorderBrush = new SolidColorBrush(Color.FromArgb(80, 0, 0, 0)),
                BorderThickness = new(0.5)
            };
            _sheetCanvas.Children.Add(Placed(frame, box, scale));
            // Thumbnails are rendered at device pixels for sharp output. A 400-wide box at scale
            // 0.5 on a display scaling of 2 needs 400 pixels, and never fewer than 8.
            int pixelWidth = Math.Max(8, (int)Math.Ceiling(box.Width * scale * renderScale));
            var key = (page, pixelWidth, comments, gray);
            if (_thumbs.TryGetValue(key, out WriteableBitmap hit))
            {
                image.Source = hit;
            }
            else
            {
                _ = RenderThumbAsync(page, pixelWidth, comments, gray).ContinueWith(task => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (task.IsCompletedSuccessfully && task.Result is { } raw)
                    {
                        // Finished bitmaps are cached even when this draw is stale, so a later
                        // draw can reuse them.
                        WriteableBitmap bmp = ToBitmap(raw);
                        _thumbs[key] = bmp;
                        if (drawing == _drawing)
                        {
                            image.Source = bmp;
                        }
                    }
                }));
            }
        }
    }

    /// <summary>
    /// Turns a box in paper units into canvas position and size; a size below one unit is raised to
    /// one so tiny cells stay visible.
    /// </summary>
    private static Control Placed(Control control, Box box, double scale)
    {
        Canvas.SetLeft(control, box.X * scale);
        Canvas.SetTop(control, box.Y * scale);
        control.Width = Math.Max(1, box.Width * scale);
        control.Height = Math.Max(1, box.Height * scale);
        return control;
    }

    private Task<(int Width, int Height, byte[] Pixels)?> RenderThumbAsync(int page, int pixelWidth, bool comments, bool gray)
    {
        // The document is captured on the UI thread. The task checks it again under the lock, so a
        // render after DisposePreview or a reload returns null instead of touching a disposed
        // document.
        PdfiumDocument document = _preview;
        (double widthPt, _) = PageSize(page);
        return Task.Run(() =>
        {
            lock (PdfiumDocument.Gate)
            {
                if (document is null || !ReferenceEquals(document, _preview))
                {
                    return ((int, int, byte[])?)null;
                }
                // The factor maps the page width in points onto the target pixels, capped at 4. A
                // 400-pixel cell of a 612-wide page renders at about 0.65.
                double dpi = Math.Min(pixelWidth / widthPt, 4);
                (int width, int height, byte[] pixels) = document.Render(page, dpi, true, comments);
                // The returned pixels pass through Printers.Blend before use, with the gray flag
                // passed in, so the preview gets the same treatment as the gray option in the job.
                Printers.Blend(pixels, gray);
                return ((int, int, byte[])?)(width, height, pixels);
            }
        });
    }

    internal static WriteableBitmap ToBitmap((int Width, int Height, byte[] Pixels) raw)
    {
        WriteableBitmap bitmap = new(new PixelSize(raw.Width, raw.Height), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Opaque);
        using ILockedFramebuffer framebuffer = bitmap.Lock();
        // Rows are copied one at a time because the framebuffer's RowBytes can be larger than the
        // tightly packed Width × 4 bytes of the source rows.
        for (int row = 0; row < raw.Height; row++)
        {
            Marshal.Copy(raw.Pixels, row * raw.Width * 4, framebuffer.Address + row * framebuffer.RowBytes, raw.Width * 4);
        }
        // The caller owns the bitmap; in DrawSheet it goes into the thumbnail cache, which
        // DisposePreview disposes.
        return bitmap;
    }

    private void Confirm()
    {
        if (_printers.SelectedItem is not string printer)
        {
            return;
        }
        List<int> pages = SelectedPages();
        if (pages is null || pages.Count <= 0)
        {
            return;
        }
        _devModes.TryGetValue(printer, out byte[] mode);
        Job = new PrintJob(
            printer,
            mode,
            pages,
            (short)Math.Clamp((int)(_copies.Value ?? 1), 1, 999),
            _collate.IsChecked == true,
            (PrintDuplex)Math.Max(0, _duplex.SelectedIndex),
            Sizing,
            CustomScale,
            PerSheet,
            SheetOrientation,
            Gray,
            Comments,
            _source.DocumentName,
            ChosenMedia);
        // Settings are remembered only when a job is produced, so cancelling keeps the previous
        // defaults for the next dialog.
        JobPaper = CurrentPaper;
        _lastPrinter = printer;
        _lastSizing = Sizing;
        _lastScale = CustomScale;
        _lastPerSheet = PerSheet;
        _lastOrientation = SheetOrientation;
        _lastComments = Comments;
        _lastGray = Gray;
        _lastCollate = _collate.IsChecked == true;
        // Read back from the job so it stores the same clamped index the job uses.
        _lastDuplex = Job.Duplex;
        Close();
    }

    // — Widgets ---------------------------------------------------------------

    private static Border Section(string title, params Control[] children)
    {
        // Puts a semibold title above the given controls, in a rounded, lightly bordered box.
        StackPanel inner = new() { Spacing = 7 };
        inner.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, FontSize = 12.5 });
        foreach (Control child in children)
        {
            inner.Children.Add(child);
        }
        return new Border
        {
            Child = inner,
            Padding = new(12, 9),
            CornerRadius = new(6),
            BorderThickness = new(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(48, 128, 128, 128))
        };
    }

    private static StackPanel Row(params Control[] children)
    {
        // Each child's vertical alignment is changed in place, which overrides any alignment it
        // had.
        StackPanel p = new() { Orientation = Orientation.Horizontal, Spacing = 12 };
        foreach (Control c in children)
        {
            c.VerticalAlignment = VerticalAlignment.Center;
            p.Children.Add(c);
        }
        return p;
    }

    private static StackPanel Labelled(string label, Control control)
    {
        // Puts the label before the control on one centred line.
        StackPanel p = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        p.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        control.VerticalAlignment = VerticalAlignment.Center;
        p.Children.Add(control);
        return p;
    }

    /// <summary>
    /// Produces the smaller, faded, wrapping text used for status and hint lines.
    /// </summary>
    private static TextBlock Muted(string text) =>
        new() { Text = text, FontSize = 11.5, Opacity = 0.75, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Out-of-range remembered indexes are clamped into the list. The list needs at least one item,
    /// because Math.Clamp throws when the upper bound is -1.
    /// </summary>
    private static ComboBox Choice(string[] items, int selected) => new()
    {
        ItemsSource = items,
        SelectedIndex = Math.Clamp(selected, 0, items.Length - 1),
        MinHeight = 26,
        MinWidth = 90
    };

    /// <summary>
    /// Radios that share a group name uncheck each other, so exactly one page option stays
    /// selected.
    /// </summary>
    private static RadioButton Radio(string group, string text, bool isChecked) => new()
    {
        GroupName = group,
        Content = text,
        IsChecked = isChecked,
        MinHeight = 24,
        VerticalContentAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Builds the compact button used for the dialog actions and the sheet arrows.
    /// </summary>
    private static Button SmallButton(string text) => new()
    {
        Content = text,
        FontSize = 12,
        MinWidth = 72,
        MinHeight = 26,
        Padding = new(12, 3),
        HorizontalContentAlignment = HorizontalAlignment.Center,
        VerticalContentAlignment = VerticalAlignment.Center
    };
}
