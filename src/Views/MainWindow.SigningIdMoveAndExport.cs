/*
 * Runs three main-window commands: creating a signing identity file, moving pages within a
 * document, and exporting pages as image files. Each command builds a FormDialog and returns early
 * if it is dismissed. Otherwise it reads the control values and hands the work to helpers. The
 * heavy steps (building the .pfx, flattening forms, rendering pictures) run through Task.Run. The
 * image export will not start while the shared _exportBusy flag is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using PdfApp.Localization;

namespace PdfApp.Views;

public partial class MainWindow : Window
{
    // Asks for the holder's details and a password, writes a new identity as a .pfx
    // file and returns its path together with the password it was protected with.
    async Task<(string Path, string Password)?> CreateSigningIdAsync(Window owner)
    {
        FormDialog dialog = new(Loc.T("Sig.CreateTitle"), Loc.T("Sig.Create"), FlowDirection, 460);
        TextBox name = dialog.Add(Loc.T("Sig.Name"), FormDialog.Text(PdfAnnotationWriter.Author, null));
        TextBox organization = dialog.Add(Loc.T("Sig.Organization"), FormDialog.Text("", Loc.T("Sig.Optional")));
        TextBox email = dialog.Add(Loc.T("Sig.Email"), FormDialog.Text("", Loc.T("Sig.Optional")));
        TextBox country = dialog.Add(Loc.T("Sig.Country"), FormDialog.Text("", Loc.T("Sig.CountryHint")));
        // Combo index maps straight into this array, both for the labels and for the validity read
        // back later; the default index 3 means five years.
        int[] years = [1, 2, 3, 5, 10];
        // One and two years get their own text keys, and every other count uses the formatted
        // plural key.
        ComboBox validFor = dialog.Add(Loc.T("Sig.ValidFor"), FormDialog.Choice(years.Select(y => y switch
        {
            2 => Loc.T("Sig.Year2"),
            1 => Loc.T("Sig.Year1"),
            _ => Loc.F("Sig.Years", y),
        }), 3));
        TextBox password = dialog.Add(Loc.T("Sig.NewPassword"), FormDialog.Text("", null));
        TextBox repeat = dialog.Add(Loc.T("Sig.RepeatPassword"), FormDialog.Text("", null));
        password.PasswordChar = '•';
        repeat.PasswordChar = '•';
        name.MaxLength = 64;
        organization.MaxLength = 64;
        email.MaxLength = 128;
        // Country is capped at two characters, matching the hint shown in the field.
        country.MaxLength = 2;
        dialog.AddNote(Loc.T("Sig.CreateNote"));
        dialog.Opened += (_, _) => name.Focus();
        // The dialog runs ValidateNewSigningId over the name, country and both password boxes when
        // it is confirmed.
        dialog.Validate = () => ValidateNewSigningId(name, country, password, repeat);
        if (!await dialog.ShowAsync(owner)) return null;

        IStorageFile? file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Sig.SaveId"),
            SuggestedFileName = name.Text!.Trim() + ".pfx",
            DefaultExtension = "pfx",
            FileTypeChoices = new[] { new FilePickerFileType(Loc.T("Sig.PfxFiles")) { Patterns = new[] { "*.pfx" } } },
        });
        // No path when the picker is cancelled or the chosen file has no local path, and the
        // method then returns null without writing anything.
        string? path = file is not null ? file.TryGetLocalPath() : null;
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            string subject = name.Text!.Trim();
            string? org = organization.Text;
            string? mail = email.Text;
            string? code = country.Text;
            string secret = password.Text ?? "";
            // Math.Max turns a SelectedIndex of -1 into the first entry, one year.
            int validYears = years[Math.Max(0, validFor.SelectedIndex)];
            // Building the identity runs off the UI thread, and empty or null optional fields are
            // passed as empty strings.
            byte[] pfx = await Task.Run(() => DigitalId.Create(subject, org ?? "", mail ?? "", code ?? "", validYears, secret));
            await File.WriteAllBytesAsync(path, pfx);
            ShowMessage(Loc.F("Sig.IdSaved", Path.GetFileName(path)));
            return (path, secret);
        }
        catch (Exception e)
        {
            // A failure in building or writing the file is shown as a message and turns into a
            // null result.
            ShowMessage(Loc.F("Sig.CreateFailed", e.Message));
            return null;
        }
    }

    // Moves the given pages before or after a chosen page, or to the start or end.
    async Task MovePagesDialogAsync(TabItem tab, PdfDocumentView view, IReadOnlyList<int> pages)
    {
        FormDialog dialog = new(Loc.T("Org.MoveTitle"), Loc.T("Cmd.MovePages"), FlowDirection, 400);
        dialog.AddNote(Loc.F("Org.MovingPages", DescribePages(pages)));
        ComboBox where = dialog.Add(Loc.T("Org.Where"), FormDialog.Choice(new[] { Loc.T("Org.BeforePage"), Loc.T("Org.AfterPage"), Loc.T("Org.ToStart"), Loc.T("Org.ToEnd") }, 1));
        // The default is the 1-based page just after the last moved page, capped at the page
        // count. For example, moving pages [3, 4] in a 10-page document suggests page 6.
        NumericUpDown number = dialog.Add(Loc.T("Org.Page"), FormDialog.Number(Math.Min(view.PageCount, pages[pages.Count - 1] + 2), 1, view.PageCount, 1, "0"));
        where.SelectionChanged += (_, _) => number.IsEnabled = where.SelectedIndex < 2;
        if (!await dialog.ShowAsync(this)) return;

        // Converts the 1-based page number to a 0-based index, and an empty box counts as page 1.
        int page = (int)(number.Value ?? 1) - 1;
        // Produces an insertion index into the current page order. For example, "after page 3"
        // gives page 2 and target 3, while "to end" gives PageCount.
        int target = where.SelectedIndex switch
        {
            0 => page,
            1 => page + 1,
            2 => 0,
            _ => view.PageCount,
        };
        await MovePagesToAsync(tab, view, pages, target);
    }

    // Writes the chosen pages of the current document as PNG or JPEG files into a folder.
    async void ExportPagesAsImages()
    {
        PdfDocumentView? view = CurrentView;
        // Returns silently when no document is open, an export is running, or the document refuses
        // copying.
        if (view is null || _exportBusy || view.RefusedBy(PdfRights.Copy)) return;
        // Current and selected pages are captured before the dialog, so its labels and the chosen
        // targets reflect the state at that point.
        int current = view.CurrentPage;
        IReadOnlyList<int> selected = view.SelectedPages;

        FormDialog dialog = new(Loc.T("Conv.ToImagesTitle"), Loc.T("Conv.Export"), FlowDirection, 400);
        ComboBox format = dialog.Add(Loc.T("Conv.Format"), FormDialog.Choice(new[] { Loc.T("Conv.Png"), Loc.T("Conv.Jpeg") }, 0));
        ComboBox dpi = dialog.Add(Loc.T("Conv.Resolution"), FormDialog.Choice(ExportDpis.Select(d => Loc.F("Conv.Dpi", d)), 2));
        NumericUpDown quality = dialog.Add(Loc.T("Conv.Quality"), FormDialog.Number(90, 10, 100, 1, "0"));
        // Quality applies only to JPEG (index 1) and starts disabled because PNG is the default.
        quality.IsEnabled = false;
        format.SelectionChanged += (_, _) => quality.IsEnabled = format.SelectedIndex == 1;
        // Defaults to the selected pages when more than one is selected, otherwise to all pages.
        ComboBox range = dialog.Add(Loc.T("Org.Pages"), FormDialog.Choice(new[]
        {
            Loc.F("Org.ThisPage", current + 1),
            Loc.F("Org.SelectedPages", DescribePages(selected)),
            Loc.T("Org.AllPages"),
        }, selected.Count > 1 ? 1 : 2));
        dialog.AddNote(Loc.T("Conv.ToImagesNote"));
        if (!await dialog.ShowAsync(this)) return;

        IReadOnlyList<int> targets = range.SelectedIndex switch
        {
            0 => new[] { current },
            1 => selected,
            _ => Enumerable.Range(0, view.PageCount).ToList(),
        };
        bool jpeg = format.SelectedIndex == 1;
        // The DPI combo index maps back into ExportDpis, and -1 falls back to the first entry.
        int resolution = ExportDpis[Math.Max(0, dpi.SelectedIndex)];
        int jpegQuality = (int)(quality.Value ?? 90);

        string? start = Path.GetDirectoryName(view.FilePath);
        FolderPickerOpenOptions options = new() { Title = Loc.T("Conv.PickFolder"), AllowMultiple = false };
        // The folder picker starts in the document's directory when its path has one.
        options.SuggestedStartLocation = string.IsNullOrEmpty(start) ? null : await StorageProvider.TryGetFolderFromPathAsync(start);
        IReadOnlyList<IStorageFolder> folders = await StorageProvider.OpenFolderPickerAsync(options);
        string? folder = folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        // Re-checks that the view is still open, since its tab may have closed while the picker
        // was shown.
        if (string.IsNullOrEmpty(folder) || !OpenViews().Contains(view)) return;

        // The busy flag is set only now, after both dialogs have been answered.
        _exportBusy = true;
        try
        {
            byte[] bytes = await view.GetPrintableBytesAsync();
            // Form documents are flattened first so their field values appear in the pictures.
            if (view.HasForm) bytes = await Task.Run(() => PageTools.FlattenForm(bytes, out _));
            string name = Path.GetFileNameWithoutExtension(view.FilePath);
            // Digit width is at least 2, otherwise the length of the page count: 9 pages give 2,
            // and 150 pages give 3.
            int digits = Math.Max(2, view.PageCount.ToString(CultureInfo.InvariantCulture).Length);
            string extension = jpeg ? ".jpg" : ".png";
            List<string> written = [];
            int total = targets.Count;
            // The renderer fills written in the background, and its count is read only after the
            // await.
            await Task.Run(() => RenderPagesToPictures(bytes, targets, total, folder, name, digits, extension, resolution, jpeg, jpegQuality, written));
            ShowMessage(Loc.F("Conv.ExportedImages", written.Count, folder));
        }
        catch (Exception e)
        {
            ShowMessage(Loc.F("Conv.Failed", e.Message));
        }
        finally
        {
            // Cleared in finally so a failed export does not block later ones.
            _exportBusy = false;
        }
    }
}
