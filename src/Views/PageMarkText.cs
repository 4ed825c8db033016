/*
 * Turns a string into a bitmap through an off-screen TextBlock drawn at four times the normal
 * resolution. It returns both the raster and the text's size in layout units, so a caller can draw
 * the image at that size with extra pixel detail. Direction is chosen from the characters
 * themselves.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace PdfApp.Views;

/// <summary>Rasterises header/footer text the way Avalonia draws it: through a TextBlock,
/// so RTL shaping, ligatures and every installed font work.</summary>
internal static class PageMarkText
{
    /// <summary>
    /// At 96 × 4 = 384 DPI, a 100 × 14 unit text becomes a 400 × 56 pixel bitmap.
    /// </summary>
    private const int Scale = 4;

    public static (RasterImage Image, Size Size) Render(string text, double fontSize, Color color,
        bool bold = false)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
            Foreground = new SolidColorBrush(color),
            // Explicit direction: an RTL user typing Hebrew must get right-to-left text.
            FlowDirection = ContainsRightToLeft(text) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        };
        TextOptions.SetTextRenderingMode(block, TextRenderingMode.Antialias);
        RenderOptions.SetEdgeMode(block, EdgeMode.Antialias);
        // Measuring with unlimited size keeps the text on one line. Arranging is needed before
        // rendering, or the block has no layout to draw.
        block.Measure(Size.Infinity);
        var size = block.DesiredSize;
        block.Arrange(new Rect(size));

        const double Dpi = 96 * Scale;
        // Ceiling rounds partial pixels up, so 100.3 units become 402 pixels rather than losing an
        // edge. Max(1, …) keeps an empty string from asking for a zero-size bitmap.
        using var bitmap = new RenderTargetBitmap(new PixelSize(
            Math.Max(1, (int)Math.Ceiling(size.Width * Scale)),
            Math.Max(1, (int)Math.Ceiling(size.Height * Scale))), new Vector(Dpi, Dpi));
        bitmap.Render(block);
        return (PdfDocumentView.ToRaster(bitmap), size);
    }

    private static bool ContainsRightToLeft(string text)
    {
        foreach (var c in text)
        {
            // These ranges cover the Hebrew and Arabic script blocks and their presentation forms.
            // One such character anywhere makes the whole string right-to-left.
            if (c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF')
                return true;
        }

        return false;
    }
}
