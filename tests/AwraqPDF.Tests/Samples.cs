using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PdfApp.Tests;

/// <summary>PDFs made for the tests with PDFsharp.</summary>
internal static class Samples
{
    /// <summary>A document with one page per text, each page showing its text in Helvetica
    /// near the top left. Pages are A4 portrait unless sizes are given.</summary>
    public static byte[] Pdf(params string[] texts) => Pdf(texts, null);

    public static byte[] Pdf(string[] texts, (double W, double H)[]? sizes)
    {
        using var document = new PdfDocument();
        for (int i = 0; i < texts.Length; i++)
        {
            var page = document.AddPage();
            var (w, h) = sizes?[i] ?? (595, 842);
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(w);
            page.Height = PdfSharp.Drawing.XUnit.FromPoint(h);
            AddText(document, page, texts[i], 72, h - 100, 24);
        }
        return Save(document);
    }

    /// <summary>Draws text at a place in PDF user space (y up).</summary>
    public static void AddText(PdfDocument document, PdfPage page, string text, double x, double y, double size)
    {
        var font = new PdfDictionary(document);
        font.Elements["/Type"] = new PdfName("/Font");
        font.Elements["/Subtype"] = new PdfName("/Type1");
        font.Elements["/BaseFont"] = new PdfName("/Helvetica");
        font.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");
        document.Internals.AddObject(font);
        var fonts = new PdfDictionary(document);
        fonts.Elements["/F1"] = font.Reference;
        var resources = new PdfDictionary(document);
        resources.Elements["/Font"] = fonts;
        page.Elements["/Resources"] = resources;
        string escaped = text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        var content = page.Contents.AppendContent();
        content.CreateStream(System.Text.Encoding.Latin1.GetBytes(
            $"BT /F1 {size} Tf {x} {y} Td ({escaped}) Tj ET"));
    }

    public static byte[] Save(PdfDocument document)
    {
        using var stream = new MemoryStream();
        document.Save(stream, closeStream: false);
        return stream.ToArray();
    }

    public static PdfDocument Open(byte[] pdf) =>
        PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);

    /// <summary>The /Subtype names of a page's annotations, in order.</summary>
    public static List<string> Subtypes(PdfDocument document, int page) =>
        document.Pages[page].Elements.GetArray("/Annots") is { } annots
            ? annots.Elements.Select(a => ((a as PdfReference)?.Value ?? a) as PdfDictionary)
                .Select(d => d?.Elements.GetName("/Subtype") ?? "").ToList()
            : new List<string>();
}
