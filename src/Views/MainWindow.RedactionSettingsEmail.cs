/*
 * Handles four main-window actions: applying redaction marks, sanitizing the open document,
 * editing app settings, and passing the current document to a mail program. The redaction and
 * sanitize handlers share the _pageToolBusy flag, and both return early while it is set. Each
 * confirms through a FormDialog, then hands EditPagesAsync a function that rewrites the document
 * bytes. LoadSettings and ApplyOpenDefaults read stored values from Settings, and ShowSettings
 * writes them back only after Save. Email goes through SharableFileAsync, which returns the file
 * on disk when it matches the current bytes, or else a copy in a fresh folder under ShareRoot
 * after CleanShareFolder prunes old ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PdfApp.Localization;

namespace PdfApp.Views;

public partial class MainWindow
{
    /// <summary>
    /// Does nothing when no document tab is active or another page tool holds _pageToolBusy.
    /// Otherwise it gathers the view's marked areas, asks for a resolution and rewrites the
    /// document through PageTools.Redact.
    /// </summary>
    private async void OnApplyRedactionsClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentView is not { } view || Tabs.SelectedItem is not TabItem tab || _pageToolBusy)
        {
            return;
        }

        // Each entry holds a list of marks, and marks is their total. With two entries holding 3
        // and 2 marks, the note reads marks = 5 and areas.Count = 2. The smallest key is passed to
        // EditPagesAsync in the same position where sanitize passes the current page.
        var areas = view.RedactionAreas();
        if (areas.Count == 0)
        {
            ShowMessage(Loc.T("Prot.NoMarks"));
            return;
        }

        var marks = areas.Values.Sum(a => a.Count);
        var dialog = new FormDialog(Loc.T("Prot.ApplyTitle"), Loc.T("Prot.ApplyButton"), FlowDirection);
        dialog.AddNote(Loc.F("Prot.ApplyNote", marks, areas.Count));
        // Choice preselects index 1, so the default is 300; below, index 0 maps to 150 and any
        // other index to 300.
        var quality = dialog.Add<ComboBox>(Loc.T("Conv.Resolution"),
            FormDialog.Choice([Loc.F("Conv.Dpi", 150), Loc.F("Conv.Dpi", 300)], 1));
        // The dialog is awaited, so the user can switch tabs while it is open. The reference check
        // stops the redaction from landing on a different document from the one the marks came
        // from.
        if (!await dialog.ShowAsync(this) || !ReferenceEquals(CurrentView, view))
        {
            return;
        }

        var dpi = quality.SelectedIndex == 0 ? 150 : 300;
        // The flag is set only after the dialog is accepted, so cancelling never leaves it set.
        // The finally block clears it whether the edit succeeds or throws.
        _pageToolBusy = true;
        try
        {
            ShowMessage(Loc.T("Prot.Applying"));
            // The lambda runs inside EditPagesAsync, so the report comes back through this
            // captured local and is read after the await. It stays null if the lambda never runs.
            RedactReport? report = null;
            await EditPagesAsync(tab, view, pdf =>
            {
                var bytes = PageTools.Redact(pdf, areas, dpi, out var r);
                report = r;
                return bytes;
            }, Loc.F("Prot.Applied", marks, areas.Count), areas.Keys.Min(), false);
            // The normal success text is given to EditPagesAsync. When some pages had to become
            // pictures, a follow-up message adds how many.
            if (report is { PagesAsPictures: > 0 } someFlattened)
            {
                ShowMessage(Loc.F("Prot.AppliedSome", marks, areas.Count, someFlattened.PagesAsPictures));
            }
        }
        catch (Exception ex)
        {
            ShowMessage(Loc.F("Pages.Failed", ex.Message));
        }
        finally
        {
            _pageToolBusy = false;
        }
    }

    /// <summary>
    /// Metadata, scripts and attachments start checked, while comments, links and bookmarks start
    /// unchecked. The answers go into SanitizeOptions by position, so their order must match that
    /// type's parameters.
    /// </summary>
    private async void OnSanitizeClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentView is not { } view || Tabs.SelectedItem is not TabItem tab || _pageToolBusy)
        {
            return;
        }

        var dialog = new FormDialog(Loc.T("Prot.SanitizeTitle"), Loc.T("Prot.SanitizeButton"), FlowDirection);
        dialog.AddNote(Loc.T("Prot.SanitizeNote"));
        var metadata = dialog.AddCheck(Loc.T("Prot.SanMetadata"), true);
        var scripts = dialog.AddCheck(Loc.T("Prot.SanScripts"), true);
        var attachments = dialog.AddCheck(Loc.T("Prot.SanAttachments"), true);
        var comments = dialog.AddCheck(Loc.T("Prot.SanComments"), false);
        var links = dialog.AddCheck(Loc.T("Prot.SanLinks"), false);
        var bookmarks = dialog.AddCheck(Loc.T("Prot.SanBookmarks"), false);
        if (!await dialog.ShowAsync(this) || !ReferenceEquals(CurrentView, view))
        {
            return;
        }

        var options = new SanitizeOptions(metadata.IsChecked == true, scripts.IsChecked == true,
            attachments.IsChecked == true, comments.IsChecked == true, links.IsChecked == true,
            bookmarks.IsChecked == true);
        _pageToolBusy = true;
        try
        {
            // removed is filled through the out parameter inside the lambda and read once the
            // await returns. A value of 0 selects the nothing-removed message instead of the
            // count.
            var removed = 0;
            await EditPagesAsync(tab, view, pdf => PageTools.Sanitize(pdf, options, out removed),
                string.Empty, view.CurrentPage, false);
            ShowMessage(removed == 0 ? Loc.T("Prot.SanNothing") : Loc.F("Prot.Sanitized", removed));
        }
        catch (Exception ex)
        {
            ShowMessage(Loc.F("Pages.Failed", ex.Message));
        }
        finally
        {
            _pageToolBusy = false;
        }
    }
}

public partial class MainWindow
{
    /// <summary>
    /// Thumbnails count as on unless the stored value is exactly "0", so a missing key means on. A
    /// missing author becomes an empty string.
    /// </summary>
    private void LoadSettings()
    {
        _thumbnailsDefault = Settings.Get(ThumbnailsKey) != "0";
        ThumbnailsToggle.IsChecked = _thumbnailsDefault;
        PdfDocumentView.LoadThumbnailSize();
        PdfAnnotationWriter.Author = Settings.Get(AuthorKey) ?? string.Empty;
        PdfDocumentView.LoadToolStyles();
    }

    /// <summary>
    /// An unparseable or missing layout falls back to TwoPages, and the tool falls back to Pan. A
    /// tool that parses is also rejected unless ToolChoices contains it. The view is only told
    /// about a layout other than Continuous or a tool other than Pan.
    /// </summary>
    private void ApplyOpenDefaults(PdfDocumentView view)
    {
        var layout = Enum.TryParse<PageLayout>(Settings.Get(LayoutKey), out var l) ? l : PageLayout.TwoPages;
        var tool = Enum.TryParse<AnnotationTool>(Settings.Get(ToolKey), out var t) && ToolChoices.Contains(t)
            ? t
            : AnnotationTool.Pan;
        var zoom = Settings.Get(ZoomKey) ?? "1";
        if (layout != PageLayout.Continuous)
        {
            view.SetLayout(layout, view.CoverAlone);
        }

        if (tool != AnnotationTool.Pan)
        {
            view.SetTool(tool);
        }

        // Zoom is applied in a Background-priority post. "width" and "page" fit the view. Any
        // other value is parsed with invariant culture, so "1.25" sets 1.25. A value within 0.001
        // of 1, or one that fails to parse, leaves zoom untouched. The toolbar refreshes only if
        // this view is still active when the post runs.
        Dispatcher.UIThread.Post(() =>
        {
            if (zoom == "width")
            {
                view.FitWidth();
            }
            else if (zoom == "page")
            {
                view.FitPage();
            }
            else if (double.TryParse(zoom, System.Globalization.NumberStyles.Float,
                         System.Globalization.CultureInfo.InvariantCulture, out var factor) && Math.Abs(factor - 1.0) > 0.001)
            {
                view.SetZoom(factor);
            }

            if (ReferenceEquals(CurrentView, view))
            {
                UpdateToolbar();
            }
        }, DispatcherPriority.Background);
    }

    private void OnSettingsClick(object? sender, RoutedEventArgs e)
    {
        ShowSettings();
    }

    // A category list on the inline-start side with the chosen page beside it.
    private async void ShowSettings()
    {
        // The settings window is built in code, and its flow direction follows the main window's,
        // so right-to-left languages mirror it.
        var window = new Window
        {
            Title = Loc.T("Set.Title"), Width = 720, Height = 520, MinWidth = 560, MinHeight = 420,
            ShowInTaskbar = false, FontSize = 12.5, FlowDirection = FlowDirection,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        // Language preselects the second entry when the current language is right-to-left. The
        // theme maps a stored "light" to 1, "dark" to 2 and anything else to System.
        var language = FormDialog.Choice([Loc.T("Lang.English"), Loc.T("Lang.Arabic")], Loc.IsRightToLeft ? 1 : 0);
        var saved = Settings.Get("theme");
        var theme = FormDialog.Choice([Loc.T("Cmd.ThemeSystem"), Loc.T("Cmd.ThemeLight"), Loc.T("Cmd.ThemeDark")],
            saved == "light" ? 1 : saved == "dark" ? 2 : 0);
        // The labels must stay in the same order as ZoomChoices, because the saved value is picked
        // by index. An unknown stored value gives IndexOf -1, which Math.Max turns into the first
        // entry.
        var zoom = FormDialog.Choice(
            [Loc.T("Set.ZoomWidth"), Loc.T("Set.ZoomPage"), "75%", "100%", "125%", "150%", "200%"],
            Math.Max(0, Array.IndexOf(ZoomChoices, Settings.Get(ZoomKey) ?? "1")));
        // The stored layout is parsed the same way ApplyOpenDefaults does it and then located in
        // LayoutChoices. The four labels must match that array's order.
        var layout = FormDialog.Choice(
            [Loc.T("Cmd.Continuous"), Loc.T("Cmd.SinglePage"), Loc.T("Cmd.TwoPagesContinuous"), Loc.T("Cmd.TwoPages")],
            Math.Max(0, Array.IndexOf(LayoutChoices,
                Enum.TryParse<PageLayout>(Settings.Get(LayoutKey), out var l) ? l : PageLayout.TwoPages)));
        var tool = FormDialog.Choice([Loc.T("Set.ToolPan"), Loc.T("Set.ToolSelect")],
            Settings.Get(ToolKey) == "SelectText" ? 1 : 0);
        var thumbnails = Check(Loc.T("Set.Thumbnails"), Settings.Get(ThumbnailsKey) != "0");
        var night = Check(Loc.T("Set.DarkPages"), _nightPages);
        var highlight = Check(Loc.T("Set.HighlightFields"), PdfDocumentView.HighlightFields);
        var author = FormDialog.Text(Settings.Get(AuthorKey) ?? string.Empty, Loc.T("Set.AuthorPlaceholder"));
        author.Width = 280;
        author.HorizontalAlignment = HorizontalAlignment.Left;

        // New Blank Document defaults: size and orientation.
        var savedSize = Settings.Get(BlankSizeKey);
        // FindIndex gives -1 for a missing or unknown key, which preselects the second paper size.
        // The "0.#" format prints 215.9 as 215.9 and 210.0 as 210.
        var sizeIndex = Array.FindIndex(PaperSizes, p => p.Key == savedSize);
        var blankSize = FormDialog.Choice(PaperSizes.Select(p => $"{p.Key} ({p.W:0.#} × {p.H:0.#} mm)"),
            sizeIndex >= 0 ? sizeIndex : 1);
        var blankOrientation = FormDialog.Choice([Loc.T("Org.Portrait"), Loc.T("Org.Landscape")],
            Settings.Get(BlankOrientationKey) == "landscape" ? 1 : 0);

        foreach (var box in new[] { language, theme, zoom, layout, tool, blankSize, blankOrientation })
        {
            box.Width = 280;
            box.HorizontalAlignment = HorizontalAlignment.Left;
        }

        var defaultApp = FormDialog.DialogButton(Loc.T("Cmd.DefaultApp"));
        defaultApp.HorizontalAlignment = HorizontalAlignment.Left;
        // Both buttons call the main window's own handlers, so they take effect at once rather
        // than waiting for Save.
        defaultApp.Click += (_, _) => OnDefaultAppClick(this, new RoutedEventArgs());
        var folder = FormDialog.DialogButton(Loc.T("Cmd.SettingsFolder"));
        folder.HorizontalAlignment = HorizontalAlignment.Left;
        folder.Click += (_, _) => OnSettingsFolderClick(this, new RoutedEventArgs());

        var pages = new List<(string Name, Control Page)>
        {
            (Loc.T("Set.General"), SettingsPage(
                Field(Loc.T("Cmd.Language"), language), Field(Loc.T("Cmd.Theme"), theme),
                Field(Loc.T("Set.PdfApp"), defaultApp, Loc.T("Set.PdfAppNote")),
                Field(Loc.T("Set.Folder"), folder, Loc.T("Set.FolderNote")))),
            (Loc.T("Set.Documents"), SettingsPage(
                Field(Loc.T("Set.Zoom"), zoom), Field(Loc.T("Set.Layout"), layout), Field(Loc.T("Set.Tool"), tool),
                thumbnails, night, highlight, Note(Loc.T("Set.DocumentsNote")))),
            (Loc.T("Set.Comments"), SettingsPage(Field(Loc.T("Set.Author"), author, Loc.T("Set.AuthorNote")))),
            (Loc.T("Set.NewDocuments"), SettingsPage(
                Note(Loc.T("Set.BlankNote")), Field(Loc.T("Conv.PageSize"), blankSize),
                Field(Loc.T("Org.Orientation"), blankOrientation))),
        };

        var content = new ContentControl { Margin = new Thickness(24, 18, 24, 10) };
        var nav = new StackPanel { Margin = new Thickness(8, 12, 8, 12), Spacing = 2 };
        var navButtons = new List<Button>();

        // The page is detached from the previous ScrollViewer before it is wrapped again, because
        // an Avalonia control can have only one parent. The same page object returns whenever its
        // button is clicked again. The matching nav button is then highlighted and the rest
        // cleared.
        void ShowSection(int index)
        {
            if (content.Content is ScrollViewer shown) shown.Content = null;
            content.Content = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = pages[index].Page };
            for (var i = 0; i < navButtons.Count; i++)
            {
                navButtons[i].Background = i == index ? Resource<IBrush>("RibbonCheckedBrush") : Brushes.Transparent;
            }
        }
        for (var index = 0; index < pages.Count; index++)
        {
            // A for loop shares one variable across iterations. Without this copy, every handler
            // would see pages.Count and index past the list.
            var i = index;
            var item = new Button
            {
                Content = pages[i].Name, HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left, Height = 34,
                Padding = new Thickness(12, 0), VerticalContentAlignment = VerticalAlignment.Center,
                CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(0)
            };
            item.Click += (_, _) => ShowSection(i);
            navButtons.Add(item);
            nav.Children.Add(item);
        }

        var ok = FormDialog.DialogButton(Loc.T("Dlg.Save"));
        ok.Classes.Add("accent");
        ok.IsDefault = true;
        var cancel = FormDialog.DialogButton(Loc.T("Dlg.Cancel"));
        cancel.IsCancel = true;
        // Only Save sets accepted. Closing through Cancel, Escape or the title bar leaves it
        // false, and nothing is written.
        var accepted = false;
        ok.Click += (_, _) =>
        {
            accepted = true;
            window.Close();
        };
        cancel.Click += (_, _) => window.Close();

        var bottom = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(16, 10, 16, 12)
        };
        bottom.Children.Add(ok);
        bottom.Children.Add(cancel);
        var sidebar = new Border
        {
            Width = 180, Background = Resource<IBrush>("RibbonStripBrush"),
            BorderBrush = Resource<IBrush>("RibbonBorderBrush"), BorderThickness = new Thickness(0, 0, 1, 0),
            Child = nav
        };
        var footer = new Border
        {
            BorderBrush = Resource<IBrush>("RibbonBorderBrush"), BorderThickness = new Thickness(0, 1, 0, 0),
            Child = bottom
        };
        var root = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        DockPanel.SetDock(sidebar, Dock.Left);
        root.Children.Add(footer);
        root.Children.Add(sidebar);
        root.Children.Add(content);
        window.Content = root;
        // Showing General first means the content area is never empty when the window opens.
        ShowSection(0);

        await window.ShowDialog(this);
        if (!accepted)
        {
            return;
        }

        // Theme index 1 is saved as "light", 2 as "dark" and anything else as "system", then
        // applied immediately.
        var newTheme = theme.SelectedIndex switch { 1 => "light", 2 => "dark", _ => "system" };
        Settings.Set("theme", newTheme);
        ApplyTheme(newTheme);
        // Math.Max turns a SelectedIndex of -1, meaning nothing is selected, into the first array
        // entry, so the lookup never goes out of range.
        Settings.Set(ZoomKey, ZoomChoices[Math.Max(0, zoom.SelectedIndex)]);
        Settings.Set(LayoutKey, LayoutChoices[Math.Max(0, layout.SelectedIndex)].ToString());
        Settings.Set(ToolKey, ToolChoices[Math.Max(0, tool.SelectedIndex)].ToString());
        var wantThumbnails = thumbnails.IsChecked == true;
        Settings.Set(ThumbnailsKey, wantThumbnails ? "1" : "0");
        // Open views are only updated when the thumbnail default actually changes. The new default
        // also applies to documents opened later.
        if (_thumbnailsDefault != wantThumbnails)
        {
            _thumbnailsDefault = wantThumbnails;
            foreach (var view in OpenViews())
            {
                view.SetThumbnailsVisible(wantThumbnails);
            }
        }

        // Night pages and field highlighting change through their existing click handlers. These
        // run only when the checkbox differs from the current state, so each handler runs once per
        // real change.
        if (night.IsChecked == true != _nightPages)
        {
            OnNightClick(this, new RoutedEventArgs());
        }

        if (highlight.IsChecked == true != PdfDocumentView.HighlightFields)
        {
            OnHighlightFieldsClick(this, new RoutedEventArgs());
        }

        // The author is trimmed before saving, so whitespace alone becomes an empty name. It is
        // also set on PdfAnnotationWriter right away.
        var name = (author.Text ?? string.Empty).Trim();
        Settings.Set(AuthorKey, name);
        PdfAnnotationWriter.Author = name;
        Settings.Set(BlankSizeKey, PaperSizes[Math.Max(0, blankSize.SelectedIndex)].Key);
        Settings.Set(BlankOrientationKey, blankOrientation.SelectedIndex == 1 ? "landscape" : "portrait");
        // Index 1 means "ar" and anything else means "en". SetLanguage is called only when the
        // choice differs from the active language.
        var newLanguage = language.SelectedIndex == 1 ? "ar" : "en";
        if (newLanguage != Loc.Language)
        {
            Loc.SetLanguage(newLanguage);
        }

        UpdateToolbar();
        ShowMessage(Loc.T("Set.Saved"));
    }

    /// <summary>
    /// Stacks the given controls in order with 14 units between them, forming one settings page.
    /// </summary>
    private static StackPanel SettingsPage(params Control[] items)
    {
        var panel = new StackPanel { Spacing = 14 };
        foreach (var item in items)
        {
            panel.Children.Add(item);
        }

        return panel;
    }

    /// <summary>
    /// Puts a semibold label above the control and, when a note is given, a muted wrapped note
    /// below it.
    /// </summary>
    private Control Field(string label, Control control, string? note = null)
    {
        var panel = new StackPanel { Spacing = 5 };
        panel.Children.Add(new TextBlock { Text = label, FontWeight = FontWeight.SemiBold });
        panel.Children.Add(control);
        if (note != null)
        {
            panel.Children.Add(Note(note));
        }

        return panel;
    }

    private TextBlock Note(string text) => new()
    {
        Text = text, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
        Foreground = Resource<IBrush>("RibbonMutedBrush")
    };

    private static CheckBox Check(string text, bool value) => new() { Content = text, IsChecked = value };

    /// <summary>
    /// On platforms other than Windows and Linux, it reports that there is no mail program and
    /// stops. A null result from SharableFileAsync means that method has already shown the error.
    /// </summary>
    private async void OnEmailClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentView is not { } view)
        {
            return;
        }

        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsLinux())
        {
            ShowMessage(Loc.T("Share.NoMailProgram"));
            return;
        }

        var file = await SharableFileAsync(view);
        if (file == null)
        {
            return;
        }

        ShowMessage(Loc.T("Share.OpeningMail"));
        if (OperatingSystem.IsLinux())
        {
            // xdg-email gets the document name without extension as the subject, plus the shared
            // file as an attachment. Exit code 0 counts as opened. Any other code, or no result at
            // all, is reported as no mail program.
            var mail = await RunToolAsync("xdg-email", ["--subject", Path.GetFileNameWithoutExtension(view.FilePath), "--attach", file]);
            ShowMessage(Loc.T(mail is { ExitCode: 0 } ? "Share.MailOpened" : "Share.NoMailProgram"));
        }
        else if (OperatingSystem.IsWindows())
        {
            // A Success or UserAbort result gets its own message; any other result is reported as
            // no mail program.
            var result = await SimpleMapi.SendAsync(file, Path.GetFileNameWithoutExtension(view.FilePath));
            ShowMessage(Loc.T(result switch
            {
                SimpleMapi.Success => "Share.MailOpened",
                SimpleMapi.UserAbort => "Share.MailCancelled",
                _ => "Share.NoMailProgram"
            }));
        }
    }

    // What Share and Email hand to another program: the file on disk when it's current,
    // otherwise the unsaved changes in a copy of their own. The copy always takes the
    // document's own name, so the recipient sees the file they'd recognise.
    private async Task<string?> SharableFileAsync(PdfDocumentView view)
    {
        // When OpenedPlainBytes is set, the match needs the protection to be unchanged and the
        // bytes to equal those plain bytes. Otherwise the disk file is compared directly, with a
        // length check first so an unequal size skips reading the file. A match returns the
        // original path, and no copy is written.
        var bytes = await view.GetPrintableBytesAsync();
        try
        {
            if (File.Exists(view.FilePath))
            {
                var opened = view.OpenedPlainBytes;
                var matches = opened != null
                    ? view.Protection == view.OriginalProtection
                      && opened.AsSpan().SequenceEqual(bytes)
                    : new FileInfo(view.FilePath).Length == bytes.Length
                      && (await File.ReadAllBytesAsync(view.FilePath)).AsSpan().SequenceEqual(bytes);
                if (matches)
                {
                    return view.FilePath;
                }
            }

            // ForSaving runs off the UI thread. The copy goes into a new folder named with the
            // first 8 hex characters of a GUID. That lets repeated shares of the same file name
            // sit side by side.
            bytes = await Task.Run(() => view.ForSaving(bytes));
            var root = ShareRoot();
            CleanShareFolder(root);
            var folder = Path.Combine(root, Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, Path.GetFileName(view.FilePath));
            await File.WriteAllBytesAsync(file, bytes);
            return file;
        }
        catch (Exception ex)
        {
            ShowMessage(Loc.F("Share.Failed", ex.Message));
            return null;
        }
    }

    /// <summary>The hand-off folder. A fixed name in the shared <c>/tmp</c> is the classic
    /// cross-user place to plant a symlink, so on POSIX it lives in the user's own cache.</summary>
    private static string ShareRoot()
    {
        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(Path.GetTempPath(), "AwraqPDF", "Share");
        }

        // XDG_CACHE_HOME is used only when it is set and absolute; otherwise the path is ~/.cache.
        // DoNotVerify returns the profile path even if the folder is missing.
        var cache = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
        if (string.IsNullOrEmpty(cache) || !Path.IsPathRooted(cache))
        {
            cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile,
                Environment.SpecialFolderOption.DoNotVerify), ".cache");
        }

        var appFolder = Path.Combine(cache, "AwraqPDF");
        // XDG says the cache is private, but a pre-created ~/.cache with the wrong mode would
        // keep the finished files readable long after sharing.
        Directory.CreateDirectory(appFolder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return Path.Combine(appFolder, "Share");
    }

    private static void CleanShareFolder(string root)
    {
        // Created independently of its parent, so it can't be assumed to exist on a first run.
        if (!Directory.Exists(root))
        {
            return;
        }

        foreach (var folder in Directory.GetDirectories(root))
        {
            try
            {
                // Every share subfolder created more than a day ago, in UTC, is deleted along with
                // its contents. A folder created 25 hours ago goes, while one from 23 hours ago
                // stays. The folder about to be created is newer still, so it is kept.
                if (Directory.GetCreationTimeUtc(folder) < DateTime.UtcNow.AddDays(-1))
                {
                    Directory.Delete(folder, true);
                }
            }
            catch (Exception)
            {
                // A folder another program is still writing to is left for next time.
            }
        }
    }
}
