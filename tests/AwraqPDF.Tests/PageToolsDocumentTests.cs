using PdfApp.Views;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using SkiaSharp;

namespace PdfApp.Tests;

public class PageToolsDocumentTests
{
    static string Text(byte[] pdf) => System.Text.Encoding.Latin1.GetString(pdf);

    static PdfDictionary Dict(PdfDocument document, bool indirect, params (string Key, PdfItem Value)[] entries)
    {
        var dictionary = new PdfDictionary(document);
        foreach (var (key, value) in entries) dictionary.Elements[key] = value;
        if (indirect) document.Internals.AddObject(dictionary);
        return dictionary;
    }

    static PdfDictionary Action(PdfDocument document, string kind, string key, string value) =>
        Dict(document, false, ("/S", new PdfName(kind)), (key, new PdfString(value)));

    [Fact]
    public void InfoIsReadFromTheFile()
    {
        using var document = Samples.Open(Samples.Pdf(["one", "two"], [(595, 842), (842, 595)]));
        using var edited = new PdfDocument();
        foreach (var page in document.Pages) edited.AddPage(page);
        edited.Info.Title = "Report";
        edited.Info.Author = "Salma";
        edited.Info.CreationDate = new DateTime(2020, 5, 6, 7, 8, 9);
        edited.Internals.Catalog.Elements["/MarkInfo"] = Dict(edited, false, ("/Marked", new PdfBoolean(true)));

        var info = PageTools.ReadInfo(Samples.Save(edited));

        Assert.Equal(("Report", "Salma", ""), (info.Title, info.Author, info.Subject));
        Assert.Equal(new DateTime(2020, 5, 6, 7, 8, 9), info.Created);
        Assert.Equal((2, 595d, 842d, true), (info.Pages, info.PageWidth, info.PageHeight, info.MixedSizes));
        Assert.StartsWith("1.", info.Version);
        Assert.True(info.Tagged);
        Assert.False(PageTools.ReadInfo(Samples.Pdf("one")).Tagged);
    }

    [Fact]
    public void DescriptionIsSetAndReadBack()
    {
        var before = PageTools.SetDescription(Samples.Pdf("one"), new DocumentDescription("Old title", "", "", ""));
        var pdf = PageTools.SetDescription(before, new DocumentDescription("تقرير", "Salma", "Sales", "q1, q2"));

        var info = PageTools.ReadInfo(pdf);
        Assert.Equal(("تقرير", "Salma", "Sales", "q1, q2"), (info.Title, info.Author, info.Subject, info.Keywords));
        Assert.True(info.Modified > DateTime.Now.AddMinutes(-5));
        // The XMP packet follows /Info, and the old packet is gone.
        Assert.Contains(">Salma<", Text(pdf));
        Assert.DoesNotContain("Old title", Text(pdf));
    }

    // A document with one of each kind that Sanitize removes.
    static byte[] Cluttered()
    {
        using var document = PdfReader.Open(new MemoryStream(Samples.Pdf("one")), PdfDocumentOpenMode.Modify);
        var catalog = document.Internals.Catalog;
        document.Info.Author = "Secret Author";
        var file = Dict(document, true, ("/Type", new PdfName("/EmbeddedFile")));
        file.CreateStream("attached data"u8.ToArray());
        var spec = Dict(document, true, ("/Type", new PdfName("/Filespec")), ("/F", new PdfString("a.txt")),
            ("/EF", Dict(document, false, ("/F", file.Reference!))));
        catalog.Elements["/Names"] = Dict(document, false,
            ("/JavaScript", Dict(document, false, ("/Names", new PdfArray(document,
                new PdfString("s1"), Action(document, "/JavaScript", "/JS", "app.alert(1)"))))),
            ("/EmbeddedFiles", Dict(document, false, ("/Names", new PdfArray(document, new PdfString("a.txt"), spec.Reference!)))));
        catalog.Elements["/OpenAction"] = Action(document, "/JavaScript", "/JS", "app.alert(2)");
        var item = Dict(document, true, ("/Title", new PdfString("Chapter")));
        var outlines = Dict(document, true, ("/First", item.Reference!), ("/Last", item.Reference!));
        item.Elements["/Parent"] = outlines.Reference;
        catalog.Elements["/Outlines"] = outlines.Reference;

        var page = document.Pages[0];
        PdfDictionary Annot(string subtype, params (string, PdfItem)[] more) => Dict(document, true,
            [("/Type", new PdfName("/Annot")), ("/Subtype", new PdfName(subtype)), ("/Rect", new PdfArray(document,
                new PdfInteger(10), new PdfInteger(10), new PdfInteger(50), new PdfInteger(50))), .. more]);
        var note = Annot("/Text", ("/Contents", new PdfString("a comment")));
        var popup = Annot("/Popup", ("/Parent", note.Reference!));
        page.Elements["/Annots"] = new PdfArray(document, note.Reference!, popup.Reference!,
            Annot("/Link", ("/A", Action(document, "/URI", "/URI", "https://example.org"))).Reference!,
            Annot("/FileAttachment", ("/FS", spec.Reference!)).Reference!);
        return Samples.Save(document);
    }

    // What remains of each kind Sanitize can remove.
    static HashSet<string> Kinds(byte[] pdf)
    {
        using var document = Samples.Open(pdf);
        var catalog = document.Internals.Catalog;
        var names = catalog.Elements.GetDictionary("/Names");
        var kinds = new HashSet<string>();
        if (document.Info.Author.Length > 0) kinds.Add("Metadata");
        if (names?.Elements.ContainsKey("/JavaScript") == true || catalog.Elements.ContainsKey("/OpenAction")) kinds.Add("Scripts");
        if (names?.Elements.ContainsKey("/EmbeddedFiles") == true) kinds.Add("Attachments");
        if (catalog.Elements.ContainsKey("/Outlines")) kinds.Add("Bookmarks");
        foreach (var subtype in Samples.Subtypes(document, 0))
            kinds.Add(subtype switch { "/Text" => "Comments", "/Popup" => "Popups", "/Link" => "Links", _ => "Files" });
        return kinds;
    }

    [Theory]
    [InlineData("Metadata", 2)]
    [InlineData("Scripts", 2)]
    [InlineData("Attachments", 2)]
    [InlineData("Comments", 1)]
    [InlineData("Links", 1)]
    [InlineData("Bookmarks", 1)]
    public void EachSanitizeOptionRemovesItsKindOnly(string kind, int items)
    {
        var pdf = Cluttered();
        var options = new SanitizeOptions(kind == "Metadata", kind == "Scripts", kind == "Attachments",
            kind == "Comments", kind == "Links", kind == "Bookmarks");

        Assert.Contains(kind, Kinds(pdf));
        var clean = PageTools.Sanitize(pdf, options, out int removed);

        var expected = Kinds(pdf);
        expected.Remove(kind);
        if (kind is "Comments") expected.Remove("Popups");
        if (kind is "Attachments") expected.Remove("Files");
        Assert.Equal(expected.Order(), Kinds(clean).Order());
        Assert.True(removed >= items);
        // Removed for good, not just unlinked.
        if (kind == "Scripts") Assert.DoesNotContain("app.alert", Text(clean));
        if (kind == "Metadata") Assert.DoesNotContain("Secret Author", Text(clean));
    }

    [Fact]
    public void ScriptsAreRemovedFromLinksAndTriggersButTheLinkStays()
    {
        using var document = PdfReader.Open(new MemoryStream(Samples.Pdf("one")), PdfDocumentOpenMode.Modify);
        var page = document.Pages[0];
        page.Elements["/AA"] = Dict(document, false, ("/O", Action(document, "/JavaScript", "/JS", "app.alert(3)")),
            ("/C", Action(document, "/URI", "/URI", "https://example.org")));
        var link = Dict(document, true, ("/Subtype", new PdfName("/Link")),
            ("/A", Dict(document, false, ("/S", new PdfName("/URI")), ("/URI", new PdfString("https://example.org")),
                ("/Next", Action(document, "/JavaScript", "/JS", "app.alert(4)")))));
        page.Elements["/Annots"] = new PdfArray(document, link.Reference!);

        var clean = PageTools.Sanitize(Samples.Save(document), new SanitizeOptions(false, true, false, false, false, false), out int removed);

        Assert.Equal(2, removed);
        using var result = Samples.Open(clean);
        Assert.Equal(["/Link"], Samples.Subtypes(result, 0));
        Assert.Equal(["/C"], result.Pages[0].Elements.GetDictionary("/AA")!.Elements.Keys);
    }

    [Theory]
    [InlineData(true, 5)]
    [InlineData(false, 4)]
    public void ProtectedFileNeedsItsPasswordAndKeepsItsPermissions(bool aes256, int version)
    {
        var pdf = PageTools.Protect(Samples.Pdf("one"),
            new PdfProtection("open", "", PdfRights.Print | PdfRights.PrintHigh | PdfRights.Copy, aes256));

        Assert.Throws<PdfReaderException>(() => Samples.Open(pdf));
        // The open password alone does not lift the restrictions, though no owner password was given.
        Assert.Throws<PdfReaderException>(() => PdfReader.Open(new MemoryStream(pdf), "open", PdfDocumentOpenMode.Modify));
        using var opened = PdfReader.Open(new MemoryStream(pdf), "open", PdfDocumentOpenMode.Import);
        var security = opened.SecuritySettings;
        Assert.Equal((true, true, true, false, false, false, false),
            (security.PermitPrint, security.PermitFullQualityPrint, security.PermitExtractContent, security.PermitModifyDocument,
             security.PermitAnnotations, security.PermitFormsFill, security.PermitAssembleDocument));
        Assert.Equal(version, opened.SecurityHandler.Elements.GetInteger("/V"));
    }

    static string[] PageTexts(byte[] pdf)
    {
        lock (PdfiumDocument.Gate)
        {
            using var reader = Docnet.Core.DocLib.Instance.GetDocReader(pdf, new Docnet.Core.Models.PageDimensions(1));
            return Enumerable.Range(0, reader.GetPageCount()).Select(i => { using var page = reader.GetPageReader(i); return page.GetText(); }).ToArray();
        }
    }

    [Fact]
    public void RedactedTextIsGoneAndTheRestStays()
    {
        using var document = PdfReader.Open(new MemoryStream(Samples.Pdf("Secret 1234", "Secret 5678 and more")), PdfDocumentOpenMode.Modify);
        Samples.AddText(document, document.Pages[0], "Visible", 72, 500, 24);
        // A word under the area and, in the same text object, a kerned and spaced line outside it.
        document.Pages[0].Contents.AppendContent().CreateStream(System.Text.Encoding.Latin1.GetBytes(
            "BT /F1 24 Tf 3 Tc 230 742 Td (Key) Tj 0 -300 Td [(Hel) -2000 (lo)] TJ ET"));
        // A field under the area whose value its parent holds.
        var field = Dict(document, true, ("/FT", new PdfName("/Tx")), ("/T", new PdfString("Card")), ("/V", new PdfString("Secret 4111")));
        var widget = Dict(document, true, ("/Subtype", new PdfName("/Widget")), ("/Parent", field.Reference!),
            ("/Rect", new PdfArray(document, new PdfReal(100), new PdfReal(740), new PdfReal(200), new PdfReal(760))));
        field.Elements["/Kids"] = new PdfArray(document, widget.Reference!);
        document.Pages[0].Elements["/Annots"] = new PdfArray(document, widget.Reference!);
        document.Internals.Catalog.Elements["/AcroForm"] = Dict(document, false, ("/Fields", new PdfArray(document, field.Reference!)));
        var pdf = Samples.Save(document);
        // On page 1 the area covers the whole first line; on page 2 only part of it.
        var areas = new Dictionary<int, List<Avalonia.Rect>>
        {
            [0] = [new Avalonia.Rect(0.1, 0.09, 0.4, 0.04)],
            [1] = [new Avalonia.Rect(0.1, 0.09, 0.15, 0.04)],
        };

        var redacted = PageTools.Redact(pdf, areas, 72, out var report);

        Assert.Equal(new RedactReport(1, 1), report);
        var texts = PageTexts(redacted);
        Assert.DoesNotContain("Secret", string.Concat(texts));
        Assert.Contains("Visible", texts[0]);
        Assert.DoesNotContain("Secret", Text(redacted));
        Assert.DoesNotContain("Key", texts[0]);
        Assert.Equal(Kerned(pdf), Kerned(redacted));
        // The black box is drawn over the place.
        lock (PdfiumDocument.Gate)
        {
            using var pdfium = new PdfiumDocument(redacted);
            var (width, height, pixels) = pdfium.Render(0, 1, false, false);
            int at = ((int)(0.11 * height) * width + (int)(0.2 * width)) * 4;
            Assert.Equal((0, 0, 0, 255), (pixels[at], pixels[at + 1], pixels[at + 2], pixels[at + 3]));
        }
    }

    // Where the kerned line's glyphs are drawn.
    static Avalonia.Rect Kerned(byte[] pdf)
    {
        lock (PdfiumDocument.Gate)
        {
            using var pdfium = new PdfiumDocument(pdf);
            return pdfium.ContentObjects(0).Single(o => o.Text.StartsWith("Hel")).Bounds;
        }
    }

    // A noisy picture, which compresses badly, as PNG bytes.
    static byte[] Noise(int size)
    {
        using var bitmap = new SKBitmap(size, size, SKColorType.Rgba8888, SKAlphaType.Opaque);
        var random = new Random(1);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                bitmap.SetPixel(x, y, new SKColor((byte)random.Next(256), (byte)(x / 8), (byte)(y / 8)));
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    [Fact]
    public void AnUnfilteredPictureIsReduced()
    {
        using var document = new PdfDocument();
        var page = document.AddPage();
        var image = Dict(document, true, ("/Subtype", new PdfName("/Image")), ("/ColorSpace", new PdfName("/DeviceRGB")),
            ("/Width", new PdfInteger(600)), ("/Height", new PdfInteger(600)), ("/BitsPerComponent", new PdfInteger(8)));
        var samples = new byte[600 * 600 * 3];
        new Random(1).NextBytes(samples);
        image.CreateStream(samples);
        page.Resources.Elements["/XObject"] = Dict(document, false, ("/Im1", image.Reference!));
        // 600 pixels over 2 inches is 300 dpi.
        page.Contents.AppendContent().CreateStream("q 144 0 0 144 72 600 cm /Im1 Do Q"u8.ToArray());
        var pdf = Samples.Save(document);

        var small = PdfShrinker.Shrink(pdf, new ShrinkOptions(150, 75, false, false), new ShrinkReport(0, 0));

        Assert.True(small.Length < pdf.Length / 4, $"{small.Length} of {pdf.Length}");
        using var result = Samples.Open(small);
        var reduced = (PdfDictionary)((PdfReference)result.Pages[0].Resources.Elements.GetDictionary("/XObject")!.Elements["/Im1"]!).Value;
        Assert.Equal(300, reduced.Elements.GetInteger("/Width"));
    }

    [Fact]
    public void ShrunkFileWithALargePictureIsSmallerAndOpens()
    {
        using var document = new PdfDocument();
        var picture = XImage.FromStream(new MemoryStream(Noise(900)));
        for (int i = 0; i < 2; i++)
        {
            // 900 pixels over 2 inches is 450 dpi.
            using var graphics = XGraphics.FromPdfPage(document.AddPage());
            graphics.DrawImage(picture, 72, 72, 144, 144);
        }
        // The second page gets its own copy of the picture object.
        var pictures = document.Pages[1].Resources.Elements.GetDictionary("/XObject")!;
        var name = pictures.Elements.Keys.Single();
        var copy = (PdfDictionary)((PdfReference)pictures.Elements[name]!).Value.Clone();
        document.Internals.AddObject(copy);
        pictures.Elements[name] = copy.Reference;
        var pdf = Samples.Save(document);
        var report = new ShrinkReport(0, 0);

        var small = PdfShrinker.Shrink(pdf, new ShrinkOptions(150, 75, true, true), report);

        Assert.True(small.Length < pdf.Length / 4, $"{small.Length} of {pdf.Length}");
        Assert.Equal(2, report.ImagesReduced);
        Assert.True(report.DuplicatesMerged >= 1);
        using var result = Samples.Open(small);
        Assert.Equal(2, result.PageCount);
        var image = (PdfDictionary)((PdfReference)result.Pages[1].Resources.Elements.GetDictionary("/XObject")!.Elements[name]!).Value;
        Assert.Equal(("/DCTDecode", 300), (image.Elements.GetName("/Filter"), image.Elements.GetInteger("/Width")));
    }
}
