/*
 * Builds the File backstage (a navigation menu plus an Info or Open page) and handles the window's
 * export, text-recognition and content-editing commands. The image-saving helpers write the dpi
 * into the file: JPEG density is patched in place, and PNG gets an inserted pHYs chunk with its
 * own CRC-32. The async handlers share busy flags and re-check the current or open views after
 * each await, because the user can switch or close tabs while a picker or dialog is open. The
 * backstage is rebuilt from scratch on every page change, and _fileNav is refilled each time so
 * UpdateBackstageNav only touches the live buttons.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using PdfApp.Localization;

namespace PdfApp.Views;

public partial class MainWindow : Window
{
    // Writes BGRA pixels as PNG (jpegQuality null) or JPEG, with the dpi stored in the file.
    private static void SavePicture(byte[] bgra, int width, int height, int dpi, string path, int? jpegQuality)
    {
        // The array is pinned so its address stays fixed while the bitmap reads from it; the
        // stride is width * 4 because each BGRA pixel takes four bytes.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(bgra, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            using var bitmap = new global::Avalonia.Media.Imaging.Bitmap(
                global::Avalonia.Platform.PixelFormat.Bgra8888, global::Avalonia.Platform.AlphaFormat.Opaque,
                handle.AddrOfPinnedObject(), new global::Avalonia.PixelSize(width, height),
                new global::Avalonia.Vector(dpi, dpi), width * 4);
            using var memory = new MemoryStream();
            if (jpegQuality is int quality)
            {
                bitmap.Save(memory, new JpegBitmapEncoderOptions { Quality = quality });
            }
            else
            {
                bitmap.Save(memory, PngBitmapEncoderOptions.Default);
            }

            // The encoded bytes go through WithResolution before being written, so the dpi ends up
            // in the file for both formats.
            File.WriteAllBytes(path, WithResolution(memory.ToArray(), dpi));
        }
        finally
        {
            // Freed in finally so the pin is released even if encoding or the file write throws.
            handle.Free();
        }
    }

    // Stores the dpi in the file itself (the JFIF density inside a JPEG, a pHYs chunk
    // in a PNG), so a viewer opens both at the same size.
    private static byte[] WithResolution(byte[] file, int dpi)
    {
        // This only matches a JPEG whose first segment is the JFIF APP0 header, which puts the
        // density fields at fixed offsets; any other layout falls through unchanged.
        if (file.Length > 20 && file[0] == 0xff && file[1] == 0xd8 && file[2] == 0xff &&
            file[3] == 0xe0 && file[6] == 'J' && file[7] == 'F' && file[8] == 'I' && file[9] == 'F')
        {
            // In JFIF, byte 13 is the density unit (1 = dots per inch), and bytes 14–15 and 16–17
            // hold the big-endian X and Y densities, so 300 dpi writes 0x01, 0x2C into both pairs.
            file[13] = 1;
            file[14] = file[16] = (byte)(dpi >> 8);
            file[15] = file[17] = (byte)dpi;
            return file;
        }

        // This requires a PNG signature with IHDR as the first chunk, and skips the insert if a
        // pHYs chunk already appears in the first 512 bytes, so a file never gets two.
        if (file.Length > 33 && file[1] == 'P' && file[2] == 'N' && file[3] == 'G' &&
            file[12] == 'I' && file[15] == 'R' && new ReadOnlySpan<byte>(file, 0, Math.Min(file.Length, 512)).IndexOf("pHYs"u8) < 0)
        {
            // A pHYs chunk: pixels per metre, both axes, then the unit (1 = metre). It goes
            // right after the IHDR, which is always 33 bytes and the first chunk.
            var perMetre = (uint)Math.Round(dpi / 0.0254);
            // Worked example: 300 dpi / 0.0254 = 11811.02, rounded to 11811 pixels per metre for
            // each axis. The chunk is a 4-byte length (9), a 4-byte type, 9 data bytes and a
            // 4-byte CRC, 21 bytes in all.
            byte[] chunk =
            [
                0, 0, 0, 9, 0x70, 0x48, 0x59, 0x73,
                (byte)(perMetre >> 24), (byte)(perMetre >> 16), (byte)(perMetre >> 8), (byte)perMetre,
                (byte)(perMetre >> 24), (byte)(perMetre >> 16), (byte)(perMetre >> 8), (byte)perMetre, 1,
                0, 0, 0, 0,
            ];
            // PNG computes the CRC over the chunk type and data but not the length field, which is
            // why the span starts at offset 4 and covers 13 bytes.
            var crc = Crc32(chunk.AsSpan(4, 13));
            chunk[17] = (byte)(crc >> 24);
            chunk[18] = (byte)(crc >> 16);
            chunk[19] = (byte)(crc >> 8);
            chunk[20] = (byte)crc;
            // The chunk is spliced in at offset 33: 8 signature bytes plus the 25-byte IHDR chunk.
            return file[..33].Concat(chunk).Concat(file[33..]).ToArray();
        }

        return file;
    }

    /// <summary>
    /// This is the standard bitwise CRC-32 used by PNG, with the reflected polynomial, an all-ones
    /// start value and a final inversion. It uses no lookup table.
    /// </summary>
    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        var crc = 0xffffffffu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++)
            {
                crc = (crc & 1) != 0 ? 0xedb88320u ^ (crc >> 1) : crc >> 1;
            }
        }

        return ~crc;
    }

    /// <summary>
    /// Exports every page's text to a UTF-8 file, with a heading line before each page; documents
    /// that refuse copying are skipped without a message.
    /// </summary>
    private async void OnExportTextClick(object? sender, RoutedEventArgs e)
    {
        var view = CurrentView;
        if (view is null || _exportBusy || view.RefusedBy(PdfRights.Copy))
        {
            return;
        }

        var suggested = Path.GetFileNameWithoutExtension(view.FilePath);
        var folder = Path.GetDirectoryName(view.FilePath);
        var options = new FilePickerSaveOptions
        {
            Title = Loc.T("Conv.ToTextTitle"),
            SuggestedFileName = suggested + ".txt",
            DefaultExtension = "txt",
            SuggestedStartLocation = string.IsNullOrEmpty(folder) ? null : await StorageProvider.TryGetFolderFromPathAsync(folder),
            FileTypeChoices =
            [
                new FilePickerFileType(Loc.T("Conv.TextFiles"))
                {
                    Patterns = ["*.txt"],
                },
            ],
        };
        var file = await StorageProvider.SaveFilePickerAsync(options);
        var path = file?.TryGetLocalPath();
        // The view is checked again because its tab may have been closed while the save picker was
        // open.
        if (string.IsNullOrEmpty(path) || !OpenViews().Contains(view))
        {
            return;
        }

        _exportBusy = true;
        try
        {
            var text = new System.Text.StringBuilder();
            var found = false;
            for (var page = 0; page < view.PageCount; page++)
            {
                // Progress is only reported every tenth page (pages 1, 11, 21, …) so large
                // documents don't flood the message area.
                if (page % 10 == 0)
                {
                    ShowMessage(Loc.F("Conv.Exporting", page + 1, view.PageCount));
                }

                var lines = await view.PageLinesAsync(page);
                found |= !string.IsNullOrWhiteSpace(lines);
                if (page > 0)
                {
                    text.Append("\r\n\r\n");
                }

                text.Append("--- ").Append(Loc.F("Conv.PageHeading", page + 1)).Append(" ---\r\n\r\n");
                // Blank lines at either end of a page's text are trimmed so the separation between
                // pages is always the one blank line added above.
                text.Append(lines.Trim('\r', '\n'));
            }

            text.Append("\r\n");
            // UTF8Encoding(true) writes a byte-order mark, so plain-text editors detect the
            // encoding (Arabic text included).
            await File.WriteAllTextAsync(path, text.ToString(), new System.Text.UTF8Encoding(true));
            // The file is written even when no page had text; only the message differs.
            ShowMessage(found ? Loc.F("Conv.ExportedText", view.PageCount, path) : Loc.T("Conv.NoText"));
        }
        catch (Exception ex)
        {
            ShowMessage(Loc.F("Conv.Failed", ex.Message));
        }
        finally
        {
            _exportBusy = false;
        }
    }

    /// <summary>
    /// Runs OCR on the chosen pages off the UI thread and, if words were found, replaces the
    /// document with the result through EditPagesAsync.
    /// </summary>
    private async void OnRecognizeTextClick(object? sender, RoutedEventArgs e)
    {
        var view = CurrentView;
        if (view is null || Tabs.SelectedItem is not TabItem tab || _pageToolBusy)
        {
            return;
        }

        if (!view.Can(PdfRights.Assemble) && !view.Can(PdfRights.Change))
        {
            ShowMessage(Loc.T("Prot.NoChange"));
            return;
        }

        var pages = view.SelectedPages;
        var dialog = new FormDialog(Loc.T("Ocr.Title"), Loc.T("Ocr.Run"), FlowDirection, width: 460);
        // The last language choice is remembered; before any choice, a right-to-left UI defaults
        // to index 2 (both) and any other UI to 0 (English).
        var language = dialog.Add<ComboBox>(Loc.T("Ocr.Language"), FormDialog.Choice(
            [Loc.T("Ocr.English"), Loc.T("Ocr.Arabic"), Loc.T("Ocr.Both")],
            _ocrLanguage ?? (Loc.IsRightToLeft ? 2 : 0)));
        var scope = dialog.Add<ComboBox>(Loc.T("Org.Pages"), Scope(pages));
        dialog.AddNote(Loc.T("Ocr.Note"));
        // The dialog is awaited, so the run is dropped if the user switched to another tab in the
        // meantime.
        if (!await dialog.ShowAsync(this) || CurrentView != view)
        {
            return;
        }

        _ocrLanguage = language.SelectedIndex;
        // The index maps to language codes joined with '+', so "Both" becomes "ara+eng".
        var languages = language.SelectedIndex switch
        {
            0 => "eng",
            1 => "ara",
            _ => "ara+eng",
        };
        var targets = Targets(view, pages, scope);
        _pageToolBusy = true;
        using var cancel = new CancellationTokenSource();
        // The token source is kept in _ocrCancel only while the run lasts; the finally below
        // clears the field before the using disposes the source.
        _ocrCancel = cancel;
        try
        {
            ShowMessage(Loc.T("Ocr.Starting"));
            var before = await view.GetPrintableBytesAsync();
            var (after, report, problem) = await System.Threading.Tasks.Task.Run(
                () => OcrEngine.Recognize(before, targets, languages, cancel.Token));
            // The document may have been closed during recognition, in which case the result is
            // discarded.
            if (!OpenViews().Contains(view))
            {
                return;
            }

            if (problem == OcrProblem.None)
            {
                if (report.Words == 0)
                {
                    // Zero new words means either every target page already had text, so nothing
                    // was recognized, or recognition found nothing.
                    ShowMessage(report.PagesWithText == targets.Count ? Loc.T("Ocr.AllHaveText") : Loc.T("Ocr.NothingFound"));
                    return;
                }

                await EditPagesAsync(tab, view, _ => after,
                    report.PagesWithText > 0
                        ? Loc.F("Ocr.DoneSkipped", report.Words, report.PagesRecognized, report.PagesWithText)
                        : Loc.F("Ocr.Done", report.Words, report.PagesRecognized),
                    view.CurrentPage, false);
                return;
            }

            // Any problem other than the two named ones is reported as OCR not being installed,
            // with wording specific to Windows or to other systems.
            ShowMessage(Loc.T(problem switch
            {
                OcrProblem.MissingRuntime => "Ocr.NeedsRuntime",
                OcrProblem.NoLanguageData => "Ocr.NoLanguage",
                _ => OperatingSystem.IsWindows() ? "Ocr.NotInstalled" : "Ocr.NotInstalledLinux",
            }));
        }
        catch (OperationCanceledException)
        {
            ShowMessage(Loc.T("Ocr.Stopped"));
        }
        catch (Exception ex)
        {
            ShowMessage(Loc.F("Pages.Failed", ex.Message));
        }
        finally
        {
            _ocrCancel = null;
            _pageToolBusy = false;
        }
    }

    /// <summary>
    /// Below 1 MiB the size shows as whole KB, never less than 1 (300 bytes rounds to 0 and is
    /// raised to 1); from 1 MiB up it shows MB to one decimal, so 1,536,000 bytes gives 1.5.
    /// </summary>
    private static string SizeText(long bytes) => bytes < 1024 * 1024
        ? Loc.F("Size.KB", Math.Max(1, (int)Math.Round(bytes / 1024.0)).ToString(System.Globalization.CultureInfo.CurrentCulture))
        : Loc.F("Size.MB", (bytes / 1024.0 / 1024).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture));

    /// <summary>
    /// Edit requests raised by a view are only acted on while that view is the current one.
    /// </summary>
    private void WireContentEditing(PdfDocumentView view)
    {
        view.ContentEditRequested += (_, edit) =>
        {
            if (CurrentView == view)
            {
                _ = EditContentAsync(view, edit);
            }
        };
        view.ContentPictureRequested += async (_, edit) =>
        {
            var bitmap = CurrentView == view ? await PickPictureAsync(Loc.T("Edit.PictureTitle")) : null;
            if (bitmap is null)
            {
                return;
            }

            // A picture request is turned into a ReplaceImage edit that carries over the fields
            // identifying the target object, adding only the decoded raster.
            await EditContentAsync(view, new ContentEdit
            {
                Action = ContentAction.ReplaceImage,
                Page = edit.Page,
                Index = edit.Index,
                Members = edit.Members,
                Kind = edit.Kind,
                Expected = edit.Expected,
                Picture = PdfDocumentView.ToRaster(bitmap),
            });
        };
    }

    /// <summary>
    /// Applies one content edit and saves it back into the tab, under RunBusyAsync, unless another
    /// page tool is running or the document forbids changes.
    /// </summary>
    private async System.Threading.Tasks.Task EditContentAsync(PdfDocumentView view, ContentEdit edit)
    {
        if (Tabs.SelectedItem is not TabItem tab || _pageToolBusy || view.RefusedBy(PdfRights.Change))
        {
            return;
        }

        // The two add tools are swapped for EditContent in the tool passed to SaveTabAsync; any
        // other tool is passed through unchanged.
        var tool = view.Tool is AnnotationTool.AddContentImage or AnnotationTool.AddContentText
            ? AnnotationTool.EditContent
            : view.Tool;
        var message = edit.Action switch
        {
            ContentAction.Delete => Loc.T("Edit.Deleted"),
            ContentAction.Move or ContentAction.Resize => Loc.T("Edit.Moved"),
            ContentAction.AddText or ContentAction.AddImage => Loc.T("Edit.Added"),
            _ => Loc.T("Edit.Changed"),
        };

        await RunBusyAsync(async () =>
        {
            await view.EditContentAsync(edit);
            await SaveTabAsync(tab, view, message, tool, page: view.CurrentPage);
        });
        UpdateToolbar();
    }

    // The click after this one is where the text goes.
    private void OnAddContentTextClick(object? sender, RoutedEventArgs e)
    {
        var view = CurrentView;
        if (view is null || view.RefusedBy(PdfRights.Change))
        {
            return;
        }

        view.SetTool(AnnotationTool.AddContentText);
        ShowMessage(Loc.T("Edit.ClickToType"));
        UpdateToolbar();
    }

    /// <summary>
    /// After a picture is picked, the view is asked to place it, and the user then clicks where it
    /// should go.
    /// </summary>
    private async void OnAddContentPictureClick(object? sender, RoutedEventArgs e)
    {
        var view = CurrentView;
        if (view is null || view.RefusedBy(PdfRights.Change))
        {
            return;
        }

        var bitmap = await PickPictureAsync(Loc.T("Edit.PictureTitle"));
        // The picker is awaited, so the picture is dropped if the current tab changed while it was
        // open.
        if (bitmap is null || CurrentView != view)
        {
            return;
        }

        view.BeginContentPicture(bitmap);
        ShowMessage(Loc.T("Edit.ClickToPlace"));
        UpdateToolbar();
    }

    /// <summary>
    /// Returns null both when the picker is cancelled and when the file can't be decoded; only a
    /// decode failure shows a message.
    /// </summary>
    private async System.Threading.Tasks.Task<Bitmap?> PickPictureAsync(string title)
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(Loc.T("Dlg.Pictures"))
                {
                    Patterns = ["*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif", "*.webp"],
                },
            ],
        });
        if (picked.Count == 0)
        {
            return null;
        }

        try
        {
            await using var stream = await picked[0].OpenReadAsync();
            return new Bitmap(stream);
        }
        catch (Exception ex)
        {
            ShowMessage(Loc.F("Err.Picture", ex.Message));
            return null;
        }
    }

    private void SetUpFileTab()
    {
        // Reacts to the File tab being picked, arrow or click. The source filter keeps
        // this from also reacting to a SelectionChanged that merely bubbles up from the tab
        // strips inside it, which would hijack the editing ribbons.
        Ribbon.SelectionChanged += (_, e) =>
        {
            if (e.Source != Ribbon)
            {
                return;
            }

            if (Ribbon.SelectedIndex == FileTabIndex)
            {
                ShowBackstage(CurrentView is null ? FilePage.Open : FilePage.Info);
                return;
            }

            if (Ribbon.SelectedIndex >= 0)
            {
                // The last non-File ribbon tab is remembered so CloseBackstage can return to it;
                // -1 (no selection) is not stored.
                _ribbonBeforeFile = Ribbon.SelectedIndex;
            }

            Backstage.IsVisible = false;
        };
    }

    private void ShowBackstage(FilePage page)
    {
        // The find bar is closed first so it does not stay active while the backstage is shown.
        if (FindBar.IsVisible)
        {
            CloseFindBar();
        }

        _filePage = page;
        BuildBackstage();
        Backstage.IsVisible = true;
    }

    private void CloseBackstage()
    {
        // The ribbon selection is restored only if File is still the selected tab, so choosing
        // another tab directly is not overridden.
        if (Ribbon.SelectedIndex == FileTabIndex)
        {
            Ribbon.SelectedIndex = _ribbonBeforeFile;
        }

        Backstage.IsVisible = false;

        CurrentView?.Focus();
    }

    private void RunFromBackstage(Func<System.Threading.Tasks.Task> command)
    {
        // The backstage is closed before the command starts, and the command is not awaited, so
        // its dialogs or messages appear over the document.
        CloseBackstage();
        _ = command();
    }

    // Nothing else can happen without a document, so those are shut off rather than left to
    // fail whenever they are chosen.
    private void UpdateBackstageNav(bool hasDocument)
    {
        foreach (var (button, needsDocument, page) in _fileNav)
        {
            button.IsEnabled = !needsDocument || hasDocument;
            // Only page entries can be highlighted, and only the one matching _filePage; command
            // entries have a null page.
            button.Background = page is not null && page == _filePage
                ? this.Resource<IBrush>("RibbonCheckedBrush")
                : Brushes.Transparent;
        }
    }

    // Backed with the stock ribbon colours rather than raw hex, so it follows a theme switch
    // the same as the ribbon it replaces does.
    private void BuildBackstage()
    {
        // Cleared because the whole menu is rebuilt and the old buttons are discarded.
        _fileNav.Clear();

        // No document open has nothing to put up information about; start on opening one.
        if (_filePage == FilePage.Info && CurrentView is null)
        {
            _filePage = FilePage.Open;
        }

        var nav = new StackPanel { Spacing = 2, Margin = new Thickness(8, 12, 8, 12) };

        // The arrow stands in for leaving the File tab.
        var back = NavButton("IconBack", Loc.T("File.Back"), CloseBackstage);
        back.Margin = new Thickness(0, 0, 0, 10);
        nav.Children.Add(back);

        // Page entries switch the right-hand page and rebuild the backstage in place, while
        // NavItem entries close it and run a command.
        void Page(string icon, string key, FilePage page, bool needsDocument)
        {
            var button = NavButton(icon, Loc.T(key), () =>
            {
                _filePage = page;
                BuildBackstage();
            });
            nav.Children.Add(button);
            _fileNav.Add((button, needsDocument, page));
        }

        void NavItem(string icon, string key, bool needsDocument, Func<System.Threading.Tasks.Task> command)
        {
            var button = NavButton(icon, Loc.T(key), () => RunFromBackstage(command));
            nav.Children.Add(button);
            _fileNav.Add((button, needsDocument, null));
        }

        void NavSeparator()
        {
            nav.Children.Add(new Border
            {
                Height = 1,
                Margin = new Thickness(6, 8),
                Background = this.Resource<IBrush>("RibbonBorderBrush"),
            });
        }

        Page("IconInfo", "File.Info", FilePage.Info, needsDocument: true);
        Page("IconOpen", "File.Open", FilePage.Open, needsDocument: false);
        NavSeparator();
        // Save and Save As re-read CurrentView when clicked and do nothing if no document is open
        // by then.
        NavItem("IconSave", "File.Save", true, () => CurrentView is { } view ? SaveAsync(view) : System.Threading.Tasks.Task.CompletedTask);
        NavItem("IconSaveAs", "File.SaveAs", true, () => CurrentView is { } view ? SaveCopyAsync(view) : System.Threading.Tasks.Task.CompletedTask);
        NavItem("IconPrint", "File.Print", true, PrintAsync);
        NavSeparator();
        NavItem("IconClose", "File.Close", true, () => Tabs.SelectedItem is TabItem tab ? CloseTabAsync(tab) : System.Threading.Tasks.Task.CompletedTask);
        NavItem("IconCloseAll", "File.CloseAll", true, CloseAllAsync);
        NavItem("IconExit", "File.Exit", false, () =>
        {
            Close();
            return System.Threading.Tasks.Task.CompletedTask;
        });

        var menu = new Border
        {
            Width = 210,
            Background = this.Resource<IBrush>("RibbonStripBrush"),
            BorderBrush = this.Resource<IBrush>("RibbonBorderBrush"),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = nav,
        };

        // The Info page is shown only with an open document; every other case shows the Open page.
        var content = CurrentView is not null && _filePage == FilePage.Info
            ? InfoPage(CurrentView)
            : OpenPage();
        var body = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = new Border { Padding = new Thickness(36, 24, 36, 24), Child = content } };

        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        layout.Children.Add(menu);
        Grid.SetColumn(body, 1);
        layout.Children.Add(body);

        Backstage.Child = layout;
        UpdateBackstageNav(CurrentView is not null);
    }

    private Button NavButton(string icon, string text, Action click)
    {
        // Stretched and left-aligned so every entry spans the menu width with its icon and text
        // lined up.
        var item = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Height = 38, Padding = new Thickness(14, 0), CornerRadius = new CornerRadius(5), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        content.Children.Add(new PathIcon { Width = 18, Height = 18, Foreground = this.Resource<IBrush>("RibbonIconBrush"), Data = this.Resource<Geometry>(icon) });
        content.Children.Add(new TextBlock { Text = text, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center });
        item.Content = content;
        item.Click += (_, _) => click();
        return item;
    }

    private static TextBlock Heading(string text) => new() { Text = text, FontSize = 22, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 14) };

    private TextBlock SubHeading(string text) => new() { Text = text, FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = this.Resource<IBrush>("RibbonIconBrush"), Margin = new Thickness(0, 18, 0, 8) };

    // Padded so every action on this screen is the same size.
    private static Button PageButton(string text, bool accent = false)
    {
        // The "accent" style class is the only thing that sets an accent button apart.
        var button = new Button { Content = text, FontSize = 12.5, MinHeight = 30, Padding = new Thickness(16, 4), VerticalContentAlignment = VerticalAlignment.Center };
        if (accent)
        {
            button.Classes.Add("accent");
        }

        return button;
    }
}
