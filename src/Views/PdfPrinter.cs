using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace PdfApp.Views;

/// <summary>Windows terminal for a print job: GDI device page, the rendered BGRA pixels drawn as one image per
/// page, <c>QueryPageSettings</c> per sheet, the driver's own device mode, and the printer's status from the
/// spooler. Pages are printed as raster images.</summary>
[SupportedOSPlatform("windows")]
internal static class PdfPrinter
{
    /// <summary>The resolution pages are rendered at for the device.</summary>
    const double PrintDpi = 300;
    /// <summary>Ceiling on pixels per printed page: a driver may expose a sheet of thousands of inches.</summary>
    const long MaxPixelsPerPage = 40_000_000;
    const int DM_OUT_BUFFER = 2, DM_IN_PROMPT = 4, DM_IN_BUFFER = 8, IDOK = 1;

    public static bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>The installed printers.</summary>
    public static IReadOnlyList<string> InstalledPrinters() =>
        System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToList();

    /// <summary>The spooler's default printer.</summary>
    public static string? DefaultPrinter() =>
        new System.Drawing.Printing.PrinterSettings().PrinterName is { Length: > 0 } name ? name : null;

    /// <summary>The geometry of one sheet of a printer, for a preview that renders the job exactly as the device
    /// will image it: the default paper's outer size, and the driver's printable origin.</summary>
    /// <param name="printerName">The printer.</param>
    /// <param name="devMode">The job's own device mode when one is selected, else the driver default.</param>
    /// <returns>The outer page in 1/100 inch and the printable area as an offset and size in the same units, or
    /// <see langword="null"/> when the printer is unknown.</returns>
    public static PaperInfo? Paper(string printerName, byte[]? devMode)
    {
        var settings = new System.Drawing.Printing.PrinterSettings { PrinterName = printerName };
        if (!settings.IsValid)
        {
            return null;
        }
        if (devMode is not null)
        {
            nint handle = ToGlobal(devMode);
            try
            {
                settings.SetHdevmode(handle);
                settings.DefaultPageSettings.SetHdevmode(handle);
            }
            finally
            {
                GlobalFree(handle);
            }
        }
        var page = settings.DefaultPageSettings;
        var size = page.PaperSize;
        double width = size.Width, height = size.Height;
        var area = page.PrintableArea;
        var printable = new Box(area.X, area.Y, area.Width, area.Height);
        if (page.Landscape)
        {
            // A landscape page transposes the printable area.
            printable = new Box(area.Y, area.X, area.Height, area.Width);
        }
        if (width <= 0 || height <= 0)
        {
            width = 827;
            height = 1169;
        }
        if (printable.Width <= 0 || printable.Height <= 0)
        {
            printable = new Box(0, 0, width, height);
        }
        return new PaperInfo(size.PaperName, width, height, printable, settings.CanDuplex, Status(printerName));
    }

    /// <summary>Prints off the UI thread. Page sizes are read once under <see cref="PdfDocumentView.PdfiumGate"/>;
    /// each sheet's pages are then rendered in turn and drawn as GDI images.</summary>
    public static Task PrintAsync(byte[] pdf, PrintJob job, System.Action<int, int> sheetStarted) =>
        Task.Run(() => Print(pdf, job, sheetStarted));

    static void Print(byte[] pdf, PrintJob job, System.Action<int, int> sheetStarted)
    {
        Dictionary<int, (double Width, double Height)> sizes;
        lock (PdfiumDocument.Gate)
        {
            using var document = new PdfiumDocument(pdf);
            sizes = job.Pages.Distinct().ToDictionary(p => p, document.PageSize);
        }
        var sheets = PrintLayout.Sheets(job.Pages, job.PagesPerSheet);
        using var printing = new System.Drawing.Printing.PrintDocument();
        printing.DocumentName = job.DocumentName;
        printing.PrinterSettings.PrinterName = job.PrinterName;
        if (!printing.PrinterSettings.IsValid)
        {
            throw new System.Drawing.Printing.InvalidPrinterException(printing.PrinterSettings);
        }
        if (job.DevMode is not null)
        {
            ApplyDevMode(printing, job.DevMode);
        }
        printing.PrinterSettings.Copies = job.Copies;
        printing.PrinterSettings.Collate = job.Collate;
        if (printing.PrinterSettings.CanDuplex && job.Duplex != PrintDuplex.Simplex)
        {
            printing.PrinterSettings.Duplex = job.Duplex switch
            {
                PrintDuplex.LongEdge => System.Drawing.Printing.Duplex.Vertical,
                PrintDuplex.ShortEdge => System.Drawing.Printing.Duplex.Horizontal,
                _ => System.Drawing.Printing.Duplex.Simplex,
            };
        }
        // Draw against the device grid rather than the printer's margins.
        printing.OriginAtMargins = false;
        int next = 0;
        bool Landscape(int[] sheet) => PrintLayout.Landscape(job.Orientation, job.PagesPerSheet, sizes[sheet[0]]);
        // One renderer serves the whole job, created on first use under the gate.
        PdfiumDocument? renderer = null;
        printing.QueryPageSettings += (_, e) => e.PageSettings.Landscape = Landscape(sheets[next]);
        printing.PrintPage += (_, e) =>
        {
            var sheet = sheets[next];
            sheetStarted(next + 1, sheets.Count);
            var graphics = e.Graphics!;
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            var surface = graphics.VisibleClipBounds;
            var printable = new Box(surface.X, surface.Y, surface.Width, surface.Height);
            foreach (var (index, target) in PrintLayout.Place(sheet, p => sizes[p], printable,
                         Landscape(sheet), job.PagesPerSheet, job.Sizing, job.CustomScale))
            {
                var (width, height) = sizes[index];
                double factor = target.Width / 100 * PrintDpi / width;
                // The render scale is capped as well as the pixel count.
                factor = Math.Min(factor, 5_000d / PrintDpi);
                if (width * factor * height * factor > MaxPixelsPerPage)
                {
                    factor *= Math.Sqrt(MaxPixelsPerPage / (width * factor * height * factor));
                }
                (int pixelWidth, int pixelHeight, byte[] bgra) rendered;
                lock (PdfiumDocument.Gate)
                {
                    renderer ??= new PdfiumDocument(pdf);
                    rendered = renderer.Render(index, factor, true, job.Comments);
                }
                using var image = ToBitmap(rendered.bgra, rendered.pixelWidth, rendered.pixelHeight, job.Grayscale);
                graphics.DrawImage(image, new System.Drawing.RectangleF((float)target.X, (float)target.Y,
                    (float)target.Width, (float)target.Height));
            }
            e.HasMorePages = ++next < sheets.Count;
        };
        // The renderer is released under PdfDocumentView.PdfiumGate once the job ends.
        printing.EndPrint += (_, _) =>
        {
            lock (PdfiumDocument.Gate)
            {
                renderer?.Dispose();
                renderer = null;
            }
        };
        printing.Print();
    }

    static System.Drawing.Bitmap ToBitmap(byte[] bgra, int width, int height, bool grayscale)
    {
        Printers.Blend(bgra, grayscale);
        var result = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        var data = result.LockBits(new System.Drawing.Rectangle(0, 0, width, height),
            System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        try
        {
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(bgra, y * width * 4, nint.Add(data.Scan0, y * data.Stride), width * 4);
            }
        }
        finally
        {
            result.UnlockBits(data);
        }
        return result;
    }

    /// <summary>The device's condition and queued-job count from its level-2 information (Print.StatusReady,
    /// the progress notice's counter).</summary>
    static string Status(string printerName)
    {
        if (!OpenPrinter(printerName, out nint printer, 0))
        {
            return "Print.StatusUnknown|0";
        }
        try
        {
            GetPrinter(printer, 2, 0, 0, out int needed);
            if (needed <= 0)
            {
                return "Print.StatusUnknown|0";
            }
            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!GetPrinter(printer, 2, buffer, needed, out _))
                {
                    return "Print.StatusUnknown|0";
                }
                var info = Marshal.PtrToStructure<PrinterInfo2>(buffer);
                // Offline is an attribute or a status bit; paused, paper and error are status bits (winspool.h).
                string status = (info.Attributes & 0x400) != 0 || (info.Status & 0x80) != 0
                    ? "Print.StatusOffline"
                    : (info.Status & 0x1) != 0 ? "Print.StatusPaused"
                    : (info.Status & 0x18) != 0 ? "Print.StatusPaper"
                    : (info.Status & 0x2) != 0 ? "Print.StatusError"
                    : "Print.StatusReady";
                return $"{status}|{info.Jobs}";
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    /// <summary>The driver's own device-mode dialog; <see langword="null"/> when cancelled. The flags
    /// (2 = output buffer, 4 = prompt, 8 = input buffer) and the result 1 = IDOK are winspool's own.</summary>
    public static byte[]? EditPrinterProperties(nint owner, string printerName, byte[]? current)
    {
        var settings = new System.Drawing.Printing.PrinterSettings { PrinterName = printerName };
        if (!settings.IsValid)
        {
            return null;
        }
        nint input = current is not null ? ToGlobal(current) : settings.GetHdevmode();
        int size = DocumentProperties(owner, 0, printerName, 0, 0, 0);
        if (size <= 0)
        {
            GlobalFree(input);
            return null;
        }
        var output = Marshal.AllocHGlobal(size);
        try
        {
            nint locked = GlobalLock(input);
            int result = DocumentProperties(owner, 0, printerName, output, locked, DM_IN_BUFFER | DM_IN_PROMPT | DM_OUT_BUFFER);
            GlobalUnlock(input);
            if (result != IDOK)
            {
                return null;
            }
            var bytes = new byte[size];
            Marshal.Copy(output, bytes, 0, size);
            return bytes;
        }
        finally
        {
            Marshal.FreeHGlobal(output);
            GlobalFree(input);
        }
    }

    static void ApplyDevMode(System.Drawing.Printing.PrintDocument document, byte[] devMode)
    {
        nint handle = ToGlobal(devMode);
        try
        {
            document.PrinterSettings.SetHdevmode(handle);
            document.DefaultPageSettings.SetHdevmode(handle);
        }
        finally
        {
            GlobalFree(handle);
        }
    }

    /// <summary>Copies to moveable global memory where one is demanded (<c>SetHdevmode</c> and
    /// <c>DocumentProperties</c>'s input mode, which locks the handle). Freed with <see cref="GlobalFree"/>.</summary>
    static nint ToGlobal(byte[] bytes)
    {
        nint handle = GlobalAlloc(0x0002 /*GMEM_MOVEABLE*/, (nuint)bytes.Length);
        nint locked = GlobalLock(handle);
        Marshal.Copy(bytes, 0, locked, bytes.Length);
        GlobalUnlock(handle);
        return handle;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool OpenPrinter(string name, out nint printer, nint defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool ClosePrinter(nint printer);

    /// <summary>Level 2 carries the <c>Status</c> bits and the <c>cJobs</c> count.</summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetPrinter(nint printer, int level, nint buffer, int size, out int needed);

    /// <summary>The driver's device-mode query and settings dialog.</summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern int DocumentProperties(nint hwnd, nint printer, string deviceName, nint devModeOutput, nint devModeInput, int mode);

    [DllImport("kernel32.dll")]
    static extern nint GlobalLock(nint handle);

    [DllImport("kernel32.dll")]
    static extern bool GlobalUnlock(nint handle);

    [DllImport("kernel32.dll")]
    static extern nint GlobalFree(nint handle);

    [DllImport("kernel32.dll")]
    static extern nint GlobalAlloc(uint flags, nuint bytes);

    /// <summary>winspool.h <c>PRINTER_INFO_2</c>.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PrinterInfo2
    {
        public nint ServerName;
        public nint PrinterName;
        public nint ShareName;
        public nint PortName;
        public nint DriverName;
        public nint Comment;
        public nint Location;
        public nint DevMode;
        public nint SepFile;
        public nint PrintProcessor;
        public nint Datatype;
        public nint Parameters;
        public nint SecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint Jobs;
        public uint AveragePpm;
    }
}
