using System.Text;
using System.Xml;
using Avalonia;
using Avalonia.Media;
using PdfApp.Views;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PdfApp.Tests;

public class PageToolsMarksTests
{
    static readonly RasterImage Dot = new(2, 2, new byte[12], null);
    static readonly Rect Area = new(0.2, 0.1, 0.3, 0.05);
    static readonly int[] All = [0, 1, 2];

    static string Content(byte[] pdf, int page)
    {
        using var document = Samples.Open(pdf);
        return string.Join("\n", document.Pages[page].Contents.Elements
            .Select(e => ((PdfDictionary)((PdfReference)e).Value).Stream.UnfilteredValue)
            .Select(Encoding.Latin1.GetString));
    }

    static int Count(byte[] pdf, params MarkKind[] kinds) => PageTools.CountMarks(pdf, All, kinds.ToHashSet());

    [Fact]
    public void MarksLandOnTheirPagesAndAreCountedAndRemovedByKind()
    {
        var size = new Size(100, 20);
        var marked = PageTools.Marks(Samples.Pdf("one", "two", "three"),
        [
            new PageMark(0, Dot, size, MarkPosition.TopCenter, 10),
            new PageMark(1, Dot, size, MarkPosition.Center, 0, 45, 0.3, false, MarkKind.Watermark),
            new PageMark(0, Dot, size, MarkPosition.BottomCenter, 10, Kind: MarkKind.PageNumbers),
            new PageMark(2, Dot, size, MarkPosition.BottomCenter, 10, Kind: MarkKind.PageNumbers),
            new PageMark(2, Dot, size, MarkPosition.BottomRight, 10, Under: true, Kind: MarkKind.Bates),
        ]);
        Assert.Equal([1, 1, 2, 1], new[] { MarkKind.HeaderFooter, MarkKind.Watermark, MarkKind.PageNumbers, MarkKind.Bates }.Select(k => Count(marked, k)));
        Assert.Equal(0, PageTools.CountMarks(marked, [1], new HashSet<MarkKind> { MarkKind.PageNumbers }));
        // The header's picture: 100 × 20 points, centred, 10 points below the top of the A4 page.
        Assert.Contains("/Subtype /Header /AwraqMark /HeaderFooter>> BDC\nq 100 0 0 20 247.5 812 cm", Content(marked, 0));
        Assert.Contains("/AwAlpha1 gs", Content(marked, 1));
        var third = Content(marked, 2);
        Assert.True(third.IndexOf("/Bates", StringComparison.Ordinal) < third.IndexOf("(three) Tj", StringComparison.Ordinal));

        var fewer = PageTools.RemoveMarks(marked, All, new HashSet<MarkKind> { MarkKind.PageNumbers }, out int removed);
        Assert.Equal(2, removed);
        Assert.Equal(0, Count(fewer, MarkKind.PageNumbers));
        Assert.Equal(3, Count(fewer, MarkKind.HeaderFooter, MarkKind.Watermark, MarkKind.Bates));
        var none = PageTools.RemoveMarks(fewer, All, Enum.GetValues<MarkKind>().ToHashSet(), out removed);
        Assert.Equal(3, removed);
        Assert.DoesNotContain("Do", Content(none, 2));
        Assert.Contains("(three) Tj", Content(none, 2));
    }

    [Fact]
    public void RemovingTheProgramsScalingPutsContentAndPageSizeBack()
    {
        using var document = PdfReader.Open(new MemoryStream(Samples.Pdf("one")), PdfDocumentOpenMode.Modify);
        // The page's own content begins with q and cm of its own.
        document.Pages[0].Contents.PrependContent().CreateStream(Encoding.Latin1.GetBytes("q 1 0 0 1 5 5 cm\n"));
        document.Pages[0].Contents.AppendContent().CreateStream(Encoding.Latin1.GetBytes("\nQ\n"));
        PageTools.WrapContent(document.Pages[0], MarkKind.Scale, "0.5 0 0 0.5 0 0");
        document.Pages[0].MediaBox = new PdfRectangle(new PdfSharp.Drawing.XPoint(0, 0), new PdfSharp.Drawing.XPoint(297.5, 421));
        var scaled = Samples.Save(document);
        Assert.Equal(1, Count(scaled, MarkKind.Scale));

        var back = PageTools.RemoveMarks(scaled, [0], new HashSet<MarkKind> { MarkKind.Scale }, out int removed);
        Assert.Equal(1, removed);
        Assert.DoesNotContain("0.5 0 0 0.5 0 0 cm", Content(back, 0));
        Assert.Contains("q 1 0 0 1 5 5 cm", Content(back, 0));
        Assert.Contains("(one) Tj", Content(back, 0));
        using var read = Samples.Open(back);
        Assert.Equal(595, read.Pages[0].MediaBox.Width, 3);
    }

    [Fact]
    public void BackgroundGoesUnderTheContentOfTheChosenPages()
    {
        var tinted = PageTools.Background(Samples.Pdf("one", "two"), [1], Color.FromRgb(255, 255, 0));
        var second = Content(tinted, 1);
        Assert.StartsWith("/Artifact <</Type /Background /AwraqMark /Background>> BDC\nq 1 1 0 rg 0 0 595 842 re f Q", second);
        Assert.Contains("(two) Tj", second);
        Assert.DoesNotContain("Background", Content(tinted, 0));
        Assert.Equal(1, Count(tinted, MarkKind.Background));
    }

    [Fact]
    public void LinksAreCountedAndRemovedWebOnlyOrAll()
    {
        var pdf = PdfAnnotationWriter.WriteToBytes(Samples.Pdf("one", "two"),
            [new SavedLink(0, Area, "https://example.com", -1), new SavedLink(0, Area, null, 1), new SavedNote(0, Area, "n")]);
        Assert.Equal(1, PageTools.CountLinks(pdf, [0, 1], true));
        Assert.Equal(2, PageTools.CountLinks(pdf, [0, 1], false));
        Assert.Equal(0, PageTools.CountLinks(pdf, [1], false));

        var web = PageTools.RemoveLinks(pdf, [0], true, out int removed);
        Assert.Equal(1, removed);
        using (var document = Samples.Open(web)) Assert.Equal(["/Link", "/Text"], Samples.Subtypes(document, 0));
        var none = PageTools.RemoveLinks(web, [0], false, out removed);
        Assert.Equal(1, removed);
        using (var document = Samples.Open(none)) Assert.Equal(["/Text"], Samples.Subtypes(document, 0));
    }

    [Fact]
    public void CommentsAreListedWithoutLinksAndFields()
    {
        var pdf = PdfAnnotationWriter.WriteToBytes(Samples.Pdf("one", "two"),
        [
            new SavedHighlight(0, Area), new SavedLink(0, Area, "https://example.com", -1), new SavedNote(1, Area, "hello"),
            new SavedNewField(0, Area, FieldKind.Text, "Name", [], [], 0, "", 12, null),
        ]);
        var comments = PageTools.ListComments(pdf);
        Assert.Equal([(0, "Highlight", ""), (1, "Text", "hello")], comments.Select(c => (c.Page, c.Kind, c.Text)));
        Assert.All(comments, c => Assert.InRange(c.Date!.Value, DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1)));
    }

    [Fact]
    public void XfdfExportReadsBackWithTheSameKindsAndPlaces()
    {
        Point from = new(0.2, 0.1), to = new(0.5, 0.15);
        var pdf = PdfAnnotationWriter.WriteToBytes(Samples.Pdf("one", "two"),
        [
            new SavedHighlight(0, Area), new SavedRectangle(0, Area, 1), new SavedArrow(0, from, to, 1),
            new SavedInk(1, [from, to], 2), new SavedNote(1, Area, "hello"), new SavedPoly(1, [from, to, new(0.3, 0.3)], true, 1, Colors.Red),
            new SavedLink(0, Area, "https://example.com", -1),
        ]);
        var xfdf = PageTools.ExportXfdf(pdf, "doc.pdf", out int exported);
        Assert.Equal(6, exported);
        Assert.Contains("href=\"doc.pdf\"", xfdf);

        var read = PageTools.ReadXfdf(pdf, xfdf, out int skipped);
        Assert.Equal(0, skipped);
        Assert.Equal([ImportedKind.Markup, ImportedKind.Square, ImportedKind.Line, ImportedKind.Ink, ImportedKind.Note, ImportedKind.Polygon],
            read.Select(c => c.Kind));
        var highlight = read[0].Areas[0];
        Assert.Equal(new[] { 0.2 * 595, 0.1 * 842, 0.3 * 595, 0.05 * 842 }, new[] { highlight.X, highlight.Y, highlight.Width, highlight.Height },
            new ToleranceComparer(0.01));
        var arrow = read[2];
        Assert.True(arrow.Head);
        Assert.Equal(to.X * 595, arrow.Paths[0][1].X, 2);
        Assert.Equal(to.Y * 842, arrow.Paths[0][1].Y, 2);
        Assert.Equal("hello", read[4].Text);
        Assert.Equal(Colors.Red, read[5].Color);
        Assert.Equal(3, read[5].Paths[0].Length);
    }

    [Fact]
    public void BadOrForeignXfdfThrowsAndUnknownItemsAreSkipped()
    {
        var pdf = Samples.Pdf("one");
        Assert.Throws<XmlException>(() => PageTools.ReadXfdf(pdf, "<xfdf><annots>", out _));
        Assert.Throws<XmlException>(() => PageTools.ReadXfdf(pdf, "<!DOCTYPE xfdf [<!ENTITY e \"x\">]><xfdf>&e;</xfdf>", out _));
        Assert.Throws<XmlException>(() => PageTools.ReadXfdf(pdf, "<fields/>", out _));
        var read = PageTools.ReadXfdf(pdf, "<xfdf xmlns='http://ns.adobe.com/xfdf/'><annots><stamp page='0' rect='1,1,9,9'/>"
            + "<square page='7' rect='1,1,9,9'/><line page='0' rect='1,1,9,9'/><square page='0' rect='1,1,9,9'/></annots></xfdf>", out int skipped);
        Assert.Single(read);
        Assert.Equal(3, skipped);
    }

    [Fact]
    public void FlatteningDrawsAppearancesIntoThePageAndSkipsThoseWithout()
    {
        var annotated = PdfAnnotationWriter.WriteToBytes(Samples.Pdf("one", "two"),
            [new SavedHighlight(0, Area), new SavedNote(0, Area, "n"), new SavedHighlight(1, Area)]);
        using var document = PdfReader.Open(new MemoryStream(annotated), PdfDocumentOpenMode.Modify);
        var bare = new PdfDictionary(document);
        bare.Elements["/Subtype"] = new PdfName("/Square");
        bare.Elements["/Rect"] = PdfAnnotationWriter.Reals(10, 10, 50, 50);
        document.Internals.AddObject(bare);
        document.Pages[0].Elements.GetArray("/Annots")!.Elements.Add(bare.Reference!);
        var pdf = Samples.Save(document);

        Assert.Equal(3, PageTools.FlattenableCount(pdf, [0]));
        var flat = PageTools.Flatten(pdf, [0], out int flattened, out int skipped);
        Assert.Equal((2, 1), (flattened, skipped));
        using var read = Samples.Open(flat);
        Assert.Equal(["/Square"], Samples.Subtypes(read, 0));
        Assert.Equal(["/Highlight"], Samples.Subtypes(read, 1));
        // Each appearance is drawn where its annotation was: its box is the annotation's rectangle.
        var content = Content(flat, 0);
        Assert.Contains("q 1 0 0 1 0 0 cm /AwFlat1 Do Q", content);
        Assert.Contains("/AwFlat2 Do", content);
        var look = (PdfDictionary)((PdfReference)read.Pages[0].Resources.Elements.GetDictionary("/XObject")!.Elements["/AwFlat1"]!).Value;
        Assert.Contains("re f", Encoding.Latin1.GetString(look.Stream.UnfilteredValue));
    }

    [Fact]
    public void TheFormIsFlattenedAndDrawnForTheScreen()
    {
        var plain = Samples.Pdf("form");
        var form = PdfAnnotationWriter.WriteToBytes(plain,
        [
            // The view saves a text field's look as a picture of it.
            new SavedNewField(0, Area, FieldKind.Text, "Name", ["Ann"], [], 0, "", 12, Dot),
            new SavedNewField(0, new Rect(0.2, 0.3, 0.04, 0.04), FieldKind.CheckBox, "Agree", ["Yes"], [], 0, "Yes", 0, null),
        ]);
        Assert.Same(plain, PageTools.WithFieldsDrawn(plain));
        Assert.NotSame(form, PageTools.WithFieldsDrawn(form));

        var flat = PageTools.FlattenForm(form, out int flattened);
        Assert.Equal(2, flattened);
        using var read = Samples.Open(flat);
        Assert.Empty(Samples.Subtypes(read, 0));
        Assert.False(read.Internals.Catalog.Elements.ContainsKey("/AcroForm"));
        Assert.Equal(2, Content(flat, 0).Split(" Do ").Length - 1);
    }

    [Fact]
    public void AttachmentsAreListedAndReadBack()
    {
        var withFile = PdfAnnotationWriter.WriteToBytes(Samples.Pdf("one"), [new SavedFile(0, Area, "a.txt", [1, 2, 3])]);
        using var document = PdfReader.Open(new MemoryStream(withFile), PdfDocumentOpenMode.Modify);
        document.AddEmbeddedFile("doc.txt", new MemoryStream([7, 8]));
        var pdf = Samples.Save(document);

        var files = PageTools.Attachments(pdf);
        Assert.Equal([("doc.txt", -1, 0), ("a.txt", 0, 1)], files.Select(f => (f.Name, f.Page, f.Index)));
        Assert.Equal(3, files[1].Size);
        Assert.Equal([7, 8], PageTools.AttachmentData(pdf, 0));
        Assert.Equal([1, 2, 3], PageTools.AttachmentData(pdf, 1));
        Assert.Null(PageTools.AttachmentData(pdf, 2));
    }

    [Fact]
    public void TheOutlineIsRewrittenFromTheTree()
    {
        var pdf = PageTools.SetBookmarks(Samples.Pdf("one", "two"), [new Bookmark { Title = "old", Page = 1 }]);
        var tree = new List<Bookmark>
        {
            new() { Title = "Intro", Page = 0, Top = 0.25, Open = true, Children = { new() { Title = "Détail", Page = 1 } } },
            new() { Title = "Web", Uri = "https://example.com" },
        };
        using var read = Samples.Open(PageTools.SetBookmarks(pdf, tree));
        Assert.Equal(["Intro", "Web"], read.Outlines.Select(o => o.Title));
        var intro = read.Outlines[0];
        Assert.Equal(1, intro.Elements.GetInteger("/Count"));   // open, with one entry showing
        Assert.Equal(842 * 0.75, intro.Top!.Value, 3);
        Assert.Same(read.Pages[0], intro.DestinationPage);
        Assert.Equal("Détail", intro.Outlines[0].Title);
        Assert.Same(read.Pages[1], intro.Outlines[0].DestinationPage);
        Assert.Equal("https://example.com", read.Outlines[1].Elements.GetDictionary("/A")!.Elements.GetString("/URI"));
    }

    sealed class ToleranceComparer(double tolerance) : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => Math.Abs(a - b) <= tolerance;
        public int GetHashCode(double value) => 0;
    }
}
