/*
 * Provides the commands behind the document window's page, security, search, settings and signing
 * dialogs, each working on the active tab's document view. Each command first reads CurrentView,
 * and most also need the selected TabItem; with none it returns silently. It then builds a
 * FormDialog or a hand-made Window, awaits the user's answer, and on acceptance either hands a PDF
 * transform to EditPagesAsync together with the current page, or changes state on the view or in
 * Settings. The dialogs' controls stay live after they close, so values are read from them only
 * after the awaited dialog returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using static PdfApp.Localization.Loc;

namespace PdfApp.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Wraps an async command in a parameterless Action that routes it through RunFromBackstage;
    /// the command does not start until the returned Action is invoked.
    /// </summary>
    private Action FromBackstage(Func<Task> command)
    {
        return () => RunFromBackstage(command);
    }

    /// <summary>
    /// Enables the number box only while the selection index is below 2, so the first two choices
    /// use the number and later ones do not; it reacts to changes only, so the caller must set the
    /// initial enabled state.
    /// </summary>
    private static void LinkPlacement(ComboBox where, NumericUpDown number)
    {
        where.SelectionChanged += (_, _) => number.IsEnabled = where.SelectedIndex < 2;
    }

    /// <summary>
    /// Builds a button that saves a copy of the active document to the given path; with no document
    /// open the click does nothing.
    /// </summary>
    private Button SaveCopyButton(string label, string path)
    {
        var button = new Button { Content = label };

        button.Click += async (_, _) =>
                        {
                            // The view is read at click time, not when the button is built, so the
                            // button follows whichever tab is active when pressed.
                            var view = CurrentView;

                            if (view == null)
                            {
                                return;
                            }

                            await SaveCopyAsync(view, path);
                        };

        return button;
    }

    [RelayCommand]
    private async Task ResizePagesAsync()
    {
        var view = CurrentView;

        if (view == null || Tabs.SelectedItem is not TabItem tab)
        {
            return;
        }

        var dialog = new FormDialog(T("Page.Resize"), T("Dlg.OK"), FlowDirection);

        var all  = dialog.Add(string.Empty, new RadioButton { Content = T("Opt.AllPages"), GroupName = "pages", IsChecked = true });
        var list = dialog.Add(string.Empty, new RadioButton { Content = T("Opt.PageList"), GroupName = "pages" });
        _        = dialog.Add(string.Empty, new RadioButton { Content = T("Opt.CurrentPage"), GroupName = "pages" });

        // The box shows the current page as a 1-based number and is parsed only when the page-list
        // option is chosen.
        var box = dialog.Add(string.Empty, new TextBox { Text = (view.CurrentPage + 1).ToString() });

        // The size list is laid out as index 0 for the current size, 1 to N for PaperSizes in
        // order, and the last index for custom, so preset index k maps to PaperSizes[k - 1].
        var names = new List<string> { T("Paper.Current") };
        names.AddRange(PaperSizes.Select(p => $"{p.Key} ({p.W:0.#} × {p.H:0.#} mm)"));
        names.Add(T("Paper.Custom"));

        // The current page's size in points seeds the width and height fields, which become the
        // target when "current" stays selected.
        var (pageWidth, pageHeight) = view.PageSizePoints(view.CurrentPage);

        var size        = dialog.Add($"{T("Page.Size")}:", new ComboBox { ItemsSource = names, SelectedIndex = 0 });
        var width       = dialog.Add($"{T("Print.Width")}:", new NumericUpDown { Value = (decimal)pageWidth, Minimum = 1 });
        var height      = dialog.Add($"{T("Print.Height")}:", new NumericUpDown { Value = (decimal)pageHeight, Minimum = 1 });
        var orientation = dialog.Add($"{T("Page.Orientation")}:",
                                     new ComboBox
                                     {
                                         ItemsSource   = new[] { T("Page.Auto"), T("Page.Portrait"), T("Page.Landscape") },
                                         SelectedIndex = 0
                                     });

        // Keeps the fields consistent with the size choice: width and height are editable only for
        // custom, orientation is disabled for the current size, and picking a preset overwrites
        // the fields with its millimetre size times PointsPerMm.
        void Sync()
        {
            var custom = size.SelectedIndex == names.Count - 1;

            width.IsEnabled = height.IsEnabled = custom;

            orientation.IsEnabled = size.SelectedIndex != 0;

            if (size.SelectedIndex >= 1 && !custom)
            {
                width.Value  = (decimal)(PaperSizes[size.SelectedIndex - 1].W * PointsPerMm);
                height.Value = (decimal)(PaperSizes[size.SelectedIndex - 1].H * PointsPerMm);
            }
        }

        size.SelectionChanged += (_, _) => Sync();
        // Runs once before showing so the initial state matches index 0, with width, height and
        // orientation all disabled.
        Sync();

        if (!await dialog.ShowAsync(this))
        {
            return;
        }

        // All pages gives indexes 0 to PageCount - 1. The list option parses the text box against
        // PageCount. Otherwise only the current page is used.
        List<int> pages = all.IsChecked == true
                              ? Enumerable.Range(0, view.PageCount).ToList()
                              : list.IsChecked == true
                                ? PrintDialog.ParseRange(box.Text ?? string.Empty, view.PageCount)
                                : [view.CurrentPage];

        var choice = orientation.SelectedIndex;

        // A cleared numeric field reads as null here and becomes 0.
        var w = (double)(width.Value ?? 0);
        var h = (double)(height.Value ?? 0);

        // Maps each page index to its target size. For index 0 every page gets the fixed width and
        // height; otherwise the two sides are sorted and placed by orientation. For example, w 842
        // and h 595 with Auto gives (842, 595) for a 600 by 400 page and (595, 842) for a 400 by
        // 600 page. ToDictionary throws on a repeated page index, so the page list must hold each
        // page once.
        var sizes = pages.ToDictionary(p => p,
                                       p =>
                                       {
                                           (var sw, var sh) = view.PageSizePoints(p);

                                           var landscape = choice switch
                                                           {
                                                               1 => false,
                                                               2 => true,
                                                               _ => size.SelectedIndex == 0 ? w > h : sw > sh
                                                           };

                                           if (size.SelectedIndex == 0)
                                           {
                                               return (w, h);
                                           }

                                           var shorter = Math.Min(w, h);
                                           var longer = Math.Max(w, h);

                                           return landscape ? (longer, shorter) : (shorter, longer);
                                       });

        // Groups pages by target size so PageTools.Resize runs once per distinct size. Each call's
        // result feeds the next, and the true flag is the same argument UnifyPageSizesAsync fills
        // from its scale-content checkbox.
        await EditPagesAsync(tab, view, pdf =>
                     {
                         foreach (var group in sizes.GroupBy(s => s.Value))
                         {
                             pdf = PageTools.Resize(pdf,
                                                    group.Select(g => g.Key).ToList(),
                                                    group.Key.Item1,
                                                    group.Key.Item2,
                                                    true);
                         }

                         return pdf;
                     }, "", view.CurrentPage);

        ShowMessage(T("Page.Resized"));
    }

    [RelayCommand]
    private async Task UnifyPageSizesAsync()
    {
        var view = CurrentView;

        if (view == null || view.PageCount == 0 || Tabs.SelectedItem is not TabItem tab)
        {
            return;
        }

        var dialog = new FormDialog(T("Page.Unify"), T("Dlg.OK"), FlowDirection);

        var keep = dialog.Add(string.Empty, new CheckBox { Content = T("Page.KeepOrientation"), IsChecked = true, FontSize = 12 });
        var fit  = dialog.Add(string.Empty, new CheckBox { Content = T("Page.ScaleContent"), IsChecked = true, FontSize = 12 });

        if (!await dialog.ShowAsync(this))
        {
            return;
        }

        var keepOrientation = keep.IsChecked == true;
        var scale           = fit.IsChecked == true;

        // Sizes are rounded to whole points and, when orientation is kept, normalised to portrait
        // before grouping. For example, pages 612x792, 792x612 and 595x842 give (612, 792) twice
        // and win. On a tie the stable sort keeps the group seen first, which is the earliest
        // page's size.
        var target = Enumerable.Range(0, view.PageCount)
                               .Select(p => view.PageSizePoints(p))
                               .Select(s => keepOrientation
                                                ? (Math.Round(Math.Min(s.Item1, s.Item2)), Math.Round(Math.Max(s.Item1, s.Item2)))
                                                : (Math.Round(s.Item1), Math.Round(s.Item2)))
                               .GroupBy(s => s)
                               .OrderByDescending(g => g.Count())
                               .First()
                               .Key;

        var changes = new Dictionary<int, (double, double)>();

        for (var p = 0; p < view.PageCount; p++)
        {
            var (pw, ph) = view.PageSizePoints(p);

            // When orientation is kept, a landscape page gets the target with sides swapped; a
            // square page counts as portrait. With target (612, 792), a 792x612 page wants (792,
            // 612).
            var wanted = keepOrientation && pw > ph ? (target.Item2, target.Item1) : target;

            // Comparing rounded sizes leaves pages within a fraction of a point of the target
            // alone. Only differing pages enter the change map, and if none differ the edit runs
            // with nothing to resize.
            if (Math.Round(pw) != wanted.Item1 || Math.Round(ph) != wanted.Item2)
            {
                changes[p] = wanted;
            }
        }

        await EditPagesAsync(tab, view, pdf =>
                     {
                         foreach (var group in changes.GroupBy(c => c.Value))
                         {
                             pdf = PageTools.Resize(pdf,
                                                    group.Select(g => g.Key).ToList(),
                                                    group.Key.Item1,
                                                    group.Key.Item2,
                                                    scale);
                         }

                         return pdf;
                     }, "", view.CurrentPage);

        ShowMessage(T("Page.Resized"));
    }

    [RelayCommand]
    private async Task BackgroundPagesAsync()
    {
        var view = CurrentView;

        if (view == null || Tabs.SelectedItem is not TabItem tab)
        {
            return;
        }

        var dialog = new FormDialog(T("Page.Background"), T("Dlg.OK"), FlowDirection);

        var tone     = dialog.Add($"{T("Page.BackgroundPick")}:", new TextBox { Text = "#FFFCF0" });
        var strength = dialog.Add("%", new NumericUpDown { Value = 25, Minimum = 1, Maximum = 100 });

        if (!await dialog.ShowAsync(this))
        {
            return;
        }

        // An unparsable colour shows the field's label as the message and stops before any edit is
        // made.
        if (!Color.TryParse((tone.Text ?? string.Empty).Trim(), out var color))
        {
            ShowMessage(T("Page.BackgroundPick"));
            return;
        }

        // The tint always applies to every page; this dialog has no page choice.
        IReadOnlyList<int> targets = Enumerable.Range(0, view.PageCount).ToList();

        // Strength is a percentage turned into a 0.01 to 1 blend factor, and a cleared field falls
        // back to 25 percent.
        var amount = (double)(strength.Value ?? 25) / 100;

        // Moves each channel toward 255 by the factor: 255 - (255 - c) * amount. For example,
        // channel 128 at 25 percent gives 255 - 127 * 0.25 = 223.25, which rounds to 223. At 100
        // percent the colour is unchanged. Math.Round rounds exact halves to the even neighbour.
        byte Mix(byte c) => (byte)Math.Round(255d - (255 - c) * amount);

        var tint = Color.FromRgb(Mix(color.R), Mix(color.G), Mix(color.B));

        await EditPagesAsync(tab, view, pdf => PageTools.Background(pdf, targets, tint), "", view.CurrentPage);

        ShowMessage(T("Page.Done"));
    }

    [RelayCommand]
    private async Task AddPageNumbersAsync()
    {
        var view = CurrentView;

        if (view == null || Tabs.SelectedItem is not TabItem tab)
        {
            return;
        }

        var dialog = new FormDialog(T("Mark.Bates"), T("Dlg.OK"), FlowDirection);

        var prefix  = dialog.Add($"{T("Mark.Prefix")}:", new TextBox());
        var digits  = dialog.Add($"{T("Mark.Digits")}:", new NumericUpDown { Value = 6, Minimum = 1, Maximum = 12 });
        var suffix  = dialog.Add($"{T("Mark.Suffix")}:", new TextBox());
        var example = dialog.Add($"{T("Mark.Example")}:", new TextBlock());

        // PageArrangement and MarkStyleEditor return their container controls and hand back the
        // inner controls through out parameters. Those controls are read after the dialog closes.
        _ = dialog.Add(string.Empty, PageArrangement(out var position, out var margin, out var start, out var skipTitle));
        _ = dialog.Add($"{T("Mark.Style")}:", MarkStyleEditor(10, out var style, false));

        // Builds a label by padding the invariant-culture number to the digit count, so prefix
        // "ABC", 6 digits and 42 give "ABC000042". PadLeft never truncates, so a number longer
        // than the digit count keeps all its digits.
        string Format(long n)
        {
            return (prefix.Text ?? string.Empty) +
                   n.ToString(CultureInfo.InvariantCulture).PadLeft((int)(digits.Value ?? 6M), '0') +
                   (suffix.Text ?? string.Empty);
        }

        // The example always shows the label for the start number and is refreshed by each of the
        // four handlers below. The direct call fills it before the dialog opens.
        void ShowExample()
        {
            example.Text = Format((long)(start.Value ?? 1M));
        }

        prefix.TextChanged  += (_, _) => ShowExample();
        suffix.TextChanged  += (_, _) => ShowExample();
        digits.ValueChanged += (_, _) => ShowExample();
        start.ValueChanged  += (_, _) => ShowExample();

        ShowExample();

        if (!await dialog.ShowAsync(this))
        {
            return;
        }

        // Skipping the title leaves page 0 unmarked and starts at index 1. Math.Max keeps the
        // count non-negative, because Enumerable.Range throws on a negative count, which an empty
        // document with skip 1 would otherwise produce.
        var skip  = skipTitle.IsChecked == true ? 1 : 0;
        var pages = Enumerable.Range(skip, Math.Max(0, view.PageCount - skip)).ToList();

        // Numbers follow position in the page list, not the page index, so with the title skipped,
        // page index 1 gets the start number and page 2 the next.
        var first = (long)(start.Value ?? 1M);
        var size  = style.Size;
        var color = style.Color;

        // Rendered images are keyed by label text, so a label that repeats is rendered only once.
        var cache = new Dictionary<string, (RasterImage, Size)>();

        // ToList forces every label and placement to be read from the dialog controls now, before
        // EditPagesAsync runs. A cleared margin falls back to 8 mm, converted to points.
        var marks = pages.Select((page, k) =>
                                 {
                                     var label = Format(first + k);

                                     if (!cache.TryGetValue(label, out var rendered))
                                     {
                                         cache[label] = rendered = PageMarkText.Render(label, size, color, false);
                                     }

                                     return new PageMark(page,
                                                         rendered.Item1,
                                                         rendered.Item2,
                                                         Positions[position.SelectedIndex],
                                                         (double)(margin.Value ?? 8M) * PointsPerMm,
                                                         0d,
                                                         1d,
                                                         false,
                                                         MarkKind.Bates);
                                 })
                         .ToList();

        await EditPagesAsync(tab, view, pdf => PageTools.Marks(pdf, marks), "", view.CurrentPage);

        ShowMessage(T("Page.Done"));
    }

    /// <summary>
    /// Asks for the open password and returns the tuple from PdfiumDocument.Unlock, or null when
    /// the dialog is cancelled.
    /// </summary>
    private async Task<(PdfiumDocument.LockState, byte[], uint, uint, int)?> AskPasswordAsync(byte[] bytes)
    {
        // Holds the tuple from the most recent Validate call; if Validate never ran, the default
        // tuple is returned.
        var result = default((PdfiumDocument.LockState, byte[], uint, uint, int));

        var dialog = new FormDialog(T("Prot.Password"), T("Dlg.OK"), FlowDirection);

        var box = dialog.Add($"{T("Prot.OpenPassword")}:", new TextBox { PasswordChar = '•' });

        // Each OK attempt tries to unlock. A wrong password or an undecryptable file returns an
        // error text, while any other lock state returns null.
        dialog.Validate = () =>
                        {
                            // Unlock runs under PdfiumGate, the same lock object the document view
                            // exposes for its Pdfium calls.
                            lock (PdfDocumentView.PdfiumGate)
                            {
                                result = PdfiumDocument.Unlock(bytes, box.Text ?? string.Empty);
                            }

                            return result.Item1 switch
                                   {
                                       PdfiumDocument.LockState.NeedsPassword => T("Prot.WrongPassword"),
                                       PdfiumDocument.LockState.Broken        => T("Prot.CannotDecrypt"),
                                       _                                      => null
                                   };
                        };

        dialog.Opened += (_, _) => box.Focus();

        if (!await dialog.ShowAsync(this))
        {
            return null;
        }

        return result;
    }

    [RelayCommand]
    private async Task ProtectAsync()
    {
        var view = CurrentView;

        if (view == null)
        {
            return;
        }

        var dialog  = new FormDialog(T("Tip.Encrypt"), T("Dlg.OK"), FlowDirection);
        // Each permission checkbox starts from the view's current rights.
        var allowed = view.Rights;

        CheckBox Right(string key, PdfRights right)
        {
            return dialog.Add(string.Empty,
                              new CheckBox
                              {
                                  Content   = T(key),
                                  IsChecked = allowed.HasFlag(right),
                                  FontSize  = 12
                              });
        }

        var open       = dialog.Add($"{T("Prot.OpenPassword")}:", new TextBox { PasswordChar = '•' });
        var openAgain  = dialog.Add(string.Empty, new TextBox { PasswordChar = '•' });
        var owner      = dialog.Add($"{T("Prot.OwnerPassword")}:", new TextBox { PasswordChar = '•' });
        var ownerAgain = dialog.Add(string.Empty, new TextBox { PasswordChar = '•' });

        var print    = Right("Prot.RPrint", PdfRights.Print);
        var copy     = Right("Prot.RCopy", PdfRights.Copy);
        var comment  = Right("Prot.RComment", PdfRights.Comment);
        var fill     = Right("Prot.RFill", PdfRights.FillForms);
        var assemble = Right("Prot.RAssemble", PdfRights.Assemble);
        var change   = Right("Prot.RChange", PdfRights.Change);

        PdfRights Rights()
        {
            var right = PdfRights.None;

            if (print.IsChecked == true)
            {
                // The single print checkbox grants both the Print and PrintHigh flags together.
                right |= PdfRights.Print | PdfRights.PrintHigh;
            }

            if (copy.IsChecked == true)
            {
                right |= PdfRights.Copy;
            }

            if (comment.IsChecked == true)
            {
                right |= PdfRights.Comment;
            }

            if (fill.IsChecked == true)
            {
                right |= PdfRights.FillForms;
            }

            if (assemble.IsChecked == true)
            {
                right |= PdfRights.Assemble;
            }

            if (change.IsChecked == true)
            {
                right |= PdfRights.Change;
            }

            return right;
        }

        // Both password pairs must match, at least one password must be set, and an owner password
        // equal to the open password is accepted only when Rights() equals PdfRights.All. An empty
        // open password with an owner password set passes.
        dialog.Validate = () =>
                        {
                            if ((open.Text ?? "") != (openAgain.Text ?? "") || (owner.Text ?? "") != (ownerAgain.Text ?? ""))
                            {
                                return T("Prot.NoMatch");
                            }

                            if (string.IsNullOrEmpty(open.Text) && string.IsNullOrEmpty(owner.Text))
                            {
                                return T("Prot.NoPassword");
                            }

                            if (!string.IsNullOrEmpty(owner.Text) && owner.Text == open.Text && Rights() != PdfRights.All)
                            {
                                return T("Prot.SamePasswords");
                            }

                            return null;
                        };

        if (!await dialog.ShowAsync(this))
        {
            return;
        }

        var user          = open.Text ?? string.Empty;
        var ownerPassword = owner.Text ?? string.Empty;
        var rights        = Rights();

        // Applied through PageTools.Protect when the document is saved.
        view.Protection      = new PdfProtection(user, ownerPassword, rights);
        // SecurityChanged marks the protection as pending; UpdateToolbar then refreshes the
        // toolbar.
        view.SecurityChanged = true;
        UpdateToolbar();

        ShowMessage(T("Prot.Done"));
    }

    [RelayCommand]
    private async Task SearchTextAsync()
    {
        var dialog = new FormDialog(T("Find.FindText"), T("Dlg.OK"), FlowDirection);

        var words     = dialog.Add($"{T("Find.Words")}:", new TextBox());
        var matchCase = dialog.Add(string.Empty, new CheckBox { Content = T("Find.MatchCase") });
        var whole     = dialog.Add(string.Empty, new CheckBox { Content = T("Find.WholeWord") });

        var kind = dialog.Add(string.Empty,
                              new ComboBox
                              {
                                  ItemsSource = new[] { T("Find.AsGiven"), T("Find.Regex"), T("Find.Text"), T("Find.Objects"), T("Find.Security") },
                                  SelectedIndex = 0
                              });

        kind.SelectionChanged += (_, _) =>
                                 {
                                     words.IsEnabled = matchCase.IsEnabled = whole.IsEnabled = kind.SelectedIndex == 0;
                                 };

        // Only kind 0 needs at least one term. Terms is applied to the text again at the end, so
        // validation and search see the same parsed list.
        dialog.Validate = () => kind.SelectedIndex != 0 || Terms(words.Text).Count != 0
                                  ? null
                                  : T("Prot.NoWords");

        dialog.Opened += (_, _) => words.Focus();

        if (!await dialog.ShowAsync(this))
        {
            return;
        }

        FindInDocument(kind.SelectedIndex, Terms(words.Text), matchCase.IsChecked == true, whole.IsChecked == true);
    }

    [RelayCommand]
    private async Task SanitizeAsync()
    {
        if (CurrentView is not { } view || Tabs.SelectedItem is not TabItem tab)
        {
            return;
        }

        var dialog  = new FormDialog(T("Page.Sanitize"), T("Dlg.OK"), FlowDirection);

        CheckBox Option(string key, bool on)
        {
            return dialog.Add(string.Empty,
                              new CheckBox
                              {
                                  Content   = T(key),
                                  IsChecked = on,
                                  FontSize  = 12
                              });
        }

        var scripts     = Option("Sanitize.Scripts", true);
        var attachments = Option("Sanitize.Attachments", true);
        var metadata    = Option("Sanitize.Metadata", false);

        if (!await dialog.ShowAsync(this))
        {
            return;
        }

        // Only the three dialog choices are passed; the last three options are always false here.
        var options = new SanitizeOptions(metadata.IsChecked == true, scripts.IsChecked == true, attachments.IsChecked == true,
                                          false, false, false);

        // Set through the out parameter inside the edit lambda. If that lambda never runs, it
        // stays 0 and the "removed nothing" message shows.
        var removed = 0;

        await EditPagesAsync(tab, view, pdf => PageTools.Sanitize(pdf, options, out removed), "", view.CurrentPage);

        ShowMessage(removed == 0 ? T("Page.RemovedNothing") : F("Page.Sanitized", removed));
    }

    [RelayCommand]
    private async Task ShowSettingsAsync()
    {
        var savedSize = Settings.Get(BlankSizeKey);

        // FindIndex returns -1 when the saved key is missing or unknown, and Math.Max below then
        // selects the first paper size.
        var sizeIndex = PaperSizes.ToList().FindIndex(p => p.Key == savedSize);

        var sizeBox = new ComboBox
                      {
                          ItemsSource   = PaperSizes.Select(p => $"{p.Key} ({p.W:0.#} × {p.H:0.#} mm)").ToList(),
                          SelectedIndex = Math.Max(0, sizeIndex),
                          MinWidth      = 200
                      };

        var defaultApp = new Button { Content = T("Settings.DefaultApp") };
        defaultApp.Click += (_, _) => OnDefaultAppClick(this, new RoutedEventArgs());

        var folder = new Button { Content = T("Settings.Folder") };
        folder.Click += (_, _) => OnSettingsFolderClick(this, new RoutedEventArgs());

        var pages = new List<(string, Control)>
                    {
                        (T("Settings.General"), new StackPanel { Spacing = 8, Children = { defaultApp, folder } }),
                        (T("Settings.Paper"),
                         new StackPanel { Spacing = 8, Children = { new TextBlock { Text = $"{T("Opt.NewDocSize")}:" }, sizeBox } })
                    };

        var content    = new ContentControl();
        var navButtons = new List<Button>();
        var accepted   = false;

        // Swaps the content area to the chosen page inside a vertical-only ScrollViewer and
        // highlights that page's button with the ribbon's checked brush.
        void Show(int index)
        {
            content.Content = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = pages[index].Item2 };

            for (var i = 0; i < navButtons.Count; i++)
            {
                navButtons[i].Background = i == index ? Resource<IBrush>("RibbonCheckedBrush") : Brushes.Transparent;
            }
        }

        var nav = new StackPanel { Spacing = 2, Width = 160 };

        for (var i = 0; i < pages.Count; i++)
        {
            // The for-loop variable is shared by all iterations, so each handler captures its own
            // copy; without it every button would open page pages.Count.
            var index  = i;
            var button = new Button { Content = pages[i].Item1, HorizontalAlignment = HorizontalAlignment.Stretch };

            button.Click += (_, _) => Show(index);

            navButtons.Add(button);
            nav.Children.Add(button);
        }

        var ok     = new Button { Content = T("Btn.Ok"), IsDefault = true };
        var cancel = new Button { Content = T("Btn.Cancel"), IsCancel = true };

        var buttons = new StackPanel
                      {
                          Orientation         = Orientation.Horizontal,
                          HorizontalAlignment = HorizontalAlignment.Right,
                          Spacing             = 8,
                          Margin              = new Thickness(0, 12, 0, 0),
                          Children            = { ok, cancel }
                      };

        var layout = new DockPanel { Margin = new Thickness(16) };

        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(nav, Dock.Left);

        // Buttons and nav are docked first so the content area, added last, fills the remaining
        // space.
        layout.Children.Add(buttons);
        layout.Children.Add(nav);
        layout.Children.Add(content);

        var window = new Window
                     {
                         Title                 = T("Settings.Title"),
                         Width                 = 640,
                         Height                = 420,
                         WindowStartupLocation = WindowStartupLocation.CenterOwner,
                         Content               = layout
                     };

        ok.Click += (_, _) =>
                    {
                        accepted = true;
                        window.Close();
                    };

        cancel.Click += (_, _) => window.Close();

        // Shows the first page before the window opens, so it never opens empty.
        Show(0);

        await window.ShowDialog(this);

        // Closing by Cancel or the title bar leaves accepted false, so nothing is saved.
        if (accepted && sizeBox.SelectedIndex >= 0)
        {
            Settings.Set(BlankSizeKey, PaperSizes[sizeBox.SelectedIndex].Key);
        }
    }

    [RelayCommand]
    private async Task SignDocumentAsync()
    {
        var view = CurrentView;

        if (view == null)
        {
            return;
        }

        var stored    = DigitalId.FromStore();
        var storeName = stored.Count > 0 ? T("Sign.Store") : null;

        // The visible flag blocks preview rendering until setup finishes; it is set just before
        // the first Settle call.
        var     visible    = false;
        Bitmap? shown      = null;
        var     points     = new Size(150, 75);
        var     accepted   = false;
        // Holds the name read from the chosen certificate file for the preview, or null while the
        // file is missing or does not load.
        string? nameInFile = null;

        X509Certificate2? chosen = null;

        // The store option starts checked only when the store has certificates; otherwise the file
        // option starts checked.
        var useStore = new RadioButton { Content = storeName ?? T("Sign.Store"), GroupName = "source", IsChecked = storeName != null };
        var useFile  = new RadioButton { Content = T("Sign.FromFile"), GroupName = "source", IsChecked = storeName == null };

        var storeBox = new ComboBox
                       {
                           ItemsSource         = stored.Select(item => $"{PdfSignatures.NameOf(item)} — {item.Subject}").ToList(),
                           SelectedIndex       = stored.Count > 0 ? 0 : -1,
                           HorizontalAlignment = HorizontalAlignment.Stretch
                       };

        var file    = new TextBox { Watermark = T("Sign.Pick") };
        var browse  = new Button { Content = "…" };
        var fileRow = new DockPanel();

        DockPanel.SetDock(browse, Dock.Right);
        fileRow.Children.Add(browse);
        fileRow.Children.Add(file);

        var passwordLabel = new TextBlock { Text = $"{T("Sig.Password")}:" };
        var password      = new TextBox { PasswordChar = '•' };

        var reason = new TextBox { Watermark = T("Sign.Reason") };
        var place  = new TextBox { Watermark = T("Sign.Location") };

        var look = new ComboBox
                   {
                       ItemsSource   = new[] { T("Sign.LookFull"), T("Sign.LookText"), T("Sign.LookGraphic") },
                       SelectedIndex = 0
                   };

        var frame   = new CheckBox { Content = T("Sign.Frame"), IsChecked = true };
        var logoBox = new CheckBox { Content = T("Sign.UseLogo") };
        var preview = new Image { Width = points.Width, Height = points.Height };

        var problem = new TextBlock { Foreground = Brushes.Firebrick, IsVisible = false, TextWrapping = TextWrapping.Wrap };

        var ok     = new Button { Content = T("Btn.Ok"), IsDefault = true };
        var cancel = new Button { Content = T("Btn.Cancel"), IsCancel = true };

        var window = new Window
                     {
                         Title                 = T("Sign.Title"),
                         Width                 = 520,
                         SizeToContent         = SizeToContent.Height,
                         CanResize             = false,
                         WindowStartupLocation = WindowStartupLocation.CenterOwner,
                         Content = new StackPanel
                                   {
                                       Margin  = new Thickness(16),
                                       Spacing = 8,
                                       Children =
                                       {
                                           useStore,
                                           storeBox,
                                           useFile,
                                           fileRow,
                                           passwordLabel,
                                           password,
                                           reason,
                                           place,
                                           new TextBlock { Text = $"{T("Sign.Look")}:" },
                                           look,
                                           frame,
                                           logoBox,
                                           preview,
                                           problem,
                                           new StackPanel
                                           {
                                               Orientation         = Orientation.Horizontal,
                                               HorizontalAlignment = HorizontalAlignment.Right,
                                               Spacing             = 8,
                                               Children            = { ok, cancel }
                                           }
                                       }
                                   }
                     };

        // Delays loading the file so typing a path or password does not load a certificate on
        // every keystroke.
        var peek = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };

        cancel.Click += (_, _) => window.Close();

        // Renders the preview. The name comes from the selected store item, or from the file's
        // name with a placeholder when using a file or when the store is empty; a store index of
        // -1 falls back to the first item.
        void Show()
        {
            if (!visible)
            {
                return;
            }

            var name = useFile.IsChecked == true || stored.Count <= 0
                           ? nameInFile ?? T("Sig.YourName")
                           : PdfSignatures.NameOf(stored[Math.Max(0, storeBox.SelectedIndex)]);

            var previous = shown;

            var picture = SignaturePicture(name,
                                           (reason.Text ?? string.Empty).Trim(),
                                           (place.Text ?? string.Empty).Trim(),
                                           (SignatureLook)Math.Max(0, look.SelectedIndex),
                                           frame.IsChecked == true,
                                           logoBox.IsChecked == true,
                                           points,
                                           1000d);

            // The new bitmap is assigned before the old one is disposed, so the preview never
            // shows a disposed bitmap.
            shown          = new Bitmap(new MemoryStream(picture));
            preview.Source = shown;

            previous?.Dispose();
        }

        // Fires once, 350 ms after the last change, and tries to read the signer name from the
        // file with the current password. Any failure is ignored and leaves the placeholder name.
        peek.Tick += (_, _) =>
                     {
                         peek.Stop();

                         nameInFile = null;

                         if (!string.IsNullOrEmpty(file.Text) && File.Exists(file.Text))
                         {
                             try
                             {
                                 using var found = DigitalId.Load(file.Text, password.Text ?? string.Empty);
                                 nameInFile = PdfSignatures.NameOf(found);
                             }
                             catch (Exception)
                             {
                             }
                         }

                         Show();
                     };

        // Restarting the timer pushes the load back, so five quick keystrokes produce a single
        // load 350 ms after the last one.
        void PeekLater()
        {
            peek.Stop();
            peek.Start();
        }

        // Matches the controls to the chosen source: the store list only with store items and the
        // store option, the file row and password only for a file. The password label is dimmed
        // instead of disabled.
        void Settle()
        {
            var typed = useFile.IsChecked == true;

            storeBox.IsEnabled    = !typed && stored.Count > 0;
            fileRow.IsEnabled     = typed;
            password.IsEnabled    = typed;
            passwordLabel.Opacity = typed ? 1 : 0.5;

            Show();
        }

        (X509Certificate2?, string?) LoadCertificate()
        {
            if (useFile.IsChecked != true)
            {
                if (stored.Count <= 0)
                {
                    return (null, T("Sig.NeedFile"));
                }

                return (new X509Certificate2(stored[Math.Max(0, storeBox.SelectedIndex)]), null);
            }

            if (string.IsNullOrWhiteSpace(file.Text) || !File.Exists(file.Text))
            {
                return (null, T("Sig.NeedFile"));
            }

            try
            {
                return (DigitalId.Load(file.Text, password.Text ?? string.Empty), null);
            }
            catch (Exception e) when (e is CryptographicException or IOException or UnauthorizedAccessException)
            {
                return (null, T("Sig.WrongPassword"));
            }
        }

        // A null message hides the error line; any text shows it.
        void ShowProblem(string? message)
        {
            problem.Text      = message;
            problem.IsVisible = message != null;
        }

        useFile.IsCheckedChanged  += (_, _) => Settle();
        useStore.IsCheckedChanged += (_, _) => Settle();
        storeBox.SelectionChanged += (_, _) => Show();
        look.SelectionChanged     += (_, _) => Show();
        frame.IsCheckedChanged    += (_, _) => Show();
        logoBox.IsCheckedChanged  += (_, _) => Show();
        reason.TextChanged        += (_, _) => Show();
        place.TextChanged         += (_, _) => Show();

        EventHandler<TextChangedEventArgs> later = (_, _) => PeekLater();

        file.TextChanged     += later;
        password.TextChanged += later;

        browse.Click += async (_, _) =>
                        {
                            var picked = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                                                                                          {
                                                                                              Title         = T("Sign.Pick"),
                                                                                              AllowMultiple = false
                                                                                          });

                            if (picked.Count > 0)
                            {
                                file.Text = picked[0].TryGetLocalPath();
                            }
                        };

        // File certificates must also have a private key, be valid now by local time, and pass
        // DigitalId.CanSign; store certificates skip these checks. A rejected certificate is
        // disposed and the window stays open with the error shown.
        ok.Click += (_, _) =>
                    {
                        var (certificate, error) = LoadCertificate();

                        if (certificate != null && useFile.IsChecked == true)
                        {
                            error = !certificate.HasPrivateKey
                                        ? T("Sig.NoKey")
                                        : DateTime.Now < certificate.NotBefore || DateTime.Now > certificate.NotAfter
                                            ? F("Sig.NotValidNow",
                                                certificate.NotBefore.ToString("d", CultureInfo.CurrentCulture),
                                                certificate.NotAfter.ToString("d", CultureInfo.CurrentCulture))
                                            : !DigitalId.CanSign(certificate)
                                                ? T("Sig.CannotSign")
                                                : null;
                        }

                        if (certificate == null || error != null)
                        {
                            certificate?.Dispose();
                            ShowProblem(error);
                            return;
                        }

                        chosen   = certificate;
                        accepted = true;
                        window.Close();
                    };

        // With no stored certificates the store option is disabled, so only a file can be used.
        if (storeName == null)
        {
            useStore.IsEnabled = false;
        }

        // Enables preview rendering and applies the initial control state before the window opens.
        visible = true;
        Settle();

        await window.ShowDialog(this);

        // Any close other than an accepted OK leaves accepted false or chosen null, and nothing is
        // signed.
        if (!accepted || chosen == null)
        {
            return;
        }

        await SignWithAsync(view,
                            chosen,
                            (reason.Text ?? string.Empty).Trim(),
                            (place.Text ?? string.Empty).Trim(),
                            (SignatureLook)Math.Max(0, look.SelectedIndex),
                            frame.IsChecked == true,
                            logoBox.IsChecked == true);
    }
}
