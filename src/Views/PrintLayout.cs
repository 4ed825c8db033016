/*
 * Sheets splits the page list into sheets, Landscape picks the sheet orientation, and Place maps
 * one sheet's pages onto the Grid cells of the printable box, scaling and centering each page.
 */
namespace PdfApp.Views;

internal sealed record PrintJob(string PrinterName, byte[] DevMode, IReadOnlyList<int> Pages,
    short Copies, bool Collate, PrintDuplex Duplex, PrintSizing Sizing, double CustomScale,
    int PagesPerSheet, PrintOrientation Orientation, bool Grayscale, bool Comments, string DocumentName,
    string? Media = null);

internal readonly record struct Box(double X, double Y, double Width, double Height);

internal static class PrintLayout
{
    public static readonly int[] PerSheetChoices = [1, 2, 4, 6, 9, 16];

    /// <summary>
    /// Pages are chunked in order, so the last sheet may be short: 5 pages at 2 per sheet give
    /// [1,2], [3,4], [5]. A count below 1 acts as 1.
    /// </summary>
    public static List<int[]> Sheets(IReadOnlyList<int> pages, int perSheet) =>
        pages.Chunk(Math.Max(1, perSheet)).ToList();

    public static bool Landscape(PrintOrientation orientation, int perSheet, (double W, double H) firstPage)
    {
        if (orientation != PrintOrientation.Auto)
            return orientation == PrintOrientation.Landscape;
        bool pageIsLandscape = firstPage.W > firstPage.H;
        // per-sheet layouts read better across: 2 side by side, 6 as 3x2
        return perSheet is 2 or 6 != pageIsLandscape;
    }

    /// <summary>
    /// Any count not listed falls back to a single cell.
    /// </summary>
    public static (int Columns, int Rows) Grid(int perSheet, bool landscape) =>
        perSheet switch
        {
            2 => landscape ? (2, 1) : (1, 2),
            4 => (2, 2),
            6 => landscape ? (3, 2) : (2, 3),
            9 => (3, 3),
            16 => (4, 4),
            _ => (1, 1),
        };

    public static List<(int Page, Box Box)> Place(int[] sheet, Func<int, (double W, double H)> pageSize,
        Box printable, bool landscape, int perSheet, PrintSizing sizing, double customScale, bool rightToLeft = false)
    {
        var (cols, rows) = Grid(perSheet, landscape);
        double gap = perSheet > 1 ? 12 : 0; // gutter between cells
        double cellW = (printable.Width - gap * (cols - 1)) / cols;
        double cellH = (printable.Height - gap * (rows - 1)) / rows;
        var result = new List<(int, Box)>();
        for (int i = 0; i < sheet.Length; i++)
        {
            // Cells fill row by row.
            int col = i % cols;
            if (rightToLeft) col = cols - 1 - col; // Arabic/RTL document order
            int row = i / cols;
            var (pageWidth, pageHeight) = pageSize(sheet[i]);
            // Converts points to hundredths of an inch, the unit the cell sizes are compared in:
            // 612 pt becomes 850.
            double width = pageWidth / 72 * 100, height = pageHeight / 72 * 100;
            double fit = Math.Min(cellW / width, cellH / height);
            // Actual and Custom apply only at one page per sheet. Otherwise the page is fitted to
            // its cell, which may enlarge it, while ShrinkLarge never enlarges.
            double scale = sizing switch
            {
                PrintSizing.ShrinkLarge => Math.Min(1, fit),
                PrintSizing.Actual when perSheet == 1 => 1,
                PrintSizing.Custom when perSheet == 1 => customScale / 100,
                _ => fit,
            };
            width *= scale; height *= scale;
            double x = printable.X + col * (cellW + gap), y = printable.Y + row * (cellH + gap);
            // Centers the scaled page within its cell.
            result.Add((sheet[i], new Box(x + (cellW - width) / 2, y + (cellH - height) / 2, width, height)));
        }
        return result;
    }
}
