/*
 * Builds the backstage pages of the main window: a document information page, an open page with
 * recent files, and a rights check before saving. InfoPage shows the file name, folder and unsaved
 * state at once, then reads the document details on a background task and lets FillInfo add them
 * on the UI thread, using the _infoRequest counter to drop results from earlier page builds.
 * EditDescriptionAsync re-reads the details, collects a new title, author, subject and keywords in
 * a dialog, and applies them through EditPagesAsync while the _pageToolBusy flag is set. OpenPage
 * lists recent files through RecentRow, whose buttons call back to refresh or close the backstage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PdfApp.Localization;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using Colors = Avalonia.Media.Colors;

#pragma warning disable CA1502
namespace PdfApp.Views;

public partial class MainWindow
{
    /// <summary>
    /// Returns the page straight away with a placeholder in the details panel; the background read
    /// replaces that placeholder when it finishes.
    /// </summary>
    private Control InfoPage(PdfDocumentView view)
    {
        var stack = new StackPanel { MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        stack.Children.Add(Heading(Loc.T("File.Info")));
        stack.Children.Add(new TextBlock
        {
            Text = Path.GetFileName(view.FilePath), FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(new SelectableTextBlock
        {
            Text = Path.GetDirectoryName(view.FilePath) ?? string.Empty, FontSize = 12,
            Foreground = Resource<IBrush>("RibbonMutedBrush"), TextWrapping = TextWrapping.Wrap,
            FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 10),
        });
        if (view.HasUnsavedChanges)
        {
            // The copy on disk differs from what the session shows.
            stack.Children.Add(new TextBlock
            {
                Text = Loc.T("File.Unsaved"), FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(180, 95, 6)),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
            });
        }
        var edit = PageButton(Loc.T("File.EditProperties"));
        // The returned task is discarded; EditDescriptionAsync reports its own read and edit
        // failures through ShowMessage.
        edit.Click += (_, _) => _ = EditDescriptionAsync(view);
        stack.Children.Add(edit);

        var details = new StackPanel();
        details.Children.Add(new TextBlock { Text = Loc.T("File.Reading"), Margin = new Thickness(0, 18, 0, 0), Foreground = Resource<IBrush>("RibbonMutedBrush") });
        stack.Children.Add(details);

        // Each page build takes a new number, and a result is only shown if its number is still
        // the latest and the backstage is visible. For example, if the read for request 5 finishes
        // after the page was rebuilt as request 6, it is dropped instead of filling a detached
        // panel.
        var request = ++_infoRequest;
        // The bytes are taken on the UI thread before Task.Run, so the background read works on
        // that reference and never touches the view from another thread.
        var bytes = view.Bytes;
        // ContinueWith runs whether the read succeeded or failed, and Post moves the work back to
        // the UI thread because the controls may only be changed there.
        _ = Task.Run(() => PageTools.ReadInfo(bytes))
            .ContinueWith(task => Dispatcher.UIThread.Post(() =>
            {
                // A failed read shows its error instead of spinning forever.
                if (request != _infoRequest || !Backstage.IsVisible) return;
                details.Children.Clear();
                // A faulted task holds an AggregateException, so the inner exception's message is
                // shown, or an empty string if there is none.
                if (task.IsCompletedSuccessfully) FillInfo(details, view, task.Result);
                else details.Children.Add(new TextBlock
                {
                    Text = Loc.F("File.InfoFailed", task.Exception?.InnerException?.Message ?? string.Empty),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 0),
                });
            }));
        return stack;
    }

    /// <summary>
    /// Adds a description section and a document section; the local helpers put the localized
    /// "none" text in place of blank strings and missing dates.
    /// </summary>
    private void FillInfo(StackPanel details, PdfDocumentView view, DocumentInfo info)
    {
        string None = Loc.T("File.None");
        string Or(string? value) => string.IsNullOrWhiteSpace(value) ? None : value;
        string When(DateTime? date) => date is null ? None : date.Value.ToString("f", System.Globalization.CultureInfo.CurrentCulture);

        details.Children.Add(SubHeading(Loc.T("File.Description")));
        details.Children.Add(InfoGrid(
            (Loc.T("File.Title"), Or(info.Title)), (Loc.T("File.Author"), Or(info.Author)),
            (Loc.T("File.Subject"), Or(info.Subject)), (Loc.T("File.Keywords"), Or(info.Keywords))));

        // The size of the file on disk, not of the decrypted copy in memory.
        long onDisk = -1;
        // Any failure here, such as a file removed or access denied, leaves -1, which the grid
        // shows as "none".
        try { if (File.Exists(view.FilePath)) onDisk = new FileInfo(view.FilePath).Length; }
        catch (Exception) { }

        // There are three cases. With no original protection it reports an unprotected file. A
        // restricted view lists its limits. Otherwise the text depends on whether an open password
        // was set.
        string protection = view.OriginalProtection is null ? Loc.T("Prot.FileNotProtected")
            : view.IsRestricted ? Loc.F("File.Restricted", DescribeLimits(view.Rights))
            : Loc.T(view.OriginalProtection.UserPassword.Length > 0 ? "Prot.NeedsOpenPassword" : "Prot.OpensWithout");

        details.Children.Add(SubHeading(Loc.T("File.Document")));
        details.Children.Add(InfoGrid(
            (Loc.T("File.Pages"), info.Pages.ToString(System.Globalization.CultureInfo.CurrentCulture)),
            (Loc.T("File.PageSize"), PageSizeText(info)),
            (Loc.T("File.FileSize"), onDisk >= 0 ? SizeText(onDisk) : None),
            (Loc.T("File.Version"), info.Version),
            (Loc.T("File.Created"), When(info.Created)),
            (Loc.T("File.Modified"), When(info.Modified)),
            (Loc.T("File.Creator"), Or(info.Creator)),
            (Loc.T("File.Producer"), Or(info.Producer)),
            (Loc.T("File.Tagged"), Loc.T(info.Tagged ? "File.Yes" : "File.No")),
            (Loc.T("File.Form"), Loc.T(view.HasForm ? "File.Yes" : "File.No")),
            (Loc.T("File.Security"), protection)));
    }

    /// <summary>
    /// Produces a two-column grid with labels in a fixed 170-pixel column and values in the rest.
    /// Each tuple adds one auto-height row, and no arguments give an empty grid.
    /// </summary>
    private Grid InfoGrid(params (string Label, string Value)[] rows)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("170,*"), RowSpacing = 7 };
        foreach (var (label, value) in rows)
        {
            // The row index is read before the row is added, so the first pair goes to row 0, the
            // next to row 1, and so on.
            var row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var name = new TextBlock { Text = label, FontSize = 12.5, Foreground = Resource<IBrush>("RibbonMutedBrush") };
            var text = new SelectableTextBlock { Text = value, FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(name, row);
            Grid.SetRow(text, row);
            Grid.SetColumn(text, 1);
            grid.Children.Add(name);
            grid.Children.Add(text);
        }
        return grid;
    }

    private static string PageSizeText(DocumentInfo info)
    {
        // Points are 1/72 inch by definition.
        var (width, height) = (info.PageWidth / 72 * 25.4, info.PageHeight / 72 * 25.4);
        // Sorting the sides makes landscape pages match too, so 842 × 595 points still counts as
        // A4.
        var (shorter, longer) = (Math.Min(width, height), Math.Max(width, height));
        string? name = null;
        // A size is named only when both sides are within 2 mm of the table entry; otherwise only
        // the measurements are shown.
        foreach (var (n, w, h) in new[]
        {
            ("A3", 297d, 420d), ("A4", 210d, 297d), ("A5", 148d, 210d),
            ("Letter", 215.9, 279.4), ("Legal", 215.9, 355.6), ("Tabloid", 279.4, 431.8),
        })
            if (Math.Abs(shorter - w) < 2 && Math.Abs(longer - h) < 2) name = n;
        // Invariant culture keeps the decimal point fixed. Millimetres are rounded to whole
        // numbers and inches to two decimals. For example, 612 × 792 points gives 216 × 279 mm
        // (8.5 × 11 in), which matches Letter.
        string text = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{width:0} × {height:0} mm  ({info.PageWidth / 72:0.##} × {info.PageHeight / 72:0.##} in)");
        if (name is not null) text += "  " + name;
        text = "⁦" + text + "⁩"; // Isolate the digits from the surrounding sentence.
        if (info.MixedSizes) text += " " + Loc.T("File.FirstPage"); // Otherwise a mixed document is misread as all pages.
        return text;
    }

    private async Task EditDescriptionAsync(PdfDocumentView view)
    {
        // Returns without a message if no tab is selected, this view is no longer the current one,
        // another page tool is running, or the document's rights refuse changes.
        if (Tabs.SelectedItem is not TabItem tab || !ReferenceEquals(CurrentView, view) || _pageToolBusy || view.RefusedBy(PdfRights.Change)) return;

        DocumentInfo info;
        try
        {
            var bytes = view.Bytes;
            // The details are read again instead of reusing the info page's result, so the dialog
            // starts from the document's present bytes.
            info = await Task.Run(() => PageTools.ReadInfo(bytes));
        }
        catch (Exception ex) { ShowMessage(Loc.F("File.InfoFailed", ex.Message)); return; }

        var dialog = new FormDialog(Loc.T("File.EditProperties"), Loc.T("Dlg.OK"), FlowDirection);
        var title = dialog.Add<TextBox>(Loc.T("File.Title"), FormDialog.Text(info.Title));
        var author = dialog.Add<TextBox>(Loc.T("File.Author"), FormDialog.Text(info.Author));
        var subject = dialog.Add<TextBox>(Loc.T("File.Subject"), FormDialog.Text(info.Subject));
        var keywords = dialog.Add<TextBox>(Loc.T("File.Keywords"), FormDialog.Text(info.Keywords));
        dialog.AddNote(Loc.T("File.EditNote"));
        // The current view is checked again because the user may have switched documents while the
        // dialog was open.
        if (!await dialog.ShowAsync(this) || !ReferenceEquals(CurrentView, view)) return;

        // Empty or null boxes become empty strings, so a cleared field is passed on as empty text.
        var description = new DocumentDescription(title.Text ?? string.Empty, author.Text ?? string.Empty,
            subject.Text ?? string.Empty, keywords.Text ?? string.Empty);
        // The flag is set before awaiting, so the guard above turns away a second edit or page
        // tool while this one runs; finally clears it even when the edit throws.
        _pageToolBusy = true;
        try
        {
            await EditPagesAsync(tab, view, pdf => PageTools.SetDescription(pdf, description), Loc.T("File.PropertiesChanged"), view.CurrentPage, keepPlace: true);
        }
        catch (Exception ex) { ShowMessage(Loc.F("Pages.Failed", ex.Message)); }
        finally { _pageToolBusy = false; }

        // Rebuild only after the page tools are free again, or their buttons stay disabled.
        if (Backstage.IsVisible && _filePage == FilePage.Info) BuildBackstage();
    }

    private Control OpenPage()
    {
        var stack = new StackPanel { MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        stack.Children.Add(Heading(Loc.T("File.Open")));

        var browse = PageButton(Loc.T("File.Browse"), accent: true);
        // The backstage is closed before the open command runs.
        browse.Click += (_, _) => { CloseBackstage(); OnOpenClick(this, new RoutedEventArgs()); };
        stack.Children.Add(browse);

        // The list is loaded once per page build, and the clear button is only added when there is
        // something to clear.
        var recent = RecentFiles.Load();
        var subject = new DockPanel { Margin = new Thickness(0, 6, 0, 0), MinWidth = 520 };
        if (recent.Count > 0)
        {
            var clear = new Button
            {
                Content = Loc.T("File.ClearRecent"), FontSize = 12, Padding = new Thickness(8, 2),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Foreground = Resource<IBrush>("RibbonIconBrush"), VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 5),
            };
            clear.Click += (_, _) => { RecentFiles.Clear(); BuildBackstage(); };
            // The clear button is docked right and added before the heading, so the heading, as
            // the last child, fills the remaining width.
            DockPanel.SetDock(clear, Dock.Right);
            subject.Children.Add(clear);
        }
        subject.Children.Add(SubHeading(Loc.T("File.Recent")));
        stack.Children.Add(subject);

        if (recent.Count == 0)
        {
            stack.Children.Add(new TextBlock { Text = Loc.T("File.NoRecent"), FontSize = 12.5, Foreground = Resource<IBrush>("RibbonMutedBrush") });
            return stack;
        }

        // Rows rebuild the backstage after a removal and close it before opening. They are built
        // without details, so no modification times are read here.
        foreach (var path in recent)
            stack.Children.Add(RecentRow(path, BuildBackstage, CloseBackstage));

        stack.Children.Add(new TextBlock
        {
            Text = Loc.T("File.RecentNote"), FontSize = 11.5, Foreground = Resource<IBrush>("RibbonMutedBrush"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0),
        });
        return stack;
    }

    private Control RecentRow(string path, Action refresh, Action beforeOpen, bool withDetails = false)
    {
        // Existence is checked once when the row is built, to dim it and replace the folder with a
        // "missing" note. The click handler checks again because the file may have changed since.
        bool exists = File.Exists(path);

        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(new TextBlock { Text = Path.GetFileName(path), FontSize = 13, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        labels.Children.Add(new TextBlock
        {
            Text = exists ? Path.GetDirectoryName(path) ?? string.Empty : Loc.T("File.Missing"),
            FontSize = 11.5, Foreground = Resource<IBrush>("RibbonMutedBrush"), TextTrimming = TextTrimming.CharacterEllipsis,
            FlowDirection = exists ? FlowDirection.LeftToRight : FlowDirection, HorizontalAlignment = HorizontalAlignment.Left,
        });
        var content = new DockPanel();
        content.Children.Add(new PathIcon
        {
            Data = Resource<Geometry>("IconDocument"), Width = 22, Height = 22,
            Margin = new Thickness(0, 0, 12, 0), Foreground = Resource<IBrush>("RibbonIconBrush"),
        });
        content.Children.Add(labels);

        var open = new Button
        {
            Content = content, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(10, 6),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Opacity = exists ? 1 : 0.55,
        };
        ToolTip.SetTip(open, path);
        open.Click += (_, _) =>
        {
            // A file that has gone since the row was built is dropped from the list, the user is
            // told, and the page is rebuilt instead of trying to open it.
            if (!File.Exists(path))
            {
                RecentFiles.Remove(path);
                ShowMessage(Loc.F("File.MissingRemoved", Path.GetFileName(path)));
                refresh();
                return;
            }
            beforeOpen();
            OpenDocument(path);
        };

        var remove = new Button
        {
            Content = new PathIcon { Data = Resource<Geometry>("IconSmallClose"), Width = 10, Height = 10 },
            Padding = new Thickness(8), Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(remove, Loc.T("File.RemoveRecent"));
        remove.Click += (_, _) => { RecentFiles.Remove(path); refresh(); };

        var row = new DockPanel { MinWidth = 520 };
        // The docking order matters: remove is docked first, the optional date next, and the open
        // button last, so it takes the remaining width.
        DockPanel.SetDock(remove, Dock.Right);
        row.Children.Add(remove);

        // Asking the file per row costs a disk access; only the panel that shows one asks.
        if (withDetails && exists)
        {
            string modified;
            // If the time cannot be read, the date column stays empty and the row is still shown.
            try { modified = "⁦" + File.GetLastWriteTime(path).ToString("g", System.Globalization.CultureInfo.CurrentCulture) + "⁩"; }
            catch (Exception) { modified = string.Empty; }
            var when = new TextBlock
            {
                Text = modified, FontSize = 11.5, Width = 140, Margin = new Thickness(12, 0),
                VerticalAlignment = VerticalAlignment.Center, Foreground = Resource<IBrush>("RibbonMutedBrush"),
            };
            DockPanel.SetDock(when, Dock.Right);
            row.Children.Add(when);
        }
        row.Children.Add(open);
        return row;
    }

    private bool RefusesSaving(PdfDocumentView view)
    {
        // Shows a message and returns true if any kind of change lacks its right. Page changes are
        // allowed with either Assemble or Change, annotations need Comment whenever any are
        // present, and changed form fields need FillForms.
        if ((view.PagesChanged && !view.Can(PdfRights.Assemble) && !view.Can(PdfRights.Change))
            || (view.HasAnnotations && !view.Can(PdfRights.Comment))
            || (view.FormChanged && !view.Can(PdfRights.FillForms)))
        {
            ShowMessage(Loc.T("Prot.NoSave"));
            return true;
        }
        return false;
    }
}
