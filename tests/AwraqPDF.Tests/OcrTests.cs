using System.Globalization;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Docnet.Core;
using Docnet.Core.Models;
using PdfApp.Views;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PdfApp.Tests;

public class OcrTests
{
    /// <summary>An A4 page showing a picture of printed words, upside down when <paramref name="turned"/>.</summary>
    internal static byte[] ScannedPdf(string words, bool turned)
    {
        var bitmap = new RenderTargetBitmap(new PixelSize(2000, 300));
        using (var context = bitmap.CreateDrawingContext())
        {
            context.FillRectangle(Brushes.White, new Rect(0, 0, 2000, 300));
            context.DrawText(new FormattedText(words, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                Typeface.Default, 150, Brushes.Black), new Point(40, 60));
        }
        var png = new MemoryStream();
        bitmap.Save(png, PngBitmapEncoderOptions.Default);
        png.Position = 0;

        using var document = new PdfDocument();
        var page = document.AddPage();
        using (var graphics = XGraphics.FromPdfPage(page))
        {
            if (turned)
                graphics.RotateAtTransform(180, new XPoint(297.5, 421));
            graphics.DrawImage(XImage.FromStream(png), 50, 100, 500, 75);
        }
        return Samples.Save(document);
    }

    /// <summary>Each page's text and character boxes, read as the viewer reads them.</summary>
    static List<(string Text, List<Character> Characters)> Read(byte[] pdf)
    {
        lock (PdfiumDocument.Gate)
        {
            using var document = DocLib.Instance.GetDocReader(pdf, new PageDimensions(1.0));
            return Enumerable.Range(0, document.GetPageCount()).Select(index =>
            {
                using var page = document.GetPageReader(index);
                return (page.GetText(), page.GetCharacters().ToList());
            }).ToList();
        }
    }

    [AvaloniaTheory]
    [InlineData("Quick brown foxes jump", "eng", false)]
    [InlineData("Quick brown foxes jump", "eng", true)]
    [InlineData("مرحبا بالعالم الجميل", "ara", false)]
    public void APictureOfWordsComesBackWithThoseWordsWhereTheyAre(string words, string languages, bool turned)
    {
        var (result, report, problem) = OcrEngine.Recognize(ScannedPdf(words, turned), [0], languages, TestContext.Current.CancellationToken);

        Assert.Equal(OcrProblem.None, problem);
        Assert.Equal(new OcrReport(1, 0, words.Split(' ').Length), report);
        var (text, characters) = Read(result)[0];
        // Arabic reads back in its own order; PDFium reads words set upside down from the right.
        Assert.Equal(turned ? string.Join(' ', words.Split(' ').Reverse()) : words, text.Trim());
        // The words lie over the picture (x 50-550, y 100-175 from the top; upside down, y 667-742).
        var (top, bottom) = turned ? (667, 742) : (100, 175);
        Assert.All(characters.Where(c => c.Char != ' '), c =>
        {
            Assert.InRange(c.Box.Left, 50, 550);
            Assert.InRange(c.Box.Right, 50, 550);
            Assert.InRange(c.Box.Top, top - 5, bottom + 5);
            Assert.InRange(c.Box.Bottom, top - 5, bottom + 5);
        });
        using var document = Samples.Open(result);
        Assert.False(document.Pages[0].Elements.ContainsKey("/CropBox"));
    }

    [Fact]
    public void APageThatHasTextIsCountedAndLeftAlone()
    {
        var pdf = Samples.Pdf("Already text");

        var (result, report, problem) = OcrEngine.Recognize(pdf, [0], "ara+eng", TestContext.Current.CancellationToken);

        Assert.Equal(OcrProblem.None, problem);
        Assert.Equal(new OcrReport(0, 1, 0), report);
        Assert.Same(pdf, result);
    }

    [Fact]
    public void CancellingStopsTheRun()
    {
        var pdf = Samples.Pdf("one", "two");
        using var cancel = new CancellationTokenSource();
        cancel.Cancel();

        Assert.Throws<OperationCanceledException>(() => OcrEngine.Recognize(pdf, [0, 1], "eng", cancel.Token));
    }
}
