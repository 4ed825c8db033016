namespace PdfApp.Views;

/// <summary>The one face of printing the dialog and the print command see: the spooler through
/// <see cref="PdfPrinter"/> on Windows, CUPS through <see cref="CupsPrinter"/> everywhere else.</summary>
internal static class Printers
{
    public static bool IsSupported => OperatingSystem.IsWindows() ? PdfPrinter.IsSupported : CupsPrinter.IsSupported;

    public static IReadOnlyList<string> Installed() =>
        OperatingSystem.IsWindows() ? PdfPrinter.InstalledPrinters() : CupsPrinter.InstalledPrinters();

    public static string? Default() =>
        OperatingSystem.IsWindows() ? PdfPrinter.DefaultPrinter() : CupsPrinter.DefaultPrinter();

    /// <summary>Whether the driver has its own settings window; then it, not a paper list, picks the paper.</summary>
    public static bool HasPropertiesWindow => OperatingSystem.IsWindows();

    /// <summary>The paper sizes a queue offers, and the one it uses unless told otherwise.</summary>
    public static IReadOnlyList<string> PaperSizes(string printer, out string? standard)
    {
        if (OperatingSystem.IsWindows())
        {
            standard = null;
            return [];
        }
        return CupsPrinter.PaperSizes(printer, out standard);
    }

    /// <param name="devMode">The driver's settings, on Windows.</param>
    /// <param name="media">The chosen paper size, under CUPS.</param>
    public static PaperInfo? Paper(string printer, byte[]? devMode, string? media) =>
        OperatingSystem.IsWindows() ? PdfPrinter.Paper(printer, devMode) : CupsPrinter.Paper(printer, media);

    /// <param name="paper">The sheet the dialog showed; the spooler reads its own from the device mode.</param>
    public static Task PrintAsync(byte[] pdf, PrintJob job, PaperInfo? paper, Action<int, int> sheetStarted) =>
        OperatingSystem.IsWindows()
            ? PdfPrinter.PrintAsync(pdf, job, sheetStarted)
            : CupsPrinter.PrintAsync(pdf, job, paper, sheetStarted);

    /// <summary>Lays rendered BGRA pixels onto white paper, in place, so that every pixel is opaque;
    /// for gray, all three channels take the pixel's Rec. 601 luma.</summary>
    public static void Blend(byte[] bgra, bool gray)
    {
        PdfDocumentView.FlattenOntoWhite(bgra);
        for (var i = 0; gray && i + 3 < bgra.Length; i += 4)
            bgra[i] = bgra[i + 1] = bgra[i + 2] = (byte)Math.Round(0.114 * bgra[i] + 0.587 * bgra[i + 1] + 0.299 * bgra[i + 2]);
    }
}
