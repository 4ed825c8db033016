using System.Runtime.InteropServices;
using Avalonia;

namespace PdfApp.Views;

/// <summary>The objects a page is drawn with, for the content editor.</summary>
internal sealed unsafe partial class PdfiumDocument
{
    /// <summary>One object of a page, in drawing order, as the content editor reads it. Matrix maps the object
    /// into page space (for text, its glyph space at its pen, with horizontal scale and rise); Bounds are in page
    /// space, Box in fractions of the page as shown. Text objects also tell their text, size in points, fill
    /// colour (ARGB), font name, weight and italic angle, and render mode.</summary>
    internal sealed record ContentObject(PageObjectKind Kind, Matrix Matrix, Rect Bounds, Rect Box, string Text, double FontSize,
        uint Color, string FontName, int Weight, int ItalicAngle, int Mode);

    public List<ContentObject> ContentObjects(int index)
    {
        var list = new List<ContentObject>();
        var page = LoadPage(index);
        var textPage = FPDFText_LoadPage(page);
        // A font's name in the file (its /BaseFont) is told per character: by the first of each text object,
        // found where the object starts.
        var first = new Dictionary<(double, double), int>();
        for (int i = 0, count = FPDFText_CountChars(textPage); i < count; i++)
            if (FPDFText_IsGenerated(textPage, i) == 0 && FPDFText_GetCharOrigin(textPage, i, out var cx, out var cy) != 0)
                first.TryAdd((Math.Round(cx, 2), Math.Round(cy, 2)), i);
        for (int i = 0, count = FPDFPage_CountObjects(page); i < count; i++)
        {
            var item = FPDFPage_GetObject(page, i);
            var kind = (PageObjectKind)FPDFPageObj_GetType(item);
            FPDFPageObj_GetBounds(item, out var left, out var bottom, out var right, out var top);
            FPDFPageObj_GetMatrix(item, out var m);
            var (x, y, w, h) = Place(page, new Rectangle { Left = left, Top = top, Right = right, Bottom = bottom });
            string text = "", font = "";
            float size = 0;
            int weight = -1, angle = 0, mode = 0;
            uint color = 0;
            if (kind == PageObjectKind.Text)
            {
                text = Text(true, (b, n) => FPDFTextObj_GetText(item, textPage, b, n));
                FPDFTextObj_GetFontSize(item, out size);
                var handle = FPDFTextObj_GetFont(item);
                font = first.TryGetValue((Math.Round(m.E, 2), Math.Round(m.F, 2)), out var at)
                    ? Text(false, (b, n) => FPDFText_GetFontInfo(textPage, at, b, n, out _))
                    : Text(false, (b, n) => FPDFFont_GetFontName(handle, b, n));
                weight = FPDFFont_GetWeight(handle);
                FPDFFont_GetItalicAngle(handle, out angle);
                mode = FPDFTextObj_GetTextRenderMode(item);
                FPDFPageObj_GetFillColor(item, out var r, out var g, out var b, out var a);
                color = a << 24 | r << 16 | g << 8 | b;
            }
            list.Add(new ContentObject(kind, new Matrix(m.A, m.B, m.C, m.D, m.E, m.F),
                new Rect(left, bottom, right - left, top - bottom), new Rect(x, y, w, h), text,
                // The size set with Tf, scaled as the text's matrix scales its height.
                size * Math.Sqrt(m.C * m.C + m.D * m.D), color, font, weight, angle, mode));
        }
        FPDFText_ClosePage(textPage);
        FPDF_ClosePage(page);
        return list;
    }

    /// <summary>
    /// The document with text object <paramref name="index"/> alone on its page, retyped as
    /// <paramref name="text"/> in its own font, so that its one text operator carries the character codes the
    /// font draws that text with; null when the font has no codes for some of it. The document is used up.
    /// </summary>
    public byte[]? Retyped(int index, int item, string text)
    {
        var page = LoadPage(index);
        var target = FPDFPage_GetObject(page, item);
        for (var i = FPDFPage_CountObjects(page) - 1; i >= 0; i--)
        {
            var other = FPDFPage_GetObject(page, i);
            if (other != target && FPDFPage_RemoveObject(page, other) != 0)
                FPDFPageObj_Destroy(other);
        }
        FPDFText_SetText(target, text);
        // What the font cannot draw comes back as other characters.
        var textPage = FPDFText_LoadPage(page);
        var back = Text(true, (b, n) => FPDFTextObj_GetText(target, textPage, b, n));
        FPDFText_ClosePage(textPage);
        var saved = back == text && FPDFPage_GenerateContent(page) != 0;
        FPDF_ClosePage(page);
        return saved ? Save() : null;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct FsMatrix { public float A, B, C, D, E, F; }

    [DllImport(Lib)] static extern int FPDFPageObj_GetMatrix(nint item, out FsMatrix matrix);
    [DllImport(Lib)] static extern int FPDFPageObj_GetFillColor(nint item, out uint r, out uint g, out uint b, out uint a);
    [DllImport(Lib)] static extern CULong FPDFTextObj_GetText(nint item, nint textPage, byte[]? buffer, CULong length);
    [DllImport(Lib)] static extern int FPDFTextObj_GetFontSize(nint item, out float size);
    [DllImport(Lib)] static extern int FPDFTextObj_GetTextRenderMode(nint item);
    [DllImport(Lib)] static extern nint FPDFTextObj_GetFont(nint item);
    [DllImport(Lib)] static extern CULong FPDFFont_GetFontName(nint font, byte[]? buffer, CULong length);
    [DllImport(Lib)] static extern int FPDFFont_GetWeight(nint font);
    [DllImport(Lib)] static extern int FPDFFont_GetItalicAngle(nint font, out int angle);
    [DllImport(Lib)] static extern int FPDFText_SetText(nint item, [MarshalAs(UnmanagedType.LPWStr)] string text);
    [DllImport(Lib)] static extern nint FPDFText_LoadPage(nint page);
    [DllImport(Lib)] static extern int FPDFText_CountChars(nint textPage);
    [DllImport(Lib)] static extern int FPDFText_IsGenerated(nint textPage, int index);
    [DllImport(Lib)] static extern int FPDFText_GetCharOrigin(nint textPage, int index, out double x, out double y);
    [DllImport(Lib)] static extern CULong FPDFText_GetFontInfo(nint textPage, int index, byte[]? buffer, CULong length, out int flags);
    [DllImport(Lib)] static extern void FPDFText_ClosePage(nint textPage);
}
