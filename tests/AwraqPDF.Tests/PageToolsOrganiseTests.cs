using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using PdfApp.Views;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PdfApp.Tests;

public class PageToolsOrganiseTests
{
    static readonly byte[] Five = Samples.Pdf("A", "B", "C", "D", "E");

    /// <summary>The text each page shows, in drawing order, following the forms it draws.</summary>
    static string[] Texts(byte[] pdf)
    {
        using var document = Samples.Open(pdf);
        return document.Pages.Cast<PdfPage>().Select(p => Shown(p.Contents.Elements.Select(Value), p.Resources)).ToArray();
    }

    static string Shown(IEnumerable<PdfDictionary> streams, PdfDictionary? resources)
    {
        var text = new StringBuilder();
        foreach (var stream in streams)
            foreach (Match m in Regex.Matches(Encoding.Latin1.GetString(stream.Stream.UnfilteredValue), @"\((.*?)\) Tj|(/\w+) Do"))
                if (m.Groups[1].Success) text.Append(m.Groups[1].Value);
                else if (resources?.Elements.GetDictionary("/XObject")?.Elements.GetDictionary(m.Groups[2].Value) is { } form
                    && form.Elements.GetName("/Subtype") == "/Form")
                    text.Append(Shown([form], form.Elements.GetDictionary("/Resources")));
        return text.ToString();
    }

    static PdfDictionary Value(PdfItem item) => (PdfDictionary)((PdfReference)item).Value;

    static double Number(PdfItem e) => Math.Round(e is PdfInteger i ? i.Value : ((PdfReal)e).Value, 1);

    static double[] Box(PdfPage page, string key = "/MediaBox") => page.Elements.GetRectangle(key) is var r
        ? new[] { r.X1, r.Y1, r.X2, r.Y2 }.Select(v => Math.Round(v, 1)).ToArray() : [];

    [Fact]
    public void OrderJobsPutEachPageInItsPlace()
    {
        (byte[] Result, string Order)[] cases =
        [
            (PageTools.Delete(Five, [1, 3]), "ACE"),
            (PageTools.Extract(Five, [1, 3]), "BD"),
            (PageTools.Move(Five, [0, 1], 4, out int first), "CDABE"),
            (PageTools.Duplicate(Five, [1, 2]), "ABCBCDE"),
            (PageTools.Reverse(Five, [1, 2, 4]), "AECDB"),
            (PageTools.Reverse(Five, [3]), "EDCBA"),
            (PageTools.Swap(Five, 0, 4), "EBCDA"),
            (PageTools.InsertBlank(Five, 2), "AB-CDE"),
        ];
        foreach (var (result, order) in cases)
            Assert.Equal(order, string.Concat(Texts(result).Select(t => t == "" ? "-" : t)));
        Assert.Equal(2, first);
        Assert.Equal(5, PageTools.PageCount(Five));
        Assert.Equal("1-2:AB 3-4:CD 5-5:E",
            string.Join(" ", PageTools.Split(Five, 2).Select(p => $"{p.First}-{p.Last}:{string.Concat(Texts(p.Bytes))}")));
    }

    [Fact]
    public void RotateAndBlankPageFollowTheDisplayedPage()
    {
        var pdf = PageTools.Rotate(PageTools.Rotate(Five, [1, 2], 90), [2], 180);
        pdf = PageTools.Rotate(pdf, [0], -90);
        using var rotated = Samples.Open(pdf);
        Assert.Equal([270, 90, 270, 0, 0], rotated.Pages.Cast<PdfPage>().Select(p => p.Rotate));
        // A blank page after a turned A4 page is landscape A4, upright.
        using var document = Samples.Open(PageTools.InsertBlank(pdf, 2));
        Assert.Equal([0, 0, 842, 595], Box(document.Pages[2]));
        Assert.Equal(0, document.Pages[2].Rotate);
    }

    [Fact]
    public void OtherFilesComeInWhereAsked()
    {
        var other = Samples.Pdf("X", "Y", "Z");
        Assert.Equal("AXYZBCDE", string.Concat(Texts(PageTools.Insert(Five, 1, other, out int inserted))));
        Assert.Equal("ABCDEXYZX", string.Concat(Texts(PageTools.Append(Five, [other, Samples.Pdf("X")], out int appended))));
        Assert.Equal("AYZDE", string.Concat(Texts(PageTools.Replace(Five, [1, 2], other, 1, out int replaced))));
        Assert.Equal((3, 4, 2), (inserted, appended, replaced));
        // Fewer pages left in the other file than selected: the rest stay.
        Assert.Equal("AZCDE", string.Concat(Texts(PageTools.Replace(Five, [1, 2], other, 2, out replaced))));
        Assert.Equal(1, replaced);
    }

    [Fact]
    public void OverlayAndUnderlayDrawTheOtherPages()
    {
        var other = Samples.Pdf("X", "Y");
        Assert.Equal(["AX", "BY", "C"], Texts(PageTools.Overlay(Samples.Pdf("A", "B", "C"), [0, 1, 2], other, false, false, out int used)));
        Assert.Equal(2, used);
        Assert.Equal(["XA", "B", "XC"], Texts(PageTools.Overlay(Samples.Pdf("A", "B", "C"), [0, 2], other, true, true, out used)));
        Assert.Equal(2, used);
    }

    [Fact]
    public void DroppedPagesTakeTheirOutlineEntriesAndLinksAlong()
    {
        Rect area = new(0.1, 0.1, 0.2, 0.05);
        var linked = PdfAnnotationWriter.WriteToBytes(Samples.Pdf("A", "B", "C"),
            [new SavedLink(0, area, null, 1), new SavedLink(0, area, null, 2)]);
        using var document = PdfReader.Open(new MemoryStream(linked), PdfDocumentOpenMode.Modify);
        document.Outlines.Add("a", document.Pages[0]);
        document.Outlines.Add("b", document.Pages[1]).Outlines.Add("c", document.Pages[2]);
        var pdf = Samples.Save(document);

        // Each entry and link by the text of the page it leads to.
        static (string Outline, string Links) Read(byte[] pdf)
        {
            using var d = Samples.Open(pdf);
            var texts = Texts(pdf);
            string Target(PdfDictionary item) => texts[d.Pages.Cast<PdfPage>().ToList()
                .FindIndex(p => p.Reference == item.Elements.GetArray("/Dest")!.Elements[0])];
            string Tree(PdfDictionary parent)
            {
                var items = new List<string>();
                for (var item = parent.Elements.GetDictionary("/First"); item is not null; item = item.Elements.GetDictionary("/Next"))
                    items.Add(Target(item) + (item.Elements.ContainsKey("/First") ? $"({Tree(item)})" : ""));
                return string.Join(",", items);
            }
            var links = d.Pages.Cast<PdfPage>().First(p => p.Elements.ContainsKey("/Annots")).Elements.GetArray("/Annots")!.Elements.Select(Value).Select(Target);
            return (Tree(d.Internals.Catalog.Elements.GetDictionary("/Outlines")!), string.Concat(links));
        }

        Assert.Equal(("A,B(C)", "BC"), Read(pdf));
        Assert.Equal(("A,C", "C"), Read(PageTools.Delete(pdf, [1])));
        Assert.Equal(("A,X(C)", "XC"), Read(PageTools.Replace(pdf, [1], Samples.Pdf("X"), 0, out _)));
        Assert.Equal(("A,B(C)", "BC"), Read(PageTools.Move(pdf, [0], 3, out _)));
    }

    [Fact]
    public void CropAndMarginsWorkInTheDisplayedPage()
    {
        var pdf = PageTools.Rotate(Samples.Pdf("A", "B"), [1], 90);
        using var cropped = Samples.Open(PageTools.Crop(pdf, [0, 1], new Rect(0.1, 0.2, 0.5, 0.9)));
        Assert.Equal([59.5, 0, 357, 673.6], Box(cropped.Pages[0], "/CropBox"));
        // Turned right, the display's top is the page's left edge.
        Assert.Equal([119, 84.2, 595, 505.2], Box(cropped.Pages[1], "/CropBox"));

        using var margins = Samples.Open(PageTools.AddMargins(pdf, [0, 1], 10, 20, 30, 40));
        Assert.Equal([-10, -40, 625, 862], Box(margins.Pages[0]));
        Assert.Equal([-20, -10, 635, 872], Box(margins.Pages[1]));
    }

    [Fact]
    public void ResizeSetsTheDisplayedSizeAndScalesOnlyWhenAsked()
    {
        var pdf = PdfAnnotationWriter.WriteToBytes(
            Samples.Pdf(["A", "B"], [(595, 842), (842, 595)]), [new SavedLink(0, new Rect(0, 0, 1, 1), "https://a.b", -1)]);
        var resized = PageTools.Resize(pdf, [0], 612, 792, false);
        Assert.Equal("A", Texts(resized)[0]);
        using (var kept = Samples.Open(resized))
            Assert.Equal([-8.5, 25, 603.5, 817], Box(kept.Pages[0]));

        var scaledPdf = PageTools.Resize(pdf, new Dictionary<int, (double W, double H)> { [0] = (612, 792) }, true, out int changed);
        Assert.Equal(1, changed);
        // The scaling is the program's own Scale mark, which Remove Marks undoes.
        var scaleKind = new HashSet<MarkKind> { MarkKind.Scale };
        Assert.Equal(1, PageTools.CountMarks(scaledPdf, [0], scaleKind));
        using (var undone = Samples.Open(PageTools.RemoveMarks(scaledPdf, [0], scaleKind, out _)))
            Assert.Equal([0, 0, 595, 842], Box(undone.Pages[0]));
        using (var scaled = Samples.Open(scaledPdf))
        {
            // The link still covers the page it was drawn over.
            var rect = Value(scaled.Pages[0].Elements.GetArray("/Annots")!.Elements[0]).Elements.GetArray("/Rect")!;
            Assert.Equal([17.7, 25, 577.3, 817], rect.Elements.Select(e => Number(e)));
        }

        // Orientation 0 keeps each page's own; a turned page is sized as displayed.
        var sizes = new Dictionary<int, (double, double)> { [0] = (612, 792), [1] = (612, 792) };
        using var own = Samples.Open(PageTools.Resize(PageTools.Rotate(pdf, [1], 90), sizes, 0));
        Assert.Equal([(612.0, 792.0), (792.0, 612.0)], own.Pages.Cast<PdfPage>().Select(p => (Box(p)[2] - Box(p)[0], Box(p)[3] - Box(p)[1])));
        using var landscape = Samples.Open(PageTools.Resize(pdf, sizes, 2));
        Assert.All(landscape.Pages.Cast<PdfPage>(), p => Assert.Equal(792, Box(p)[2] - Box(p)[0]));
    }

    [AvaloniaFact]
    public void NewDocumentsFromBlankPagesPdfsAndPictures()
    {
        using (var blank = Samples.Open(PageTools.Blank(300, 200, 3)))
        {
            Assert.Equal(3, blank.PageCount);
            Assert.All(blank.Pages.Cast<PdfPage>(), p => Assert.Equal([0, 0, 300, 200], Box(p)));
        }

        var folder = Directory.CreateTempSubdirectory("awraq-combine-").FullName;
        string png = Path.Combine(folder, "two.png"), bad = Path.Combine(folder, "bad.png");
        using (var bitmap = new WriteableBitmap(new PixelSize(2, 1), new Vector(96, 96), PixelFormat.Rgba8888, AlphaFormat.Unpremul))
        {
            using (var pixels = bitmap.Lock())
                Marshal.Copy(new byte[] { 255, 0, 0, 255, 0, 0, 255, 128 }, 0, pixels.Address, 8);
            bitmap.Save(png);
        }
        File.WriteAllBytes(bad, [1, 2, 3]);
        string a = Path.Combine(folder, "a.pdf"), b = Path.Combine(folder, "b.pdf");
        File.WriteAllBytes(a, Samples.Pdf("A", "B"));
        File.WriteAllBytes(b, Samples.Pdf("C"));

        // Colour comes back straight, with the alpha plane beside it.
        var picture = Picture.FromFile(png);
        Assert.Equal(new byte[] { 255, 0, 0, 0, 0, 255 }, picture.Raster.Rgb);
        Assert.Equal(new byte[] { 255, 128 }, picture.Raster.Alpha);

        var a4 = new PictureLayout(595, 842, PictureOrientation.MatchPicture, 10);
        var bytes = PageTools.Combine([a, png, b], a4);
        Assert.Equal(["A", "B", "", "C"], Texts(bytes));
        using (var combined = Samples.Open(bytes))
        {
            // A wide picture gets a landscape page and fills it within the margin.
            Assert.Equal([0, 0, 842, 595], Box(combined.Pages[2]));
            var drawn = Encoding.Latin1.GetString(Value(combined.Pages[2].Contents.Elements[0]).Stream.UnfilteredValue);
            Assert.Equal("q 822 0 0 411 10 92 cm /Pg0 Do Q", drawn);
        }

        using (var own = Samples.Open(PageTools.Combine([picture], new PictureLayout(0, 0, PictureOrientation.Portrait, 0))))
            Assert.Equal([0, 0, 1.5, 0.8], Box(own.Pages[0]));

        var error = Assert.Throws<SourceException>(() => PageTools.Combine([a, bad], a4));
        Assert.Equal("bad.png", error.File);
        Directory.Delete(folder, true);
    }
}
