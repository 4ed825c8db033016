using Avalonia;
using Avalonia.Media;
using PdfApp.Views;
using PdfSharp.Pdf;

namespace PdfApp.Tests;

public class AnnotationWriterTests
{
    static readonly RasterImage Dot = new(2, 2, new byte[12], null);

    [Fact]
    public void EachKindReadsBackWithItsSubtypeAndPlace()
    {
        var area = new Rect(0.2, 0.1, 0.3, 0.05);
        Point[] line = [new(0.2, 0.1), new(0.5, 0.15)];
        Point[] shape = [new(0.2, 0.1), new(0.5, 0.1), new(0.4, 0.15)];
        (SavedAnnotation Item, string Subtype)[] cases =
        [
            (new SavedHighlight(0, area), "/Highlight"),
            (new SavedHighlight(0, area, MarkupKind.Underline, area), "/Underline"),
            (new SavedHighlight(0, area, MarkupKind.Strikeout, area), "/StrikeOut"),
            (new SavedHighlight(0, area, MarkupKind.Squiggly, area), "/Squiggly"),
            (new SavedInk(0, line, 2), "/Ink"),
            (new SavedNote(0, area, "note"), "/Text"),
            (new SavedRectangle(0, area, 1), "/Square"),
            (new SavedRectangle(0, area, 1, Ellipse: true), "/Circle"),
            (new SavedArrow(0, line[0], line[1], 1), "/Line"),
            (new SavedLink(0, area, "https://example.com", -1), "/Link"),
            (new SavedPoly(0, shape, true, 1, Colors.Red), "/Polygon"),
            (new SavedPoly(0, shape, false, 1, Colors.Red), "/PolyLine"),
            (new SavedMeasure(0, line, MeasureKind.Distance, "3 cm", area, 1, Colors.Blue, MeasureScale.Default), "/Line"),
            (new SavedCaret(0, area, "insert", Colors.Blue), "/Caret"),
            (new SavedFile(0, area, "a.txt", [1, 2, 3]), "/FileAttachment"),
            (new SavedImage(0, area, Dot, null!), "/Stamp"),
            (new SavedImage(0, area, Dot, "typed"), "/FreeText"),
        ];
        var source = Samples.Pdf("one");
        foreach (var (item, subtype) in cases)
        {
            using var document = Samples.Open(PdfAnnotationWriter.WriteToBytes(source, [item]));
            Assert.Equal([subtype], Samples.Subtypes(document, 0));
            var annotation = (PdfDictionary)((PdfSharp.Pdf.Advanced.PdfReference)document.Pages[0].Elements.GetArray("/Annots")!.Elements[0]).Value;
            var rect = annotation.Elements.GetRectangle("/Rect");
            // The mark sits in the area's place: A4, y up from the bottom.
            double midX = (rect.X1 + rect.X2) / 2, midY = (rect.Y1 + rect.Y2) / 2;
            Assert.InRange(midX, 0.2 * 595 - 10, 0.5 * 595 + 10);
            Assert.InRange(midY, 842 * (1 - 0.15) - 15, 842 * (1 - 0.1) + 15);
        }
    }

    [Fact]
    public void ARotatedPageMapsFractionsBackAndForth()
    {
        var map = new PdfAnnotationWriter.PageMap(0, 0, 595, 842, 90);
        var (x, y) = map.At(0.25, 0.75);
        var back = map.Fraction(x, y);
        Assert.Equal(0.25, back.X, 6);
        Assert.Equal(0.75, back.Y, 6);
        Assert.Equal(842, map.DisplayWidth, 6);
    }
}
