/*
 * Sharing, cloud-folder export and digital-signature commands for the main window, all acting on
 * the current document view. Copy and show-in-folder hand the file to the clipboard or to the
 * platform's file manager. The cloud menu is built fresh on each click from CloudFolders, which
 * probes known sync-client locations and returns each existing folder once. Signing goes
 * BeginSigning → SignAsync → certificate choice → SignWithAsync; a visible signature first
 * switches to the area tool. Certificate details, the save picker for signed copies and the
 * signature bitmap are built by the helpers further down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Controls.Primitives;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PdfApp.Localization;

namespace PdfApp.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs a program with its arguments and captures standard output only, trimmed. It returns
    /// null if the process cannot start, throws, or outlasts the 10-second limit; on timeout the
    /// whole process tree is killed and the cancelled read ends up in the catch.
    /// </summary>
    internal static async Task<(int ExitCode, string Output)?> RunToolAsync(string program,
        params string[] arguments)
    {
        try
        {
            var info = new System.Diagnostics.ProcessStartInfo(program)
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            // ArgumentList passes each argument as its own item, so no quoting or escaping is
            // needed here.
            foreach (var argument in arguments) info.ArgumentList.Add(argument);

            using var process = System.Diagnostics.Process.Start(info);
            if (process == null) return null;
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // Declared after the process, so this registration is disposed first and the kill
            // callback cannot fire on an already disposed process once the method returns.
            using var stop = limit.Token.Register(() => process.Kill(entireProcessTree: true));
            var output = await process.StandardOutput.ReadToEndAsync(limit.Token);
            await process.WaitForExitAsync(limit.Token);
            return (process.ExitCode, output.Trim());
        }
        catch (Exception)
        {
            return null;
        }
    }

    // One copy of the document on the clipboard, so Ctrl+V pastes it into the other program.
    private async void OnCopyFileClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentView is not { } view || Clipboard is not { } clipboard) return;
        // The path returned here may differ from view.FilePath; that difference decides which
        // message is shown below.
        var path = await SharableFileAsync(view);
        if (path == null) return;
        try
        {
            // A null lookup is turned into an exception so it reaches the same failure message as
            // a clipboard error.
            var file = await StorageProvider.TryGetFileFromPathAsync(new Uri(path))
                       ?? throw new FileNotFoundException(path);
            await clipboard.SetFileAsync(file);
            ShowMessage(Loc.F(path == view.FilePath ? "Share.FileCopied" : "Share.CopyCopied",
                Path.GetFileName(path)));
        }
        catch (Exception ex)
        {
            ShowMessage(Loc.F("Share.Failed", ex.Message));
        }
    }

    private void OnShowInFolderClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentView == null) return;
        // Checked first so a deleted or moved file gets its own message instead of a generic
        // launch error.
        if (!File.Exists(CurrentView.FilePath))
        {
            ShowMessage(Loc.T("Share.FileGone"));
            return;
        }

        try
        {
            // On Windows, Explorer is given "/select," and the path as separate arguments so it
            // opens the folder with the file highlighted; elsewhere only the containing directory
            // is opened.
            if (OperatingSystem.IsWindows())
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe")
                { ArgumentList = { "/select,", CurrentView.FilePath } });
            else
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    OperatingSystem.IsMacOS() ? "open" : "xdg-open")
                { ArgumentList = { Path.GetDirectoryName(CurrentView.FilePath)! } });
        }
        catch (Exception ex)
        {
            ShowMessage(Loc.F("Share.Failed", ex.Message));
        }
    }

    // Save the document, edits included, straight into a sync folder.
    private void OnCloudFolderClick(object? sender, RoutedEventArgs e)
    {
        // The clicked control is needed as the anchor the flyout is shown at.
        if (sender is not Control anchor) return;
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        foreach (var (name, path) in CloudFolders())
        {
            var item = new MenuItem { Header = name };
            ToolTip.SetTip(item, path);
            // CurrentView is read when the item is clicked, not when the menu was built, so the
            // copy goes to whichever document is current at that moment.
            item.Click += async (_, _) =>
            {
                if (CurrentView != null) await SaveCopyAsync(CurrentView, path);
            };
            menu.Items.Add(item);
        }

        // The disabled placeholder appears only when no sync folder was found; the "other folder"
        // entry is always added after the separator.
        if (menu.Items.Count == 0)
            menu.Items.Add(new MenuItem { Header = Loc.T("Share.NoCloud"), IsEnabled = false });
        menu.Items.Add(new Separator());
        var other = new MenuItem { Header = Loc.T("Share.OtherFolder") };
        other.Click += async (_, _) =>
        {
            // Passing null instead of a folder marks the "other folder" choice.
            if (CurrentView != null) await SaveCopyAsync(CurrentView, null);
        };
        menu.Items.Add(other);
        menu.ShowAt(anchor);
    }

    // Every sync folder this machine knows of, each exactly once.
    private static List<(string Name, string Path)> CloudFolders()
    {
        var found = new List<(string, string)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Skips blank or missing paths and any path that throws, and removes duplicates by full
        // path ignoring case. The first name found for a folder wins, so the order of the probes
        // below decides each label.
        void Add(string name, string? path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return;
                if (seen.Add(Path.GetFullPath(path))) found.Add((name, path));
            }
            catch (Exception)
            {
            }
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // OneDrive exports its mounts, one variable per account; the folder name is the account's.
        foreach (var variable in new[] { "OneDriveConsumer", "OneDriveCommercial", "OneDrive" })
        {
            var path = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrEmpty(path))
                Add(Path.GetFileName(path.TrimEnd('\\', '/')), path);
        }

        // Dropbox keeps its own list of where it lives.
        foreach (var info in new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dropbox", "info.json"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dropbox", "info.json"),
            Path.Combine(home, ".dropbox", "info.json"),
        })
        {
            try
            {
                // Missing files and files over 1,000,000 bytes are skipped without reading.
                if (!File.Exists(info) || new FileInfo(info).Length > 1_000_000) continue;
                using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(info));
                // Each top-level property whose value is an object with a "path" counts as one
                // account; only the key "business" gets the business label. A failure anywhere in
                // one file is swallowed and the next file is tried.
                foreach (var account in document.RootElement.EnumerateObject())
                    if (account.Value.ValueKind == System.Text.Json.JsonValueKind.Object
                        && account.Value.TryGetProperty("path", out var dropboxPath))
                        Add(account.Name == "business" ? "Dropbox (business)" : "Dropbox",
                            dropboxPath.GetString());
            }
            catch (Exception)
            {
            }
        }
        // The default location is also probed; if info.json already listed it, the duplicate check
        // drops it.
        Add("Dropbox", Path.Combine(home, "Dropbox"));

        // Google Drive shows up in the drive list when it is mounted as a drive letter.
        if (OperatingSystem.IsWindows())
            foreach (var drive in DriveInfo.GetDrives())
                try
                {
                    // Only fixed drives that are ready are probed, and each drive has its own try,
                    // so one failing drive does not stop the loop.
                    if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                        Add("Google Drive", Path.Combine(drive.RootDirectory.FullName, "My Drive"));
                }
                catch (Exception)
                {
                }
        Add("Google Drive", Path.Combine(home, "Google Drive"));

        // iCloud Drive, where Apple puts it.
        Add("iCloud Drive", Path.Combine(home, "iCloudDrive"));
        // The returned list keeps probe order: OneDrive, Dropbox, Google Drive, iCloud Drive, Box.
        Add("iCloud Drive", Path.Combine(home, "Library", "Mobile Documents", "com~apple~CloudDocs"));

        Add("Box", Path.Combine(home, "Box"));
        return found;
    }

    private void OnSignVisibleClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentView is { } view) BeginSigning(view, visible: true);
    }

    private void OnSignInvisibleClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentView is { } view) BeginSigning(view, visible: false);
    }

    private void OnShowSignaturesClick(object? sender, RoutedEventArgs e)
    {
        CurrentView?.ShowPane(SidePane.Signatures);
        UpdateToolbar();
    }

    private async void OnCreateDigitalIdClick(object? sender, RoutedEventArgs e)
    {
        await CreateSigningIdAsync(this);
    }

    private void BeginSigning(PdfDocumentView view, bool visible)
    {
        // Signing is refused up front when the document's rights forbid changes or saving is
        // refused.
        if (view.RefusedBy(PdfRights.Change) || RefusesSaving(view)) return;

        if (visible)
        {
            // A visible signature needs somewhere to go: the click starts the field, the dragged
            // box picks the size.
            view.SetTool(AnnotationTool.SignArea);
            UpdateToolbar();
            return;
        }

        // An invisible signature goes straight to signing with no page (-1), no area and a zero
        // size; the task is not awaited.
        _ = SignAsync(view, -1, null, default);
    }

    private async Task AnnounceSignaturesAsync(PdfDocumentView view)
    {
        var existing = await view.SignaturesAsync();
        // The view is rechecked after the await so no count is announced for a document that is no
        // longer current.
        if (existing.Count > 0 && ReferenceEquals(CurrentView, view))
            ShowMessage(Loc.F("Sig.Found", existing.Count));
    }

    private async Task<bool> ConfirmSavingSignedAsync(PdfDocumentView view)
    {
        // The question is asked only when there are unsaved changes and the file already carries
        // signatures; any answer other than "save" gives false.
        if (!view.HasUnsavedChanges || (await view.SignaturesAsync()).Count == 0) return true;
        return await AskAsync(Loc.T("Sig.SaveTitle"), Loc.T("Sig.SaveText"),
            (Loc.T("Sig.SaveAnyway"), "save"), (Loc.T("Dlg.Cancel"), "cancel")) == "save";
    }

    private async Task SignAsync(PdfDocumentView view, int page, Avalonia.Rect? area, Size points)
    {
        // The tool is reset before the guards, so the sign-area tool is cleared even when signing
        // is refused.
        view.ResetTool();
        if (_pageToolBusy || view.RefusedBy(PdfRights.Change) || RefusesSaving(view)) return;

        var existing = await view.SignaturesAsync();
        // An already-signed file gets the new signature over a byte-identical copy of what it had,
        // so the earlier ones stay intact and the document is never reconstructed.
        var exact = view.Protection == null ? view.UnchangedFileBytes() : null;
        // The unchanged bytes are only used when there is no protection and the append check, run
        // off the UI thread, passes; otherwise exact becomes null and the existing-signature note
        // is shown instead.
        if (exact != null && !await Task.Run(() => PageTools.CanAppendSignature(exact))) exact = null;
        // The note key is null for an unsigned file, "Sig.NoteKept" when earlier signatures will
        // survive byte-for-byte and "Sig.NoteExisting" otherwise; a non-null area tells the
        // chooser the signature is visible.
        var choice = await ChooseSignCertificateAsync(area != null, points, existing.Count == 0 ? null
            : exact != null ? "Sig.NoteKept" : "Sig.NoteExisting");
        if (choice == null) return;
        await SignWithAsync(view, choice, page, area, points, existing, exact);
    }

    private static string DescribeCertificate(X509Certificate2 certificate)
    {
        // The true argument asks for the issuer's simple name rather than the subject's.
        var issuer = certificate.GetNameInfo(X509NameType.SimpleName, true);
        var until = certificate.NotAfter.ToString("d", CultureInfo.CurrentCulture);
        return $"{PdfSignatures.NameOf(certificate)} · {issuer} · {until}";
    }

    private async Task ShowCertificateAsync(Window owner, X509Certificate2 certificate)
    {
        var rows = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowSpacing = 7, ColumnSpacing = 14 };

        void AddRow(string key, string value)
        {
            // The row index is read before the new definition is added, so each call fills the
            // next empty row.
            var row = rows.RowDefinitions.Count;
            rows.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var label = new TextBlock { Text = Loc.T(key) };
            var text = new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(label, row);
            Grid.SetRow(text, row);
            Grid.SetColumn(text, 1);
            rows.Children.Add(label);
            rows.Children.Add(text);
        }

        // Splits hex into space-separated pairs; an odd length leaves a single final digit, e.g.
        // "0A1B2" gives "0A 1B 2".
        static string Grouped(string hex) =>
            string.Join(" ", Enumerable.Range(0, (hex.Length + 1) / 2)
                .Select(i => hex.Substring(i * 2, Math.Min(2, hex.Length - i * 2))));

        // The RSA size is tried first, then ECDsa; 0 means neither applies, and then only the
        // algorithm name is shown.
        var keySize = certificate.GetRSAPublicKey()?.KeySize ?? certificate.GetECDsaPublicKey()?.KeySize ?? 0;
        var keyName = certificate.PublicKey.Oid.FriendlyName ?? certificate.PublicKey.Oid.Value ?? string.Empty;
        // Self-signed is decided by comparing the raw encoded subject and issuer names.
        var selfSigned = certificate.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData);
        // Chain verification can be slow, so it runs off the UI thread before the window is built.
        var trusted = await Task.Run(() => certificate.Verify());

        AddRow("Sig.CertName", certificate.Subject);
        AddRow("Sig.CertIssuer", certificate.Issuer);
        AddRow("Sig.CertFrom", certificate.NotBefore.ToString("f", CultureInfo.CurrentCulture));
        AddRow("Sig.CertUntil", certificate.NotAfter.ToString("f", CultureInfo.CurrentCulture));
        AddRow("Sig.CertKey", keySize > 0 ? $"{keyName} {keySize}" : keyName);
        AddRow("Sig.CertSerial", Grouped(certificate.SerialNumber));
        AddRow("Sig.CertPrint", Grouped(certificate.GetCertHashString(HashAlgorithmName.SHA256)));
        // Trust wins over self-signed; self-signed is only reported for certificates that did not
        // verify.
        AddRow("Sig.CertTrust", Loc.T(trusted ? "Sig.CertTrustYes" : selfSigned ? "Sig.CertTrustSelf" : "Sig.CertTrustNo"));

        var window = new Window
        {
            Title = Loc.T("Sig.CertTitle"),
            Width = 500,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            FontSize = 12,
            FlowDirection = FlowDirection,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var close = FormDialog.DialogButton(Loc.T("Dlg.Close"));
        close.IsDefault = true;
        // Marked both default and cancel so Enter and Escape each close the dialog.
        close.IsCancel = true;
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Click += (_, _) => window.Close();
        var content = new StackPanel { Margin = new Thickness(16, 14, 16, 14), Spacing = 14 };
        content.Children.Add(rows);
        content.Children.Add(close);
        window.Content = content;
        await window.ShowDialog(owner);
    }

    private async Task<string?> PickSignedFileAsync(PdfDocumentView view)
    {
        var folder = Path.GetDirectoryName(view.FilePath);
        var options = new FilePickerSaveOptions
        {
            Title = Loc.T("Sig.SaveSigned"),
            SuggestedFileName = Path.GetFileNameWithoutExtension(view.FilePath) + " " + Loc.T("Sig.SignedSuffix") + ".pdf",
            DefaultExtension = "pdf",
        };
        // The picker starts in the document's folder when it has one.
        options.SuggestedStartLocation = string.IsNullOrEmpty(folder)
            ? null
            : await StorageProvider.TryGetFolderFromPathAsync(folder);
        options.FileTypeChoices = new[]
        {
            new FilePickerFileType(Loc.T("Pdf.File")) { Patterns = new[] { "*.pdf" } },
        };
        var file = await StorageProvider.SaveFilePickerAsync(options);
        var path = file?.TryGetLocalPath();
        // A choice with no local path, such as a non-file storage item, is treated like a cancel.
        if (string.IsNullOrEmpty(path)) return null;

        var full = Path.GetFullPath(path);
        // A target that is open in any view is refused, compared by full path ignoring case; the
        // path is returned as picked, not the full form.
        if (OpenViews().Any(other => string.Equals(Path.GetFullPath(other.FilePath), full,
                StringComparison.OrdinalIgnoreCase)))
        {
            ShowMessage(Loc.T("Sig.OpenFile"));
            return null;
        }
        return path;
    }

    private static byte[] SignaturePicture(string name, string? reason, string? place, SignatureLook look,
        bool frame, bool logo, Size points, double pixels = 1600)
    {
        var width = Math.Clamp(points.Width, 24, 2000);
        var height = Math.Clamp(points.Height, 12, 2000);
        // Width and height are clamped first, then the scale aims for about pixels across, kept
        // between 2 and 16, capped so the height stays under 3000 pixels, and never below 1. For
        // 200×50 points: 1600/200 = 8, 3000/50 = 60, so the scale is 8. For 100×2000: 16 is capped
        // at 1.5.
        var scale = Math.Max(1, Math.Min(Math.Clamp(pixels / width, 2, 16), 3000 / height));
        // The renderer gets the unclamped size along with the scale.
        using var bitmap = RenderSignature(name, reason, place, look, frame, logo, points, scale);
        using var stream = new MemoryStream();
        // The bitmap is returned as PNG bytes.
        bitmap.Save(stream, PngBitmapEncoderOptions.Default);
        return stream.ToArray();
    }

    private static Control LeafMark(double height, Color color)
    {
        var canvas = new Canvas { Width = 87, Height = 87 };
        // The offset moves the leaf paths, drawn around x 88–172 and y 104–186, into the 87-unit
        // canvas.
        var leaf = new Canvas { RenderTransform = new TranslateTransform(-87.5, -101.5) };
        leaf.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M92 186 C88 136 118 106 170 104 C172 152 142 184 92 186 Z"),
            Fill = new SolidColorBrush(color),
        });
        leaf.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M94 184 L148 126"),
            Stroke = Brushes.White,
            StrokeThickness = 7,
            StrokeLineCap = PenLineCap.Round,
        });
        canvas.Children.Add(leaf);
        // The Viewbox scales the mark uniformly to the requested height at low opacity, with
        // left-to-right flow forced so it is never mirrored.
        return new Viewbox
        {
            Height = height,
            Stretch = Stretch.Uniform,
            Opacity = 0.16,
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = canvas,
        };
    }
}
