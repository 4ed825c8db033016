using System.IO.Compression;
using System.Text;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using static PdfApp.Views.PdfAnnotationWriter;

namespace PdfApp.Views;

/// <summary>
/// Reads the scanned pages of a document with <see cref="TextRecognizer"/> and lays what it read over
/// them as invisible text (render mode 3), one run per word stretched to the word's box, so the pages
/// can be searched, selected and copied while they look exactly as before.
/// </summary>
internal static class OcrEngine
{
    const int Dpi = 300;

    /// <summary>Below this confidence the page is read again turned a quarter, a half and three quarters round.</summary>
    const double PoorConfidence = 50;

    const string FontName = "/OcrText";

    public static (byte[] Result, OcrReport Report, OcrProblem Problem) Recognize(
        byte[] pdf, IReadOnlyList<int> pages, string languages, CancellationToken cancel)
    {
        using var recognizer = TextRecognizer.Start(languages, out var problem);
        if (recognizer is null)
            return (pdf, new OcrReport(0, 0, 0), problem);

        var read = new Dictionary<int, OcrPage>();
        int withText = 0;
        IDocReader? textReader = null;
        PdfiumDocument? renderer = null;
        try
        {
            foreach (var page in pages)
            {
                cancel.ThrowIfCancellationRequested();
                byte[] grey;
                int width, height;
                lock (PdfiumDocument.Gate)
                {
                    textReader ??= DocLib.Instance.GetDocReader(pdf, new PageDimensions(1.0));
                    using (var reader = textReader.GetPageReader(page))
                        if (!string.IsNullOrWhiteSpace(reader.GetText()))
                        {
                            withText++;
                            continue;
                        }
                    renderer ??= new PdfiumDocument(pdf);
                    (width, height, var pixels) = renderer.Render(page, Dpi / 72.0, false, false);
                    grey = Grey(pixels);
                }
                read[page] = Read(recognizer, grey, width, height, cancel);
            }
        }
        finally
        {
            lock (PdfiumDocument.Gate)
            {
                textReader?.Dispose();
                renderer?.Dispose();
            }
        }

        var words = read.Values.Sum(page => page.Lines.Sum(line => line.Words.Count));
        if (words == 0)
            return (pdf, new OcrReport(0, withText, 0), OcrProblem.None);

        using var document = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
        var font = GlyphlessFont(document);
        foreach (var (index, page) in read.Where(pair => pair.Value.Lines.Count > 0))
        {
            cancel.ThrowIfCancellationRequested();
            WriteText(document.Pages[index], font, page);
        }
        using var stream = new MemoryStream();
        document.Save(stream, closeStream: false);
        return (stream.ToArray(), new OcrReport(read.Values.Count(page => page.Lines.Count > 0), withText, words),
            OcrProblem.None);
    }

    /// <summary>Reads the page as rendered and, when that reads poorly, turned each other way round too,
    /// keeping the reading with the best confidence.</summary>
    static OcrPage Read(TextRecognizer recognizer, byte[] grey, int width, int height, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        var best = new OcrPage(recognizer.Recognize(grey, width, height, Dpi, out var confidence), width, height, 0);
        if (confidence >= PoorConfidence)
            return best;
        for (int turn = 90; turn < 360; turn += 90)
        {
            cancel.ThrowIfCancellationRequested();
            var (turned, w, h) = Turned(grey, width, height, turn);
            var lines = recognizer.Recognize(turned, w, h, Dpi, out var turnedConfidence);
            if (turnedConfidence > confidence)
            {
                best = new OcrPage(lines, w, h, turn);
                confidence = turnedConfidence;
            }
        }
        return best;
    }

    /// <summary>One grey byte per pixel of a BGRA rendering, laid on white where it is transparent.</summary>
    static byte[] Grey(byte[] bgra)
    {
        var grey = new byte[bgra.Length / 4];
        for (int i = 0, p = 0; i < grey.Length; i++, p += 4)
        {
            var ink = 0.114 * bgra[p] + 0.587 * bgra[p + 1] + 0.299 * bgra[p + 2];
            grey[i] = (byte)Math.Round((ink * bgra[p + 3] + 255.0 * (255 - bgra[p + 3])) / 255);
        }
        return grey;
    }

    /// <summary>The picture turned clockwise by a quarter turn or more.</summary>
    static (byte[] Grey, int Width, int Height) Turned(byte[] grey, int width, int height, int turn)
    {
        var (w, h) = turn == 180 ? (width, height) : (height, width);
        var turned = new byte[grey.Length];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                turned[y * w + x] = turn switch
                {
                    90 => grey[(height - 1 - x) * width + y],
                    180 => grey[(height - 1 - y) * width + width - 1 - x],
                    _ => grey[x * width + width - 1 - y],
                };
        return (turned, w, h);
    }

    /// <summary>A point of the picture as read, as a fraction of the page as rendered (before the turn).</summary>
    static (double X, double Y) Unturned(OcrPage page, double x, double y) => page.Turn switch
    {
        90 => (y / page.Height, (page.Width - x) / page.Width),
        180 => ((page.Width - x) / page.Width, (page.Height - y) / page.Height),
        270 => ((page.Height - y) / page.Height, x / page.Width),
        _ => (x / page.Width, y / page.Height),
    };

    /// <summary>
    /// Every word as its own run of invisible text whose glyph boxes fill the word's box: the font is
    /// sized to the box's height and stretched (Tz) to its width. A right-to-left word is set from the
    /// right edge of its box, so its characters stay in reading order and run leftwards, as Tesseract's
    /// own PDFs do. Words of a line are separated by a space so the line reads back as words.
    /// </summary>
    static void WriteText(PdfPage page, PdfDictionary font, OcrPage read)
    {
        var resources = page.Resources;
        var fonts = resources.Elements.GetDictionary("/Font");
        if (fonts is null)
            resources.Elements["/Font"] = fonts = new PdfDictionary();
        fonts.Elements[FontName] = font.Reference;

        var map = new PageMap(page);
        var content = new StringBuilder("BT 3 Tr\n");
        foreach (var line in read.Lines)
            for (int i = 0; i < line.Words.Count; i++)
            {
                var word = line.Words[i];
                var start = word.RightToLeft ? word.Right : word.Left;
                var end = word.RightToLeft ? word.Left : word.Right;
                var origin = At(map, read, start, word.Bottom);
                var across = At(map, read, end, word.Bottom);
                var up = At(map, read, start, word.Top);
                double ax = across.x - origin.x, ay = across.y - origin.y, ux = up.x - origin.x, uy = up.y - origin.y;
                double length = Math.Sqrt(ax * ax + ay * ay), size = Math.Sqrt(ux * ux + uy * uy);
                if (length <= 0 || size <= 0)
                    continue;
                var glyphs = i < line.Words.Count - 1 ? word.Text + " " : word.Text;
                // Each glyph of the font is half an em wide.
                var stretch = 100 * length / (word.Text.Length * size / 2);
                content.Append(FontName).Append(' ').Append(N(size)).Append(" Tf ")
                    .Append(N(ax / length)).Append(' ').Append(N(ay / length)).Append(' ')
                    .Append(N(ux / size)).Append(' ').Append(N(uy / size)).Append(' ')
                    .Append(N(origin.x)).Append(' ').Append(N(origin.y)).Append(" Tm ")
                    .Append(N(stretch)).Append(" Tz <")
                    .Append(Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(glyphs))).Append("> Tj\n");
            }
        content.Append("ET\n");

        // The page's own drawing is closed in q … Q so that nothing it leaves set can move the words.
        page.Contents.PrependContent().CreateStream("q\n"u8.ToArray());
        page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes("Q\n" + content));
    }

    static (double x, double y) At(PageMap map, OcrPage read, double x, double y)
    {
        var (fx, fy) = Unturned(read, x, y);
        return map.At(fx, fy);
    }

    /// <summary>
    /// A Type0 font whose every character code is its UTF-16 code unit (Identity-H, with a ToUnicode map
    /// back) and is drawn with the one blank glyph of Tesseract's glyphless pdf.ttf, embedded when it is
    /// installed beside the language data. Any script can be set with it and none of it shows.
    /// </summary>
    static PdfDictionary GlyphlessFont(PdfDocument document)
    {
        PdfDictionary Stream(byte[] data, params (string Key, PdfItem Value)[] entries)
        {
            var dictionary = new PdfDictionary(document);
            foreach (var (key, value) in entries)
                dictionary.Elements[key] = value;
            using (var zipped = new MemoryStream())
            {
                using (var zip = new ZLibStream(zipped, CompressionLevel.SmallestSize))
                    zip.Write(data);
                dictionary.CreateStream(zipped.ToArray());
            }
            dictionary.Elements["/Filter"] = new PdfName("/FlateDecode");
            document.Internals.AddObject(dictionary);
            return dictionary;
        }

        PdfDictionary Dictionary(params (string Key, PdfItem Value)[] entries)
        {
            var dictionary = new PdfDictionary(document);
            foreach (var (key, value) in entries)
                dictionary.Elements[key] = value;
            return dictionary;
        }

        var descriptor = Dictionary(
            ("/Type", new PdfName("/FontDescriptor")), ("/FontName", new PdfName("/GlyphLessFont")),
            ("/Flags", new PdfInteger(5)), ("/FontBBox", new PdfArray(document, new PdfInteger(0), new PdfInteger(0),
                new PdfInteger(500), new PdfInteger(1000))),
            ("/ItalicAngle", new PdfInteger(0)), ("/Ascent", new PdfInteger(1000)), ("/Descent", new PdfInteger(0)),
            ("/CapHeight", new PdfInteger(1000)), ("/StemV", new PdfInteger(80)));
        var file = Path.Combine(TextRecognizer.DataFolder, "pdf.ttf");
        if (File.Exists(file))
        {
            var glyphs = File.ReadAllBytes(file);
            descriptor.Elements["/FontFile2"] = Stream(glyphs, ("/Length1", new PdfInteger(glyphs.Length))).Reference;
        }
        document.Internals.AddObject(descriptor);

        // Every code to glyph 1, two bytes a code.
        var toGlyph = new byte[2 * 65536];
        for (int i = 1; i < toGlyph.Length; i += 2)
            toGlyph[i] = 1;
        var cidFont = Dictionary(
            ("/Type", new PdfName("/Font")), ("/Subtype", new PdfName("/CIDFontType2")),
            ("/BaseFont", new PdfName("/GlyphLessFont")),
            ("/CIDSystemInfo", Dictionary(("/Registry", new PdfString("Adobe")), ("/Ordering", new PdfString("Identity")),
                ("/Supplement", new PdfInteger(0)))),
            ("/FontDescriptor", descriptor.Reference!), ("/DW", new PdfInteger(500)),
            ("/CIDToGIDMap", Stream(toGlyph).Reference!));
        document.Internals.AddObject(cidFont);

        var toUnicode = Stream(Encoding.ASCII.GetBytes(
            "/CIDInit /ProcSet findresource begin 12 dict begin begincmap\n" +
            "/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n" +
            "/CMapName /Adobe-Identity-UCS def /CMapType 2 def\n" +
            "1 begincodespacerange <0000> <FFFF> endcodespacerange\n" +
            "1 beginbfrange <0000> <FFFF> <0000> endbfrange\n" +
            "endcmap CMapName currentdict /CMap defineresource pop end end\n"));

        var font = Dictionary(
            ("/Type", new PdfName("/Font")), ("/Subtype", new PdfName("/Type0")),
            ("/BaseFont", new PdfName("/GlyphLessFont")), ("/Encoding", new PdfName("/Identity-H")),
            ("/DescendantFonts", new PdfArray(document, cidFont.Reference!)), ("/ToUnicode", toUnicode.Reference!));
        document.Internals.AddObject(font);
        return font;
    }
}
