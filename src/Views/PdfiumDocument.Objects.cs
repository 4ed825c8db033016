using System.Runtime.InteropServices;

namespace PdfApp.Views;

// The objects a page's content is drawn from, to read, and the document to write back.
internal sealed unsafe partial class PdfiumDocument
{
    /// <summary>PDFium's page object types.</summary>
    internal enum PageObjectKind { Unknown, Text, Path, Image, Shading, Form }

    /// <summary>One object of a page's content, its place in the page's list, and its bounds in page space (points, y up).</summary>
    internal readonly record struct PageObject(int Index, PageObjectKind Kind, double Left, double Bottom, double Right, double Top);

    /// <summary>The objects of a page's content, in drawing order.</summary>
    public List<PageObject> Objects(int index)
    {
        var page = LoadPage(index);
        try
        {
            var objects = new List<PageObject>();
            for (int i = 0, count = FPDFPage_CountObjects(page); i < count; i++)
            {
                var item = FPDFPage_GetObject(page, i);
                FPDFPageObj_GetBounds(item, out var left, out var bottom, out var right, out var top);
                objects.Add(new PageObject(i, (PageObjectKind)FPDFPageObj_GetType(item), left, bottom, right, top));
            }
            return objects;
        }
        finally
        {
            FPDF_ClosePage(page);
        }
    }

    /// <summary>The document as it now is, written out whole; null when PDFium cannot write it.</summary>
    public byte[]? Save()
    {
        _written = new MemoryStream();
        var writer = new FileWrite { Version = 1, WriteBlock = &WriteBlock };
        var saved = FPDF_SaveAsCopy(_document, &writer, NoIncremental) != 0 ? _written.ToArray() : null;
        _written = null;
        return saved;
    }

    const uint NoIncremental = 2;

    [DllImport(Lib)] static extern int FPDFPage_CountObjects(nint page);
    [DllImport(Lib)] static extern nint FPDFPage_GetObject(nint page, int index);
    [DllImport(Lib)] static extern int FPDFPageObj_GetType(nint item);
    [DllImport(Lib)] static extern int FPDFPageObj_GetBounds(nint item, out float left, out float bottom, out float right, out float top);
    [DllImport(Lib)] static extern int FPDFPage_RemoveObject(nint page, nint item);
    [DllImport(Lib)] static extern void FPDFPageObj_Destroy(nint item);
    [DllImport(Lib)] static extern int FPDFPage_GenerateContent(nint page);
}
