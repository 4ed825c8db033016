/*
 * Handles the document-level commands of the main window: saving in place, closing all tabs, form
 * tools (field highlighting, reset, XFDF export and import, flattening), the Help windows,
 * language switching, default-PDF-app registration, the settings folder and copying diagnostic
 * details. Saving asks once per path before replacing a file and remembers the answer in
 * _replaceAgreed; a missing, read-only or unreadable target falls back to saving a copy. Field
 * highlighting is one static flag on PdfDocumentView shared by every open view and persisted in
 * Settings. Handlers that await a dialog or file operation check afterwards that the view is still
 * open or current before changing it, and flattening is guarded by the shared _pageToolBusy flag.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PdfApp.Localization;

namespace PdfApp.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true when there was nothing to save or the save succeeded, and false when refused,
    /// cancelled or failed. When the flow falls back to a copy, it returns the result of
    /// SaveCopyAsync.
    /// </summary>
    private async Task<bool> SaveAsync(PdfDocumentView view)
    {
        if (RefusesSaving(view)) return false;
        if (!view.HasUnsavedChanges)
        {
            ShowMessage(Loc.T("File.NothingToSave"));
            return true;
        }

        var path = view.FilePath;
        try
        {
            // A target that is gone or read-only cannot be overwritten, so the user is sent to
            // Save Copy with no suggested path. Any exception while checking the file also leads
            // there.
            if (!File.Exists(path) || new FileInfo(path).IsReadOnly)
            {
                ShowMessage(Loc.T("File.CannotReplace"));
                return await SaveCopyAsync(view, null);
            }
        }
        catch (Exception)
        {
            return await SaveCopyAsync(view, null);
        }

        // Agreement is remembered per path, so later saves of the same file skip this prompt. Any
        // answer other than "replace" or "copy", such as closing the dialog, cancels the save.
        if (!_replaceAgreed.Contains(path))
        {
            var answer = await AskAsync(Loc.T("File.ReplaceTitle"),
                Loc.F("File.ReplaceText", Path.GetFileName(path)),
                (Loc.T("File.Replace"), "replace"),
                (Loc.T("Dlg.SaveCopy"), "copy"),
                (Loc.T("Dlg.Cancel"), "cancel"));
            if (answer == "copy") return await SaveCopyAsync(view, null);
            if (answer != "replace") return false;
            _replaceAgreed.Add(path);
        }

        // This runs after the replace agreement is recorded, so declining here cancels this save
        // but does not reset that agreement.
        if (!await ConfirmSavingSignedAsync(view)) return false;

        try
        {
            await view.SaveInPlaceAsync();
            ShowMessage(Loc.F("File.Saved", Path.GetFileName(path)));
            // The file enters the recent list only after the in-place write has succeeded.
            RecentFiles.Add(path);
            return true;
        }
        catch (Exception ex)
        {
            ShowMessage(Loc.F("Err.Save", ex.Message));
            return false;
        }
    }

    private async Task CloseAllAsync()
    {
        // The loop works on a snapshot because closing a tab removes it from Tabs.Items. Each tab
        // is selected first so any prompt refers to the visible document.
        foreach (var tab in Tabs.Items.OfType<TabItem>().ToList())
        {
            Tabs.SelectedItem = tab;
            // The first refused close stops the loop, and the remaining tabs stay open.
            if (!await CloseTabAsync(tab)) return;
        }
    }

    // ---------- filling in forms ----------

    private void SetUpFormTab()
    {
        // A missing setting (null) or any value other than "0" turns highlighting on, so it
        // defaults to enabled.
        PdfDocumentView.HighlightFields = Settings.Get("highlightfields") != "0";
    }

    private void UpdateFormTab(PdfDocumentView? view)
    {
        HighlightFieldsToggle.IsChecked = PdfDocumentView.HighlightFields;
        // The highlight flag is global, but the grid belongs to each view and shows as off when no
        // document is open.
        FormGridToggle.IsChecked = view?.GridVisible ?? false;
    }

    private void OnHighlightFieldsClick(object? sender, RoutedEventArgs e)
    {
        PdfDocumentView.HighlightFields = !PdfDocumentView.HighlightFields;
        Settings.Set("highlightfields", PdfDocumentView.HighlightFields ? "1" : "0");
        // The flag is static, so every open view is refreshed, not just the current one.
        foreach (var open in OpenViews()) open.RefreshFieldLook();
        UpdateToolbar();
    }

    private async void OnResetFormClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentView is not { } view) return;
        if (!view.HasForm)
        {
            ShowMessage(Loc.T("Form.NoFields"));
            return;
        }
        var answer = await AskAsync(Loc.T("Form.ResetTitle"), Loc.T("Form.ResetAsk"),
            (Loc.T("Cmd.ResetForm"), "reset"), (Loc.T("Dlg.Cancel"), "cancel"));
        // The confirmation is awaited, and the tab may have been closed in the meantime.
        if (answer != "reset" || !OpenViews().Contains(view)) return;

        var cleared = view.ResetForm();
        UpdateToolbar();
        // ResetForm reports how many fields it cleared. Zero gets its own message instead of "0
        // cleared".
        ShowMessage(cleared == 0 ? Loc.T("Form.ResetNothing") : Loc.F("Form.ResetDone", cleared));
    }

    private async void OnExportFormDataClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentView is not { } view) return;
        var values = view.FormValues();
        // The check uses the exported values, so a form whose fields yield no values is reported
        // the same way as a document with no form.
        if (values.Count == 0)
        {
            ShowMessage(Loc.T("Form.NoFields"));
            return;
        }

        // For "report.pdf" the suggestion is the Form.DataName text formatted with "report", plus
        // ".xfdf". It starts in the PDF's folder, or has no start location when the folder is
        // empty.
        var documentName = Path.GetFileNameWithoutExtension(view.FilePath);
        var folder = Path.GetDirectoryName(view.FilePath);
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Dlg.ExportFormTitle"),
            SuggestedFileName = Loc.F("Form.DataName", documentName) + ".xfdf",
            DefaultExtension = "xfdf",
            SuggestedStartLocation = string.IsNullOrEmpty(folder) ? null : await StorageProvider.TryGetFolderFromPathAsync(folder),
            FileTypeChoices = new[]
            {
                new FilePickerFileType(Loc.T("Dlg.FormDataFiles")) { Patterns = new[] { "*.xfdf" } }
            }
        });
        // A cancelled picker or a non-local storage item gives no path, and the handler returns
        // without a message.
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return;

        // Full paths are compared case-insensitively, so relative or differently cased forms of
        // the open PDF's path are also rejected.
        if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(view.FilePath), StringComparison.OrdinalIgnoreCase))
        {
            // Writing XFDF over the PDF would destroy it
            ShowMessage(Loc.T("Save.Original"));
            return;
        }

        try
        {
            var xml = FormFields.ExportXfdf(values, Path.GetFileName(view.FilePath));
            // The UTF8Encoding(false) argument writes UTF-8 without a byte-order mark.
            await File.WriteAllTextAsync(path, xml, new UTF8Encoding(false));
            ShowMessage(Loc.F("Form.Exported", values.Count, path));
        }
        catch (Exception ex) { ShowMessage(Loc.F("Export.Failed", ex.Message)); }
    }

    private async void OnImportFormDataClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentView is not { } view) return;
        if (!view.HasForm)
        {
            ShowMessage(Loc.T("Form.NoFields"));
            return;
        }

        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Dlg.ImportFormTitle"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(Loc.T("Dlg.FormDataFiles")) { Patterns = new[] { "*.xfdf", "*.xml" } }
            }
        });
        // A cancelled picker returns an empty list.
        var path = picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
        if (string.IsNullOrEmpty(path)) return;

        try
        {
            // The size is checked before reading, so a file over MaxXfdfBytes is never loaded into
            // memory.
            if (new FileInfo(path).Length > MaxXfdfBytes)
            {
                ShowMessage(Loc.T("Import.TooLarge"));
                return;
            }
            var xml = await File.ReadAllTextAsync(path);
            // Parsing runs on the thread pool to keep the UI responsive.
            var values = await Task.Run(() => FormFields.ReadXfdf(xml));
            if (!OpenViews().Contains(view)) return;  // closed while reading
            var (imported, skipped) = view.ImportFormValues(values);
            UpdateToolbar();
            // With 0 imported the "none" message wins. With, say, 5 imported and 2 skipped the
            // skipped count is shown, and with 5 and 0 only the imported count.
            ShowMessage(imported == 0 ? Loc.T("Form.ImportNone")
                : skipped > 0 ? Loc.F("Form.ImportedSkipped", imported, skipped) : Loc.F("Form.Imported", imported));
        }
        catch (System.Xml.XmlException) { ShowMessage(Loc.T("Import.NotXfdf")); }
        catch (Exception ex) { ShowMessage(Loc.F("Import.Failed", ex.Message)); }
    }

    private async void OnFlattenFormClick(object? sender, RoutedEventArgs e)
    {
        // The busy flag stops a second page tool from starting while one is running. A selected
        // tab is required because EditPagesAsync works on it.
        if (CurrentView is not { } view || Tabs.SelectedItem is not TabItem tab || _pageToolBusy) return;
        if (!view.HasForm)
        {
            ShowMessage(Loc.T("Form.NoFields"));
            return;
        }

        var dialog = new FormDialog(Loc.T("Form.FlattenTitle"), Loc.T("Cmd.FlattenForm"), FlowDirection, 400);
        dialog.AddNote(Loc.T("Form.FlattenNote"));
        // The confirmation is awaited, so the edit goes ahead only if the same view is still
        // current.
        if (!await dialog.ShowAsync(this) || !ReferenceEquals(CurrentView, view)) return;

        // The flag is cleared in finally, so a failed flatten does not leave page tools locked.
        _pageToolBusy = true;
        try
        {
            // The lambda sets this through its out parameter and it is read after EditPagesAsync
            // returns. If the lambda never runs, the message reports 0.
            var flattened = 0;
            await EditPagesAsync(tab, view, pdf => PageTools.FlattenForm(pdf, out flattened), "", view.CurrentPage, false);
            ShowMessage(Loc.F("Form.Flattened", flattened));
        }
        catch (Exception ex) { ShowMessage(Loc.F("Pages.Failed", ex.Message)); }
        finally { _pageToolBusy = false; }
    }

    // ---------- Help menu ----------

    private void OnShortcutsClick(object? sender, RoutedEventArgs e)
    {
        // Key badges go in the auto-width first column and action descriptions fill the second,
        // while group headings span both columns.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 18, RowSpacing = 5 };
        foreach (var (group, keys) in Shortcuts)
        {
            var groupLabel = new TextBlock
            {
                Text = Loc.T(group),
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, grid.RowDefinitions.Count == 0 ? 0 : 8, 0, 0),
            };
            AddShortcutRow(groupLabel);
            foreach (var (keyText, actionKey) in keys)
            {
                var keyBadge = new Border
                {
                    Child = new TextBlock { Text = keyText.Replace("{wheel}", Loc.T("Keys.Wheel")), FlowDirection = FlowDirection.LeftToRight },
                    Padding = new Thickness(6, 1),
                    CornerRadius = new CornerRadius(3),
                    BorderThickness = new Thickness(1),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(70, 128, 128, 128)),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                };
                var action = new TextBlock { Text = Loc.T(actionKey), Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap };
                AddShortcutRow(keyBadge, action);
            }
        }

        var commandLine = new TextBlock { Text = Loc.T("Keys.CommandLine"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 0) };
        AddShortcutRow(commandLine);
        // The example command is fixed text, kept left-to-right and selectable so it can be
        // copied.
        var commandExample = new SelectableTextBlock
        {
            Text = "AwraqPDF.exe \"file1.pdf\" \"file2.pdf\"",
            FontFamily = new FontFamily("Consolas, Cascadia Mono, monospace"),
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        AddShortcutRow(commandExample);
        var commandNote = new TextBlock
        {
            Text = Loc.T("Keys.CommandLineNote"),
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap,
        };
        AddShortcutRow(commandNote);

        ShowInfoWindow(Loc.T("Cmd.Shortcuts"), grid, 460, 560);

        // Each call appends one Auto row, using the current row count as its index, so rows appear
        // in call order. A single control spans every column, and a pair goes into columns 0 and
        // 1.
        void AddShortcutRow(Control first, Control? second = null)
        {
            var rowIndex = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.Children.Add(first);
            Grid.SetRow(first, rowIndex);
            Grid.SetColumn(first, 0);
            if (second is null)
            {
                Grid.SetColumnSpan(first, grid.ColumnDefinitions.Count);
                return;
            }

            grid.Children.Add(second);
            Grid.SetRow(second, rowIndex);
            Grid.SetColumn(second, 1);
        }
    }

    private void OnLicencesClick(object? sender, RoutedEventArgs e)
    {
        var sec = new StackPanel { Spacing = 14 };
        sec.Children.Add(new TextBlock { Text = Loc.T("Help.Eula"), FontWeight = FontWeight.SemiBold, FontSize = 13 });
        sec.Children.Add(new SelectableTextBlock { Text = Notices.Eula, TextWrapping = TextWrapping.Wrap, FontSize = 11.5 });
        // A one-pixel translucent grey rule separates the two notices.
        sec.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromArgb(70, 128, 128, 128)) });
        sec.Children.Add(new TextBlock { Text = Loc.T("Help.ThirdParty"), FontWeight = FontWeight.SemiBold, FontSize = 13 });
        // Third-party notices are forced left-to-right regardless of the interface language.
        sec.Children.Add(new SelectableTextBlock { Text = Notices.ThirdParty(), TextWrapping = TextWrapping.Wrap, FlowDirection = FlowDirection.LeftToRight, FontSize = 11.5 });
        ShowInfoWindow(Loc.T("Cmd.Licences"), sec, 640, 600);
    }

    private void OnPrivacyClick(object? sender, RoutedEventArgs e) =>
        ShowInfoWindow(Loc.T("Cmd.Privacy"), new SelectableTextBlock { Text = Notices.Privacy, TextWrapping = TextWrapping.Wrap, FontSize = 12 }, 640, 600);

    /// <summary>A large readable window: scrolling, text that can be copied.</summary>
    private void ShowInfoWindow(string title, Control content, double width, double height)
    {
        // The window inherits the owner's flow direction and opens centred on it.
        var window = new Window
        {
            Title = title,
            Width = width,
            Height = height,
            MinWidth = 320,
            MinHeight = 240,
            ShowInTaskbar = false,
            FontSize = 12,
            FlowDirection = FlowDirection,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var close = FormDialog.DialogButton(Loc.T("Dlg.Close"));
        close.Classes.Add("accent");
        // Being both default and cancel, the button closes the window on Enter as well as Escape.
        close.IsDefault = true;
        close.IsCancel = true;
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Margin = new Thickness(16, 8, 16, 12);
        close.Click += (_, _) => window.Close();
        var panel = new DockPanel();
        // The button is docked and added first because a DockPanel's last child fills the
        // remaining space, here the scroll viewer.
        DockPanel.SetDock(close, Dock.Bottom);
        panel.Children.Add(close);
        panel.Children.Add(new ScrollViewer
        {
            Content = new Border { Child = content, Padding = new Thickness(16, 14, 16, 6) },
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        });
        window.Content = panel;
        // The returned task is not awaited, so this method returns at once while the window stays
        // modal to its owner.
        window.ShowDialog(this);
    }

    // ---------- language ----------

    private void OnLanguageMenuOpening(object? sender, EventArgs e)
    {
        // The two check marks follow the right-to-left flag, treating right-to-left as Arabic and
        // anything else as English.
        LanguageEnglish.IsChecked = !Loc.IsRightToLeft;
        LanguageArabic.IsChecked = Loc.IsRightToLeft;
    }

    private void OnSetLanguageClick(object? sender, RoutedEventArgs e)
    {
        // The language code comes from the menu item's Tag. Senders without a string Tag are
        // ignored.
        if (sender is Control { Tag: string language })
            Loc.SetLanguage(language);
    }

    // ---------- default PDF app ----------

    private async void OnDefaultAppClick(object? sender, RoutedEventArgs e)
    {
        if (OperatingSystem.IsLinux())
        {
            await MakeDefaultOnLinuxAsync();
            return;
        }
        // Platforms other than Linux and Windows only get a message.
        if (!OperatingSystem.IsWindows())
        {
            ShowMessage(Loc.T("Default.WindowsOnly"));
            return;
        }
        if (IsDefaultPdfApp())
        {
            ShowMessage(Loc.T("Default.Already"));
            return;
        }
        var scope = RegisteredScope();
        if (scope is null)
        {
            ShowMessage(Loc.T("Default.NotInstalled"));
            return;
        }
        // The user completes the change in the Windows default-apps settings page. The query
        // carries the scope found in the registry and the escaped registered name.
        var uri = new Uri("ms-settings:defaultapps?" + scope + "=" + Uri.EscapeDataString(RegisteredName));
        if (await Launcher.LaunchUriAsync(uri))
            ShowMessage(Loc.T("Default.Opened"));
        else
            ShowMessage(Loc.T("Default.Failed"));
    }

    private async Task MakeDefaultOnLinuxAsync()
    {
        // A null result means the tool could not be run, which is reported as a failure.
        var current = await RunToolAsync("xdg-mime", "query", "default", "application/pdf");
        if (current is null)
        {
            ShowMessage(Loc.T("Default.LinuxFailed"));
            return;
        }
        // The reported default must match DesktopFile exactly, using an ordinal comparison.
        if (string.Equals(current.Value.Output, DesktopFile, StringComparison.Ordinal))
        {
            ShowMessage(Loc.T("Default.Already"));
            return;
        }
        // Only set the association when the desktop file is installed
        var home = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        var installed = new[] { Path.Combine(home, "applications"), "/usr/share/applications", "/usr/local/share/applications" }
            .Any(folder => File.Exists(Path.Combine(folder, DesktopFile)));
        if (!installed)
        {
            ShowMessage(Loc.T("Default.NotInstalled"));
            return;
        }
        var result = await RunToolAsync("xdg-mime", "default", DesktopFile, "application/pdf");
        // Success needs both a result and exit code 0. A null result or a non-zero code shows the
        // failure message.
        ShowMessage(Loc.T(result is { ExitCode: 0 } ? "Default.Set" : "Default.LinuxFailed"));
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool IsDefaultPdfApp()
    {
        // The user's chosen ProgId for .pdf is read under HKCU. A missing key or value gives null,
        // which counts as not default.
        using var choice = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.pdf\UserChoice");
        return string.Equals(choice?.GetValue("ProgId") as string, ProgId, StringComparison.OrdinalIgnoreCase);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? RegisteredScope()
    {
        const string key = @"Software\RegisteredApplications";
        // The current-user registration is checked before the machine-wide one. The returned
        // string becomes the ms-settings scope parameter.
        static bool In(Microsoft.Win32.RegistryKey root)
        {
            using var apps = root.OpenSubKey(key);
            return apps?.GetValue(RegisteredName) is not null;
        }
        if (In(Microsoft.Win32.Registry.CurrentUser)) return "registeredAppUser";
        if (In(Microsoft.Win32.Registry.LocalMachine)) return "registeredAppMachine";
        return null;
    }

    // ---------- settings folder ----------

    private async void OnSettingsFolderClick(object? sender, RoutedEventArgs e)
    {
        var folder = Settings.Folder;
        try
        {
            // The folder is created first so the launcher has something to open. A refused launch
            // or any exception shows the path instead, wrapped by Ltr.
            Directory.CreateDirectory(folder);
            var opened = await Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(folder));
            if (!opened) ShowMessage(Ltr(folder));
        }
        catch (Exception) { ShowMessage(Ltr(folder)); }
    }

    private async void OnCopyDetailsClick(object? sender, RoutedEventArgs e)
    {
        // The version is limited to three components, for example 1.4.2, or "?" when the assembly
        // has none.
        var version = typeof(Views.MainWindow).Assembly.GetName().Version?.ToString(3) ?? "?";
        var details = new StringBuilder()
            .AppendLine($"Awraq PDF {version}")
            .AppendLine($"OS: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})")
            .AppendLine($".NET: {RuntimeInformation.FrameworkDescription}")
            .AppendLine($"Language: {Loc.Language}; system UI culture: {CultureInfo.CurrentUICulture.Name}")
            .AppendLine($"Theme: {Settings.Get("theme") ?? "system"}; dark pages: {Settings.Get("nightpages") ?? "off"}")
            .AppendLine($"Screen scaling: {(RenderScaling * 100).ToString("0", CultureInfo.InvariantCulture)}%")
            .AppendLine($"Open documents: {Tabs.Items.Count}")
            .ToString();
        // When no clipboard is available nothing is copied and no message is shown.
        if (Clipboard is { } clipboard)
        {
            await clipboard.SetTextAsync(details);
            ShowMessage(Loc.T("Details.Copied"));
        }
    }
}
