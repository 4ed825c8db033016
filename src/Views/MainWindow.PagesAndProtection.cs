/*
 * Runs page commands and protection settings for the document in the selected tab. Commands that
 * change pages go through EditPagesAsync: it takes the view's printable bytes, transforms them on
 * a worker thread, and pushes the old bytes onto the view's PageHistory. ReplaceView then mounts a
 * new view built from the result and restores zoom, rotation, layout, pane and scroll position.
 * UndoLastChange pops that history, but only after annotation undo is used up. Protection handlers
 * keep a PdfProtection on the view and set SecurityChanged; unlocking checks the owner password
 * against the file on disk. The _pageToolBusy flag stops a second page command from starting while
 * one is still awaiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PdfApp.Localization;

namespace PdfApp.Views;

/// <summary>
/// The Pages tab. Each command rewrites the document into a new one (a page
/// cannot really be edited in PDF), so every edit goes through one path that
/// keeps the reading position, the markings and a way to go back.
/// </summary>
public partial class MainWindow
{
    // A command names only the tool; it works on the selected pages.
    private async Task RunPageCommandAsync(string command)
    {
        // Returns quietly when no document is showing or a page command is still running. The busy
        // flag is cleared only in the finally block, so a click made during an await is dropped,
        // not queued.
        if (CurrentView is not { } view || Tabs.SelectedItem is not TabItem tab || _pageToolBusy)
            return;

        // The selection is read once and captured by the lambdas below, so each edit uses the
        // pages selected when the command began. For example, rotate-right with [2, 3] becomes
        // Rotate(pdf, [2, 3], 90).
        var pages = view.SelectedPages;
        // Either right is enough. This gate covers every command, including extract and split, and
        // it shows a message here instead of throwing.
        if (!view.Can(PdfRights.Assemble) && !view.Can(PdfRights.Change))
        {
            ShowMessage(Loc.T("Prot.NoChange"));
            return;
        }

        _pageToolBusy = true;
        try
        {
            switch (command)
            {
                case "rotate-right" or "rotate-left" or "rotate-180":
                {
                    // Right gives 90 and left gives -90. Only rotate-180 reaches the last branch,
                    // which gives 180.
                    int degrees = command == "rotate-right" ? 90 : command == "rotate-left" ? -90 : 180;
                    await EditPagesAsync(tab, view,
                        pdf => PageTools.Rotate(pdf, pages, degrees),
                        Loc.F("Pages.Rotated", pages.Count), pages[0]);
                    break;
                }

                case "delete":
                    // Deleting is refused when the selection covers the whole document, such as 5
                    // selected out of 5 pages. The break leaves the switch with no edit and no
                    // history entry.
                    if (pages.Count >= view.PageCount)
                    {
                        ShowMessage(Loc.T("Pages.KeepOne"));
                        break;
                    }
                    await EditPagesAsync(tab, view,
                        pdf => PageTools.Delete(pdf, pages),
                        Loc.F("Pages.Deleted", pages.Count), pages[0]);
                    break;

                // Blank page after the last selected page.
                case "insert-blank":
                {
                    // Takes the last entry of the selection plus one. With [1, 4] this gives after
                    // = 5, so the blank page becomes index 5 and the view moves there.
                    int after = pages[^1] + 1;
                    await EditPagesAsync(tab, view,
                        pdf => PageTools.InsertBlank(pdf, after),
                        Loc.F("Pages.Inserted", 1, after), after);
                    break;
                }

                case "insert-file":
                    // Uses the same position rule as insert-blank: just after the last selected
                    // entry.
                    await InsertFileAsync(tab, view, pages[^1] + 1);
                    break;

                case "merge":
                    await MergeAsync(tab, view);
                    break;

                case "extract":
                    await ExtractAsync(view, pages);
                    break;

                case "split":
                    await SplitAsync(view);
                    break;

                default:
                    // Any other command is passed on with the same tab, view and selection.
                    await RunMorePageCommandsAsync(command, tab, view, pages);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Errors from pickers, file reads and writes, or a transform all end up here as a
            // message. A transform that throws leaves the view and its history unchanged, because
            // history is pushed only after the transform succeeds.
            ShowMessage(Loc.F("Pages.Failed", ex.Message));
        }
        finally
        {
            // Cleared on both success and failure, so the page tools never stay blocked.
            _pageToolBusy = false;
        }
    }

    /// <summary>
    /// Changes the file behind this tab and shows the result: bytes in, same
    /// view with the result, and the previous bytes kept so the edit can be undone.
    /// </summary>
    private async Task EditPagesAsync(
        TabItem tab, PdfDocumentView view,
        Func<byte[], byte[]> edit, string message, int focusPage, bool keepPlace = false)
    {
        // Repeats the rights check for callers that skip RunPageCommandAsync. It throws so the
        // caller's catch can report it.
        if (!view.Can(PdfRights.Assemble) && !view.Can(PdfRights.Change))
            throw new InvalidOperationException(Loc.T("Prot.NoChange"));

        // Read now because the old view is disposed in ReplaceView, and the closing message
        // depends on it.
        bool hadAnnotations = view.HasAnnotations;
        // The same bytes feed the edit and become the history entry, so undo goes back to this
        // in-memory state, not to the file on disk.
        var current = await view.GetPrintableBytesAsync();
        // The transform runs off the UI thread. If it throws, nothing below runs.
        byte[] edited = await Task.Run(() => edit(current));

        view.PageHistory.Push(current);   // before ReplaceView, which carries it over
        ReplaceView(tab, view, edited, focusPage, keepPlace);
        // The extra note is added only when the old view had annotations.
        ShowMessage(hadAnnotations ? message + " " + Loc.T("Pages.AnnotationsBaked") : message);
    }

    /// <summary>
    /// Swaps a tab's document for new bytes while keeping how it was being read.
    /// </summary>
    private void ReplaceView(TabItem tab, PdfDocumentView old, byte[] bytes, int focusPage, bool keepPlace = false)
    {
        // Offset and page are captured now for the posted callback at the end, which runs after
        // the new view is laid out.
        var offset = old.ScrollOffset;
        int page = old.CurrentPage;
        // The old view is passed to the new one, and WireView hooks it up before it is mounted.
        var view = new PdfDocumentView(old.FilePath, bytes, old);
        WireView(view);
        double zoom = old.Zoom;
        int rotation = old.ViewRotation;
        // Setting Content mounts the new view; the old one is disposed right after.
        tab.Content = view;
        old.Dispose();

        // After mounting, when the viewport has its real size.
        view.SetZoom(zoom);
        // A view rotation of 0 needs no call.
        if (rotation != 0)
            view.RotateView(rotation);

        // How the pages are laid out survives the edit.
        view.SetLayout(old.Layout, old.CoverAlone);
        // Grid visibility, the side pane and the scale are copied across, so only the document
        // content changes.
        view.SetGridVisible(old.GridVisible);
        view.ShowPane(old.Pane);
        view.Scale = old.Scale;

        // After the layout, so the page is found where it now is.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // A paged layout shows the page's band first; the offset is set again only when
            // it is not the page's top, so the page kept stays the current one.
            // The band is measured before the offset is set, so its width is not cut back to 0.
            if (keepPlace && old.Layout is PageLayout.SinglePage or PageLayout.TwoPages) { view.GoToPage(page); view.UpdateLayout(); }
            // Without keepPlace the view jumps to the edit's focus page. For example, merging into
            // an 8-page document focuses index 8, the first appended page. With keepPlace the old
            // offset is put back, but only if the layout moved it.
            if (!keepPlace) view.GoToPage(focusPage);
            else if (view.ScrollOffset != offset) view.ScrollOffset = offset;
        }, Avalonia.Threading.DispatcherPriority.Background);

        // Runs right away, before the posted position callback.
        UpdateToolbar();
    }

    /// <summary>
    /// Takes back the last annotation change; when there is none, goes back
    /// to the document as it was before the last page edit.
    /// </summary>
    private void UndoLastChange()
    {
        // Undo always acts on the selected tab.
        if (CurrentView is not { } view || Tabs.SelectedItem is not TabItem tab) return;

        // Annotation undo comes first. Page history is used only when no annotation step is left.
        if (view.CanUndoAnnotations)
        {
            view.Undo();
            return;
        }

        // Bytes are restored only when the view has no annotations; otherwise this branch does
        // nothing. An empty history also does nothing.
        if (view.PageHistory.Count > 0 && !view.HasAnnotations)
        {
            // While a content tool is in use, the place is kept and content editing stays on.
            var keep = PdfDocumentView.IsContentTool(view.Tool) ? view.Tool : (AnnotationTool?)null;
            // The new view stays on the current page. The scroll offset is kept only when a
            // content tool was active.
            ReplaceView(tab, view, view.PageHistory.Pop(), view.CurrentPage, keepPlace: keep is not null);
            // CurrentView is used because view has already been disposed and replaced. EditContent
            // is selected whichever content tool was active before.
            if (keep is not null) CurrentView?.SetTool(AnnotationTool.EditContent);
            ShowMessage(Loc.T("Pages.Undone"));
        }
    }

    /// <summary>
    /// Places the pages of another file at the given position.
    /// </summary>
    private async Task InsertFileAsync(TabItem tab, PdfDocumentView view, int index)
    {
        // An empty list means the picker was cancelled or the file had no local path.
        var files = await PickPdfFilesAsync(Loc.T("Dlg.InsertTitle"), allowMultiple: false);
        if (files.Count == 0)
            return;

        // The whole file is read before the edit, so a read error stops the command before
        // anything changes.
        byte[] other = await File.ReadAllBytesAsync(files[0]);
        // Set through the out parameter inside the worker lambda. It is read only after
        // EditPagesAsync has been awaited, so it holds the real count.
        int added = 0;
        // Decided before the edit, because the view is replaced during it.
        string baked = view.HasAnnotations ? " " + Loc.T("Pages.AnnotationsBaked") : "";
        await EditPagesAsync(tab, view,
            pdf => PageTools.Insert(pdf, index, other, out added),
            "", index);   // the count is only said once it's known
        // The message is built here because the inserted page count is known only after the
        // transform.
        ShowMessage(Loc.F("Pages.Inserted", added, index) + baked);
    }

    /// <summary>
    /// Appends the picked files in picker order. Example: an 8-page document plus files of 3 and 4
    /// pages gives added = 7, and the view focuses index 8.
    /// </summary>
    private async Task MergeAsync(TabItem tab, PdfDocumentView view)
    {
        var files = await PickPdfFilesAsync(Loc.T("Dlg.MergeTitle"), allowMultiple: true);
        if (files.Count == 0)
            return;

        var others = new List<byte[]>();
        // Files are read one at a time. A failed read throws before any edit is made.
        foreach (string file in files)
            others.Add(await File.ReadAllBytesAsync(file));

        int added = 0;
        int first = view.PageCount;   // the new pages start where the old ones ended
        string baked = view.HasAnnotations ? " " + Loc.T("Pages.AnnotationsBaked") : "";
        await EditPagesAsync(tab, view,
            pdf => PageTools.Append(pdf, others, out added),
            "", first);
        ShowMessage(Loc.F("Pages.Merged", added, files.Count) + baked);
    }

    private async Task ExtractAsync(PdfDocumentView view, IReadOnlyList<int> pages)
    {
        string baseName = Path.GetFileNameWithoutExtension(view.FilePath);
        // Example: Report.pdf with pages [0, 1, 2, 5] suggests "Report (1-3, 6).pdf".
        string target = $"{baseName} ({DescribePages(pages)}).pdf";

        // Null means the picker was cancelled or the chosen target is the open file itself.
        string? path = await PickSavePathAsync(Loc.T("Dlg.ExtractTitle"), target, view);
        if (path is null) return;

        // Extracts from the current in-memory state, unsaved edits included. The view and its
        // history stay untouched.
        byte[] pdf = await view.GetPrintableBytesAsync();
        byte[] part = await Task.Run(() => PageTools.Extract(pdf, pages));
        await File.WriteAllBytesAsync(path, part);
        ShowMessage(Loc.F("Pages.Extracted", pages.Count, path));
    }

    private async Task SplitAsync(PdfDocumentView view)
    {
        var dialog = new SplitDialog(view.PageCount, FlowDirection);
        await dialog.ShowDialog(this);
        // A non-positive PagesPerFile means the dialog gave no result, so nothing is split.
        if (dialog.PagesPerFile <= 0)
            return;

        // Next to the original, like Save; each part gets its page range in the name.
        string? folder = System.IO.Path.GetDirectoryName(view.FilePath);
        // Starts at the file's folder when FilePath has one; otherwise no start location is given.
        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Loc.T("Dlg.SplitFolder"),
            SuggestedStartLocation = string.IsNullOrEmpty(folder) ? null
                : await StorageProvider.TryGetFolderFromPathAsync(folder),
            AllowMultiple = false,
        });
        // Null or empty when cancelled or when the folder has no local path.
        string? target = picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
        if (string.IsNullOrEmpty(target)) return;

        byte[] pdf = await view.GetPrintableBytesAsync();
        // Each part comes back as its first page, last page and bytes, and the parts are written
        // in that order.
        var parts = await Task.Run(() => PageTools.Split(pdf, dialog.PagesPerFile));
        string name = System.IO.Path.GetFileNameWithoutExtension(view.FilePath);
        foreach (var (first, last, bytes) in parts)
        {
            // A one-page part gets a single number; any other part gets "first-last".
            string range = first == last ? $"{first}" : $"{first}-{last}";
            // Existing files are never overwritten; a numbered name is used instead.
            string dest = UniquePath(System.IO.Path.Combine(target, $"{name} ({range}).pdf"));
            await File.WriteAllBytesAsync(dest, bytes);
        }
        ShowMessage(Loc.F("Pages.Split", parts.Count, target));
    }

    // ---- file pickers ------------------------------------------------

    private async Task<List<string>> PickPdfFilesAsync(string title, bool allowMultiple)
    {
        // Only *.pdf files are offered.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = allowMultiple,
            FileTypeFilter = [new FilePickerFileType(Loc.T("Pdf.File")) { Patterns = ["*.pdf"] }],
        });
        // Entries without a local path are dropped, so the list can be shorter than the selection.
        return files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
    }

    private async Task<string?> PickSavePathAsync(string title, string suggestedName, PdfDocumentView view)
    {
        // Starts next to the original.
        string? folder = System.IO.Path.GetDirectoryName(view.FilePath);
        var options = new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = "pdf",
            SuggestedStartLocation = string.IsNullOrEmpty(folder) ? null
                : await StorageProvider.TryGetFolderFromPathAsync(folder),
            FileTypeChoices = [new FilePickerFileType(Loc.T("Pdf.File")) { Patterns = ["*.pdf"] }],
        };
        // Returns null when the dialog is cancelled, which the null-conditional below handles.
        var picked = await StorageProvider.SaveFilePickerAsync(options);
        string? path = picked?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path))
            return null;

        // Both paths are made absolute and compared case-insensitively, so a relative path or a
        // different casing of the open file is still refused. This keeps an extract from
        // overwriting the document being read.
        if (string.Equals(System.IO.Path.GetFullPath(path), System.IO.Path.GetFullPath(view.FilePath), StringComparison.OrdinalIgnoreCase))
        {
            ShowMessage(Loc.T("Save.Original"));
            return null;
        }
        return path;
    }

    // ---- helpers ------------------------------------------------------

    private static string DescribePages(IReadOnlyList<int> pages)
    {
        // Page indexes are zero-based and shown one-based, with consecutive runs collapsed.
        // Example: [0, 1, 2, 5, 7, 8] becomes "1-3, 6, 8-9".
        var parts = new List<string>();
        for (int i = 0; i < pages.Count; i++)
        {
            int first = pages[i];
            while (i + 1 < pages.Count && pages[i + 1] == pages[i] + 1) i++;
            // After the inner loop, i points at the end of the run, so first equals pages[i] only
            // for a run of one page.
            parts.Add(first == pages[i] ? $"{first + 1}" : $"{first + 1}-{pages[i] + 1}");
        }
        return string.Join(", ", parts);
    }

    private static string UniquePath(string path)
    {
        // A free path is returned unchanged. Otherwise " 2", " 3" and so on are added before the
        // extension: if "Book (1-5).pdf" exists, "Book (1-5) 2.pdf" is tried next.
        if (!File.Exists(path)) return path;
        string folder = System.IO.Path.GetDirectoryName(path)!;
        string name = System.IO.Path.GetFileNameWithoutExtension(path);
        string ext = System.IO.Path.GetExtension(path);
        for (int i = 2; ; i++)
        {
            string next = System.IO.Path.Combine(folder, $"{name} {i}{ext}");
            if (!File.Exists(next)) return next;
        }
    }

    // ---- protection --------------------------------------------------

    /// <summary>
    /// Hands the protection a document was opened with over to its view.
    /// </summary>
    private static void ApplyOpenedProtection(PdfDocumentView view, string password, byte[] plain,
        uint permissions, uint userPermissions, int revision)
    {
        // Passes the values through as received.
        view.SetOpenedProtection(password, plain, permissions, userPermissions, revision);
    }

    /// <summary>
    /// A field that masks what is typed.
    /// </summary>
    private static TextBox PasswordBox() => new()
    {
        PasswordChar = '●', RevealPassword = false, MinHeight = 26, FontSize = 12,
        FlowDirection = Avalonia.Media.FlowDirection.LeftToRight,
    };

    /// <summary>
    /// The limits that are in force, as one list.
    /// </summary>
    private static string DescribeLimits(PdfRights rights)
    {
        var parts = new List<string>();
        // Each missing right adds one phrase. An empty string means nothing is limited.
        if (!rights.HasFlag(PdfRights.Print)) parts.Add(Loc.T("Prot.LimitPrint"));
        if (!rights.HasFlag(PdfRights.Copy)) parts.Add(Loc.T("Prot.LimitCopy"));
        // Page editing counts as limited only when both Change and Assemble are missing, the same
        // rule RunPageCommandAsync uses.
        if (!rights.HasFlag(PdfRights.Change) && !rights.HasFlag(PdfRights.Assemble)) parts.Add(Loc.T("Prot.LimitPages"));
        if (!rights.HasFlag(PdfRights.Comment)) parts.Add(Loc.T("Prot.LimitComment"));
        if (!rights.HasFlag(PdfRights.FillForms)) parts.Add(Loc.T("Prot.LimitFill"));
        // Phrases are joined by the localized separator followed by a space.
        return string.Join(Loc.T("Prot.ListSeparator") + " ", parts);
    }

    /// <summary>Which limit stops an annotation tool, null for those that are not limited.</summary>
    private static PdfRights? RightsFor(AnnotationTool tool) => tool switch
    {
        AnnotationTool.Pan or AnnotationTool.SelectText
            or AnnotationTool.ZoomArea or AnnotationTool.Magnifier
            or AnnotationTool.SelectFields => null,
        AnnotationTool.Capture => PdfRights.Copy,
        AnnotationTool.Crop or AnnotationTool.SignArea or AnnotationTool.Redact or AnnotationTool.EditContent
            or AnnotationTool.AddContentText or AnnotationTool.AddContentImage => PdfRights.Change,
        AnnotationTool.FieldText or AnnotationTool.FieldCheckBox or AnnotationTool.FieldRadio
            or AnnotationTool.FieldComboBox or AnnotationTool.FieldListBox
            or AnnotationTool.FieldSignature => PdfRights.Change,
        _ => PdfRights.Comment,
    };

    private async void OnPasswordClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentView is not { } view) return;

        // A restricted file must first be unlocked with the owner password in the properties
        // dialog.
        if (view.IsRestricted) { ShowMessage(Loc.T("Prot.NeedOwner")); return; }

        var current = view.Protection;
        var dialog = new FormDialog(Loc.T("Prot.ProtectTitle"), Loc.T("Prot.Apply"), FlowDirection, 470);
        var open = dialog.Add(Loc.T("Prot.OpenPassword"), PasswordBox());
        var openAgain = dialog.Add(Loc.T("Prot.Repeat"), PasswordBox());
        var owner = dialog.Add(Loc.T("Prot.OwnerPassword"), PasswordBox());
        var ownerAgain = dialog.Add(Loc.T("Prot.Repeat"), PasswordBox());
        // Both fields start with the current passwords, so reapplying protection needs no
        // retyping.
        open.Text = openAgain.Text = current?.UserPassword ?? "";
        owner.Text = ownerAgain.Text = current?.OwnerPassword ?? "";

        // With no protection yet, every box starts checked.
        PdfRights allowed = current?.Allowed ?? PdfRights.All;
        dialog.AddNote(Loc.T("Prot.AllowNote"));
        CheckBox Allow(string key, PdfRights right) => dialog.AddCheck(Loc.T(key), allowed.HasFlag(right));
        var print = Allow("Prot.AllowPrint", PdfRights.Print);
        var copy = Allow("Prot.AllowCopy", PdfRights.Copy);
        var comment = Allow("Prot.AllowComment", PdfRights.Comment);
        var fill = Allow("Prot.AllowFill", PdfRights.FillForms);
        var assemble = Allow("Prot.AllowPages", PdfRights.Assemble);
        var change = Allow("Prot.AllowChange", PdfRights.Change);
        // Index 0 is AES-256 and index 1 is AES-128. AES-128 is preselected only when the existing
        // protection does not use AES-256.
        var method = dialog.Add(Loc.T("Prot.Encryption"),
            FormDialog.Choice([Loc.T("Prot.Aes256"), Loc.T("Prot.Aes128")], current is not null && !current.Aes256 ? 1 : 0));
        dialog.AddNote(Loc.T("Prot.ProtectNote"));

        // The delegate returns an error text to reject the input, or null to accept it.
        dialog.Validate = () =>
        {
            string user = open.Text ?? "";
            // The repeat field is compared only when a password was typed.
            if (!string.IsNullOrEmpty(user) && user != (openAgain.Text ?? ""))
                return Loc.T("Prot.OpenMismatch");
            string own = owner.Text ?? "";
            if (!string.IsNullOrEmpty(own) && own != (ownerAgain.Text ?? ""))
                return Loc.T("Prot.OwnerMismatch");
            if (string.IsNullOrEmpty(user) && string.IsNullOrEmpty(own))
                return Loc.T("Prot.Needed");
            // With no open password, at least one box must be checked. The comparisons hold only
            // for boxes whose IsChecked is false.
            if (string.IsNullOrEmpty(user)
                && !print.IsChecked == true && !copy.IsChecked == true && !comment.IsChecked == true
                && !fill.IsChecked == true && !assemble.IsChecked == true && !change.IsChecked == true)
                return Loc.T("Prot.NothingAnywhere");
            return null;
        };

        // Stops when the dialog is cancelled, or when the view was closed while the dialog was
        // open.
        if (await dialog.ShowAsync(this) != true || !OpenViews().Contains(view))
            return;

        // Allowing print grants both Print and PrintHigh.
        PdfRights chosen =
              (print.IsChecked == true ? PdfRights.Print | PdfRights.PrintHigh : 0)
            | (copy.IsChecked == true ? PdfRights.Copy : 0)
            | (comment.IsChecked == true ? PdfRights.Comment : 0)
            | (fill.IsChecked == true ? PdfRights.FillForms : 0)
            | (assemble.IsChecked == true ? PdfRights.Assemble : 0)
            | (change.IsChecked == true ? PdfRights.Change : 0);

        // SelectedIndex 0 means AES-256. Nothing is written to disk here; the setting stays on the
        // view, flagged by SecurityChanged.
        view.Protection = new PdfProtection(open.Text ?? "", owner.Text ?? "", chosen,
            method.SelectedIndex == 0);
        view.SecurityChanged = true;
        UpdateToolbar();
        ShowMessage(Loc.T("Prot.Set"));
    }

    /// <summary>
    /// Takes the protection off, so the document is saved without one.
    /// </summary>
    private void OnRemoveProtectionClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentView is not { } view) return;

        // Removing protection needs the owner's rights first, and an unprotected file gives a
        // message instead.
        if (view.IsRestricted) { ShowMessage(Loc.T("Prot.NeedOwner")); return; }
        if (view.Protection is null) { ShowMessage(Loc.T("Prot.NotProtected")); return; }

        view.Protection = null;
        view.SecurityChanged = true;
        UpdateToolbar();
        ShowMessage(Loc.T("Prot.Removed"));
    }

    /// <summary>
    /// Says whether the file is protected and what it allows, what protection
    /// saved copies will get, and, for a restricted file, asks for the owner
    /// password to unlock it.
    /// </summary>
    private async void OnSecurityPropertiesClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentView is not { } view) return;

        // The button label says Unlock for a restricted file and OK otherwise.
        var dialog = new FormDialog(Loc.T("Prot.PropertiesTitle"),
            Loc.T(view.IsRestricted ? "Prot.Unlock" : "Dlg.OK"), FlowDirection, 470);

        // OriginalProtection describes the file as it was opened; Protection below describes what
        // saved copies will get.
        var file = view.OriginalProtection;
        dialog.Add(Loc.T("Prot.ThisFile"), Info(file is null ? Loc.T("Prot.FileNotProtected")
            : Loc.F("Prot.FileProtected",
                Loc.T(file.UserPassword.Length > 0 ? "Prot.NeedsOpenPassword" : "Prot.OpensWithout"),
                view.SecurityRevision >= 5 ? "AES-256" : view.SecurityRevision == 4 ? "AES-128 / RC4-128" : "RC4")));
        dialog.Add(Loc.T("Prot.Allowed"), Info(view.IsRestricted
            ? Loc.F("Prot.NotAllowedList", DescribeLimits(view.Rights))
            : Loc.T("Prot.Everything")));

        var p = view.Protection;
        // "Everything" is shown only when Allowed equals All exactly; anything less lists the
        // missing rights.
        dialog.Add(Loc.T("Prot.Copies"), Info(p is not null
            ? Loc.F("Prot.CopiesProtected", p.Aes256 ? "AES-256" : "AES-128",
                p.UserPassword.Length > 0 ? Loc.T("Prot.NeedsOpenPassword") : Loc.T("Prot.OpensWithout"),
                p.Allowed == PdfRights.All ? Loc.T("Prot.Everything") : Loc.F("Prot.NotAllowedList", DescribeLimits(p.Allowed)))
            : Loc.T("Prot.CopiesPlain")));

        // A password box only where there is something to unlock.
        TextBox? password = null;
        // Only a restricted file gets a password box and a validation step.
        if (view.IsRestricted)
        {
            dialog.AddNote(Loc.T("Prot.UnlockNote"));
            password = dialog.Add(Loc.T("Prot.OwnerPassword"), PasswordBox());
            dialog.Validate = () =>
            {
                try
                {
                    // Each OK press reads the file from disk again, so the password is checked
                    // against the saved file, not the bytes in memory.
                    byte[] bytes = File.ReadAllBytes(view.FilePath);
                    PdfiumDocument.LockState state;
                    uint check;
                    // Held under PdfiumGate so this call is serialized with other code that takes
                    // the same lock.
                    lock (PdfDocumentView.PdfiumGate)
                        (state, _, check, _, _) = PdfiumDocument.Unlock(bytes, password.Text ?? "");
                    // Accepts only when the state is Unlocked and IsFull accepts the returned
                    // permission value. Any other outcome gives the wrong-password text.
                    return state == PdfiumDocument.LockState.Unlocked && PdfProtection.IsFull(check)
                        ? null
                        : Loc.T("Prot.WrongPassword");
                }
                catch (Exception ex)
                {
                    // Read or unlock errors are returned as the validation message instead of
                    // escaping.
                    return ex.Message;
                }
            };
        }

        // A null password box means the file was not restricted, so OK only closes the dialog.
        if (await dialog.ShowAsync(this) != true || password is null || !OpenViews().Contains(view))
            return;

        // Uses the password that validation accepted.
        view.Unlock(password.Text ?? "");
        UpdateToolbar();
        ShowMessage(Loc.T("Prot.Unlocked"));
    }

    private static TextBlock Info(string text) => new()
    {
        Text = text,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
    };

    // ---- redaction ---------------------------------------------------

    private static List<string> Terms(string text)
    {
        // Commas and new lines both separate terms, and a Persian comma counts too.
        return (text ?? "")
            .Split(new[] { ',', '\n', '\r', '\u060C' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim())
            .Where(t => t.Length > 0)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Lifts the redaction marks that haven't been applied yet.
    /// </summary>
    private void OnClearRedactionsClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentView is not { } view) return;

        // Returns how many unapplied marks were removed; 0 gives the "no marks" message.
        int cleared = view.ClearRedactions();
        UpdateToolbar();
        ShowMessage(cleared == 0 ? Loc.T("Prot.NoMarks") : Loc.F("Prot.Cleared", cleared));
    }
}
