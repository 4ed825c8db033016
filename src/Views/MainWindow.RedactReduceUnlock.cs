/*
 * Adds three window actions: marking text matches for redaction, shrinking the current document,
 * and unlocking a password-protected file before it opens in a tab. Each action builds a
 * FormDialog and awaits it, then checks that the same view is still open or current before acting,
 * because tabs can change while the dialog is up. Size reduction holds the shared _pageToolBusy
 * flag for its whole run and hands the smaller bytes to EditPagesAsync. The password is checked
 * inside the dialog's Validate callback, so a wrong password keeps the dialog open.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Media;

using System.IO;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using PdfApp.Localization;
using PdfApp.ViewModels;

namespace PdfApp.Views;

public partial class MainWindow : Window
{
    // ---- find and mark for redaction, reduce the size, open with a password ----
    private async void SearchReplaceAuto_Click(object? sender, RoutedEventArgs e)
    {
        var view = CurrentView;
        if (view is null || view.RefusedBy(PdfRights.Change)) return;

        var form = new FormDialog(Loc.T("Prot.FindRedactTitle"), Loc.T("Prot.Mark"), FlowDirection, 440);
        var kind = form.Add(Loc.T("Prot.Find"), FormDialog.Choice(
            [Loc.T("Prot.FindWords"), Loc.T("Prot.FindEmails"),
             Loc.T("Prot.FindPhones"), Loc.T("Prot.FindNumbers")], 0));
        var words = form.Add(Loc.T("Prot.Words"), FormDialog.Text("", Loc.T("Prot.WordsHint")));
        var matchCase = form.Add("", new CheckBox { Content = Loc.T("Prot.MatchCase"), FontSize = 12 });
        var whole = form.Add("", new CheckBox { Content = Loc.T("Prot.WholeWords"), IsChecked = true, FontSize = 12 });
        kind.SelectionChanged += (_, _) =>
        {
            // the structured kinds are self-delimiting; whole-word is for words
            words.IsEnabled = kind.SelectedIndex == 0;
            whole.IsEnabled = kind.SelectedIndex == 0;
        };
        form.AddNote(Loc.T("Prot.FindRedactNote"));
        // Confirming is blocked only for the word search with no terms; the email, phone and
        // number searches need no typed input.
        form.Validate = () => kind.SelectedIndex == 0 && Terms(words.Text).Count == 0
            ? Loc.T("Prot.NoTerms") : null;
        form.Opened += (_, _) => (kind.SelectedIndex == 0 ? words : (Control)kind).Focus();
        // The view may have been closed while the dialog was open, so marking goes ahead only if
        // it is still among the open views.
        if (!await form.ShowAsync(this) || !OpenViews().Contains(view)) return;

        Regex pattern;
        switch (kind.SelectedIndex)
        {
            case 1:
                pattern = new Regex(@"[\w.+-]+@[\w-]+(\.[\w-]+)+");
                break;
            case 2:
                // Phone matches need an optional plus, a digit, at least five digits or
                // separators, and a closing digit, so at least seven characters; "+1 555 123 4567"
                // matches, and the lookbehind keeps a match from starting inside a word or after
                // another plus.
                pattern = new Regex(@"(?<![\w+])\+?\d[\d ().-]{5,}\d(?!\w)");
                break;
            case 3:
                // Matches four or more digits with at most one space or hyphen between any two,
                // not inside a longer digit run: "1234-5678" matches, "123" does not.
                pattern = new Regex(@"(?<![\d])\d(?:[ -]?\d){3,}(?!\d)");
                break;
            default:
                // Regex.Escape turns a space into "\ ", so this replacement lets a phrase match
                // across any run of whitespace, including line breaks; the terms are then joined
                // as alternatives.
                var body = string.Join("|", Terms(words.Text)
                    .Select(t => Regex.Escape(t).Replace(@"\ ", @"\s+")));
                // Lookarounds stand in for \b so that terms beginning or ending with punctuation
                // still match as whole words.
                pattern = new Regex(whole.IsChecked == true ? @"(?<!\w)(?:" + body + @")(?!\w)" : body,
                    matchCase.IsChecked == true ? RegexOptions.None : RegexOptions.IgnoreCase);
                break;
        }
        ShowMessage(Loc.T("Prot.Searching"));
        var marked = await view.MarkMatchesForRedactionAsync(pattern);
        // The pan tool is chosen only when something was marked, so the new marks are visible.
        if (marked > 0) view.SetTool(AnnotationTool.Pan);   // show the marks
        UpdateToolbar();
        ShowMessage(marked == 0 ? Loc.T("Prot.NoneFound") : Loc.F("Prot.Marked", marked));
    }

    private async void ReduceSize_Click(object? sender, RoutedEventArgs e)
    {
        var view = CurrentView;
        if (view is null || Tabs.SelectedItem is not TabItem tab || _pageToolBusy) return;

        var form = new FormDialog(Loc.T("Conv.ReduceTitle"), Loc.T("Cmd.ReduceSize"), FlowDirection, 440);
        var pictures = form.Add(Loc.T("Conv.Pictures"), FormDialog.Choice(
            [Loc.T("Conv.ForScreen"), Loc.T("Conv.ForEmail"),
             Loc.T("Conv.ForPrint"), Loc.T("Conv.KeepPictures")], 1));
        var quality = form.Add(Loc.T("Conv.Quality"), FormDialog.Number(75, 30, 95, 1, "0"));
        pictures.SelectionChanged += (_, _) =>
            quality.IsEnabled = pictures.SelectedIndex is 0 or 1;
        var dropExtras = form.Add("", new CheckBox { Content = Loc.T("Conv.DropExtras"), IsChecked = true, FontSize = 12 });
        var dropMetadata = form.Add("", new CheckBox { Content = Loc.T("Conv.DropMetadata"), IsChecked = false, FontSize = 12 });
        form.AddNote(Loc.T("Conv.ReduceNote"));
        if (!await form.ShowAsync(this) || CurrentView != view) return;

        int resolution;
        switch (pictures.SelectedIndex)
        {
            // Resolution 0 goes with the keep-pictures choice.
            case 0: resolution = 72; break;
            case 1: resolution = 150; break;
            case 2: resolution = 300; break;
            default: resolution = 0; break;
        }
        // An empty quality box falls back to 75.
        var options = new ShrinkOptions(resolution, (int)(quality.Value ?? 75),
            dropExtras.IsChecked == true, dropMetadata.IsChecked == true);
        _pageToolBusy = true;
        try
        {
            ShowMessage(Loc.T("Conv.Reducing"));
            var before = await view.GetPrintableBytesAsync();
            var report = new ShrinkReport(0, 0);
            // Shrinking runs on a worker thread and fills report, whose ImagesReduced count goes
            // into the result message.
            var after = await Task.Run(() => PdfShrinker.Shrink(before, options, report));
            // A return inside the try still runs the finally block, so the busy flag is always
            // cleared.
            if (!OpenViews().Contains(view)) return;
            // The result is kept only if it saves at least 2%: for 1,000,000 bytes before, after
            // must be under 980,000.
            if (after.Length >= before.Length * 0.98)
            {
                ShowMessage(Loc.F("Conv.NotSmaller", SizeText(before.Length)));
                return;
            }
            // For example, 1,000,000 bytes down to 600,000 gives 40.
            var percent = (int)Math.Round(100.0 * (before.Length - after.Length) / before.Length);
            await EditPagesAsync(tab, view, _ => after,
                Loc.F("Conv.Reduced", SizeText(before.Length), SizeText(after.Length),
                    percent, report.ImagesReduced),
                view.CurrentPage, false);
        } catch (Exception ex) { ShowMessage(Loc.F("Pages.Failed", ex.Message)); }
        finally { _pageToolBusy = false; }
    }

    private async Task OpenDocumentAsync(string path, byte[] bytes)
    {
        var form = new FormDialog(Loc.T("Prot.PasswordTitle"), Loc.T("Prot.Open"), FlowDirection, 400);
        form.AddNote(Loc.F("Prot.PasswordNote", Path.GetFileName(path)));
        var box = form.Add(Loc.T("Prot.Password"), PasswordBox());
        // The Validate closure overwrites this on every attempt, so after the dialog closes it
        // holds the last unlock result.
        var result = default((PdfiumDocument.LockState State, byte[] Plain, uint Permissions, uint UserPermissions, int Revision));
        form.Validate = () =>
        {
            // Unlock is called under the shared PdfiumGate lock.
            lock (PdfDocumentView.PdfiumGate)
                result = PdfiumDocument.Unlock(bytes, box.Text ?? string.Empty);
            if (result.State == PdfiumDocument.LockState.Broken) return Loc.T("Prot.NotRecognized");
            if (result.State == PdfiumDocument.LockState.NeedsPassword) return Loc.T("Prot.WrongPassword");
            return null;
        };
        form.Opened += (_, _) => box.Focus();

        if (await form.ShowAsync(this) && result.State == PdfiumDocument.LockState.Unlocked)
        {
            PdfDocumentView document;
            try
            {
                document = new PdfDocumentView(path, result.Plain, null);
                ApplyOpenedProtection(document, box.Text ?? string.Empty, result.Plain,
                    result.Permissions, result.UserPermissions, result.Revision);
                // The original encrypted bytes and the password are passed along as the signature
                // source, while the view itself renders the unlocked copy.
                document.SetSignatureSource(bytes, box.Text ?? string.Empty);
            }
            catch (Exception ex)
            {
                // If building the view fails, the error goes to the status bar and no tab is
                // added.
                StatusText.Text = Loc.F("Err.Open", Path.GetFileName(path), ex.Message);
                return;
            }
            AddDocumentTab(path, document);
        }
    }
}
