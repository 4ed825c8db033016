using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PdfApp.Localization;

namespace PdfApp.Views;

/// <summary>
/// What the document commands share: showing a content edit, length rows, digital IDs
/// and signing, the signature's text, and the parts of the relay commands' Bates and Find dialogs.
/// </summary>
public partial class MainWindow
{
    // ---- content editing ---------------------------------------------

    /// <summary>
    /// Shows the document as the last content edit left it, the way a page edit is shown,
    /// and hands the tool that was in use back to the new view.
    /// </summary>
    private Task SaveTabAsync(TabItem tab, PdfDocumentView view, string message, AnnotationTool tool, int page)
    {
        if (view.EditedBytes is { } edited)
        {
            ReplaceView(tab, view, edited, page, keepPlace: true);
            if (tab.Content is PdfDocumentView shown && shown.Tool != tool)
            {
                shown.SetTool(tool);
            }

            ShowMessage(message);
        }

        return Task.CompletedTask;
    }

    /// <summary>Line widths as they come out in a picture of the page copied to the clipboard.</summary>
    private static class ThicknessPicker
    {
        // Copy Page and the Capture tool draw the page at 150 pixels to the inch.
        private const double ClipboardPixelsPerPoint = 150 / 72.0;

        /// <summary>The thinnest width offered that a copy on the clipboard still draws two pixels wide.</summary>
        public static double? ForClipboard() => AnnotationColors.Widths
            .Where(width => width * ClipboardPixelsPerPoint >= 2).Cast<double?>().FirstOrDefault();
    }

    /// <summary>A length with its unit, as one row of the dialog.</summary>
    private static (NumericUpDown, ComboBox) LengthRow(FormDialog dialog, string label, double value, double max,
        string unit, IReadOnlyList<string> units)
    {
        var layout = new LengthUnits { Units = units.ToList() };
        return LengthRow(dialog, label, value, max, unit, ref layout);
    }

    // ---- digital IDs and signing -------------------------------------

    /// <summary>What is wrong with the new ID's details, or null when they will do.</summary>
    private static string? ValidateNewSigningId(TextBox name, TextBox country, TextBox password, TextBox repeat)
    {
        if (string.IsNullOrWhiteSpace(name.Text))
        {
            return Loc.T("Sig.NeedName");
        }

        var code = (country.Text ?? string.Empty).Trim();
        if (code.Length > 0 && (code.Length != 2 || !code.All(char.IsAsciiLetter)))
        {
            return Loc.T("Sig.NeedCountry");
        }

        if (string.IsNullOrEmpty(password.Text))
        {
            return Loc.T("Sig.NeedPassword");
        }

        return password.Text != repeat.Text ? Loc.T("Prot.NoMatch") : null;
    }

    /// <summary>
    /// A digital ID from a .pfx file, refused with a readable reason when the password is
    /// wrong or the certificate cannot sign today.
    /// </summary>
    private static X509Certificate2 LoadSigningId(string path, string? password)
    {
        X509Certificate2 certificate;
        try
        {
            certificate = DigitalId.Load(path, password ?? string.Empty);
        }
        catch (Exception e) when (e is CryptographicException or IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(Loc.T("Sig.WrongPassword"), e);
        }

        var problem = !certificate.HasPrivateKey
            ? Loc.T("Sig.NoKey")
            : DateTime.Now < certificate.NotBefore || DateTime.Now > certificate.NotAfter
                ? Loc.F("Sig.NotValidNow",
                    certificate.NotBefore.ToString("d", CultureInfo.CurrentCulture),
                    certificate.NotAfter.ToString("d", CultureInfo.CurrentCulture))
                : !DigitalId.CanSign(certificate)
                    ? Loc.T("Sig.CannotSign")
                    : null;
        if (problem != null)
        {
            certificate.Dispose();
            throw new InvalidOperationException(problem);
        }

        return certificate;
    }

    /// <summary>The mark the signature will leave, drawn into the dialog; no certificate clears it.</summary>
    private static void DrawSignaturePreview(Image preview, X509Certificate2? certificate, Size points = default,
        string reason = "", string place = "", int look = 0, bool frame = true, bool logo = true)
    {
        var previous = preview.Source as Bitmap;
        preview.Source = certificate == null
            ? null
            : new Bitmap(new MemoryStream(SignaturePicture(PdfSignatures.NameOf(certificate), reason.Trim(), place,
                (SignatureLook)look, frame, logo, points, 1000)));
        previous?.Dispose();
    }

    /// <summary>Signs with what the Sign dialog of the relay commands chose; it picks no place on a page, so the signature is invisible.</summary>
    private async Task SignWithAsync(PdfDocumentView view, X509Certificate2 certificate, string reason, string place,
        SignatureLook look, bool frame, bool logo)
    {
        var existing = await view.SignaturesAsync();
        var exact = view.Protection == null ? view.UnchangedFileBytes() : null;
        if (exact != null && !await Task.Run(() => PageTools.CanAppendSignature(exact))) exact = null;
        await SignWithAsync(view, new SignChoice(certificate, reason, place, string.Empty, look, frame, logo),
            -1, null, default, existing, exact);
    }

    /// <summary>
    /// Signing once the ID and the details are chosen: a signed copy of the document is saved
    /// under a new name and opened. A file already signed keeps its bytes and gets the signature
    /// appended when <paramref name="exact"/> allows it.
    /// </summary>
    private async Task SignWithAsync(PdfDocumentView view, SignChoice choice, int page, Rect? area, Size points,
        List<PdfSignatureInfo> existing, byte[]? exact)
    {
        using var certificate = choice.Certificate;

        var target = await PickSignedFileAsync(view);
        if (target == null) return;

        try
        {
            _pageToolBusy = true;
            ShowMessage(Loc.T("Sig.Busy"));
            // The edits of an open document live in the viewer, not in the file on disk.
            var source = await view.GetPrintableBytesAsync();
            var picture = area != null
                ? SignaturePicture(PdfSignatures.NameOf(certificate), choice.Reason, choice.Place,
                    choice.Look, choice.Frame, choice.Logo, points)
                : null;
            var request = new SignRequest(choice.Reason, choice.Place, choice.Contact, page, area, picture);
            var protection = view.Protection;
            var keepFailed = Loc.T("Sig.KeepFailed");
            var signed = await Task.Run(() =>
            {
                if (exact != null)
                {
                    // Kept only when one, and exactly one, signature was added at the end.
                    try
                    {
                        var kept = PageTools.SignAppended(exact, certificate, request);
                        var after = PdfSignatures.Read(kept);
                        if (after.Count == existing.Count + 1 && after[^1].State == SignatureState.Intact
                            && !existing.Where((_, i) => after[i].State != existing[i].State).Any())
                            return kept;
                    }
                    catch (NotSupportedException)
                    {
                    }
                    if (existing.Count > 0) throw new InvalidOperationException(keepFailed);
                }
                return PageTools.Sign(source, certificate, request, protection);
            });
            await File.WriteAllBytesAsync(target, signed);
        }
        catch (Exception ex)
        {
            ShowMessage(Loc.F("Sig.Failed", ex.Message));
            return;
        }
        finally
        {
            _pageToolBusy = false;
        }

        OpenDocument(target);

        // Either kind of signature is confirmed in the panel of the newly opened file.
        var opened = CurrentView;
        if (opened != null && string.Equals(opened.FilePath, target, StringComparison.OrdinalIgnoreCase))
            opened.ShowPane(SidePane.Signatures);
        ShowMessage(Loc.F("Sig.Done", Path.GetFileName(target)));
    }

    /// <summary>The pieces of a signature's text, each sized to the room it is given.</summary>
    private sealed partial class SignatureParts
    {
        /// <summary>The signer's name at a given font size.</summary>
        public Func<double, Control> NameText(TextAlignment alignment) => size => new TextBlock
        {
            Text = Name,
            FontSize = size,
            FontWeight = FontWeight.SemiBold,
            Foreground = Ink,
            TextAlignment = alignment,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };

        /// <summary>The largest size at which the name fits the space.</summary>
        public double NameSize(Size space) => FitSize(space, space.Height, NameText(TextAlignment.Start), Name);

        /// <summary>"Digitally signed by" the signer, then the date, reason and place, a line each.</summary>
        public Func<double, Control> DetailsText(bool alone) => size =>
        {
            var lines = new SignatureLines
            {
                Lines = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = alone ? HorizontalAlignment.Center : HorizontalAlignment.Stretch,
                },
                FontSize = size,
            };
            AddLine(Loc.F("Sig.ApSignedByName", Name), 1, Teal, FontWeight.SemiBold, ref lines);
            foreach (var fact in Facts)
            {
                AddLine(fact, 1, Ink, FontWeight.Normal, ref lines);
            }

            return lines.Lines;
        };

        /// <summary>The largest size at which the details fit the space.</summary>
        public double DetailsSize(Size space, bool alone) => FitSize(space, space.Height, DetailsText(alone), DetailWords);

        /// <summary>A share of the room: a column when the parts sit side by side, a band otherwise.</summary>
        public Size Slot(double extent, bool beside) =>
            beside ? new Size(Math.Max(1, extent), Room.Height) : new Size(Room.Width, Math.Max(1, extent));
    }

    // ---- the Bates dialog of the relay commands -----------------------

    /// <summary>Where the number goes, where counting starts, and whether the title page is left out.</summary>
    private static Control PageArrangement(out ComboBox position, out NumericUpDown margin, out NumericUpDown start,
        out CheckBox skipTitle)
    {
        position = PositionChoice(5); // footer right
        margin = FormDialog.Number(8, 0, 100, 1, "0.#");
        start = FormDialog.Number(1, 0, 999_999_999, 1, "0");
        skipTitle = new CheckBox { Content = Loc.T("Mark.SkipTitle"), FontSize = 12 };
        var grid = TwoColumnGrid();
        AddGridRow(grid, FieldLabel("Org.Position"), position);
        AddGridRow(grid, FieldLabel("Org.MarginMm"), margin);
        AddGridRow(grid, FieldLabel("Org.StartNumber"), start);
        AddGridRow(grid, null, skipTitle, true);
        return grid;
    }

    /// <summary>The size of the mark's text and, when offered, its colour; black otherwise.</summary>
    private static Control MarkStyleEditor(double fontSize, out MarkStyle style, bool withColor)
    {
        var size = FormDialog.Number(fontSize, 5, 72, 1, "0");
        var colors = withColor ? FormDialog.Colors(Colors.Black) : null;
        style = new MarkStyle(size, colors);
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(size);
        if (colors != null)
        {
            panel.Children.Add(colors);
        }

        return panel;
    }

    /// <summary>What a <see cref="MarkStyleEditor"/> holds.</summary>
    private sealed class MarkStyle(NumericUpDown size, WrapPanel? colors)
    {
        public double Size => (double)(size.Value ?? 10);

        public Color Color => colors?.Tag is Color color ? color : Colors.Black;
    }

    // ---- the Find dialog of the relay commands ------------------------

    /// <summary>
    /// Goes to the first match from the page being read onwards, for the kinds the Find dialog
    /// offers: the words as given, a pattern, any text, pictures, or e-mail addresses and
    /// numbers.
    /// </summary>
    private async void FindInDocument(int kind, List<string> terms, bool matchCase, bool whole)
    {
        if (CurrentView is not { } view || view.PageCount == 0) return;

        var options = matchCase ? RegexOptions.None : RegexOptions.IgnoreCase;
        var words = string.Join("|", terms.Select(t => Regex.Escape(t).Replace(@"\ ", @"\s+")));
        Regex? pattern;
        try
        {
            pattern = kind switch
            {
                0 => new Regex(whole ? @"(?<!\w)(?:" + words + @")(?!\w)" : words, options),
                1 => new Regex(string.Join("|", terms), options),
                2 => new Regex(@"\S+"),
                4 => new Regex(@"[\w.+-]+@[\w-]+(\.[\w-]+)+|(?<![\w+])\+?\d[\d ().-]{5,}\d(?!\w)"),
                _ => null,
            };
        }
        catch (ArgumentException ex)
        {
            ShowMessage(ex.Message);
            return;
        }

        ShowMessage(Loc.T("Find.Searching"));
        var bytes = view.Bytes;
        for (int step = 0; step < view.PageCount; step++)
        {
            int page = (view.CurrentPage + step) % view.PageCount;
            if (pattern == null)
            {
                // Pictures are found among the page's own content.
                var items = await Task.Run(() =>
                {
                    lock (PdfDocumentView.PdfiumGate) return ContentEngine.Read(bytes, page);
                });
                if (!OpenViews().Contains(view)) return;
                if (!items.Any(i => i.Kind == ContentKind.Image)) continue;
                view.GoToPage(page);
                ShowMessage(Loc.F("Find.Page", page + 1));
                return;
            }

            var match = pattern.Match(await view.PageTextAsync(page));
            if (!OpenViews().Contains(view)) return;
            if (!match.Success || match.Length == 0) continue;

            // The view's own search selects the match and brings it into sight.
            var (outcome, found) = await view.FindAsync(match.Value, false);
            if (outcome == FindOutcome.NotFound || found != page) view.GoToPage(page);
            ShowMessage(Loc.F("Find.Page", page + 1));
            return;
        }

        ShowMessage(Loc.T("Find.NotFound"));
    }
}
