using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace PdfApp.Views;

/// <summary>The command-line half of printing under Linux: queues and their options from
/// lpstat/lpoptions, and lp.</summary>
/// <remarks>
/// The imageable area is read from the printer's PPD when it has one: it is the area that will
/// not be clipped.
/// </remarks>
internal static class CupsPrinter
{
    // 300 dpi is plenty for printed text and drawings; sending more is pure paper and time. A page
    // may never exceed forty million pixels.
    private const double PrintDpi = 300;
    private const long MaxPixelsPerPage = 40_000_000;

    // The margin assumed when the printer does not declare one.
    private const double DefaultMargin = 17;

    /// <summary>Whether this platform is printed through CUPS at all.</summary>
    public static bool IsSupported => !OperatingSystem.IsWindows()
        && Find("lp") is not null && Find("lpstat") is not null;

    // ------------------------------------------------------------------ queries

    public static IReadOnlyList<string> InstalledPrinters()
    {
        var all = Run("lpstat", "-e");  // every known queue, local and network, enabled or not
        if (all is { Code: 0 } good && !string.IsNullOrWhiteSpace(good.Output))
        {
            return [.. Lines(good.Output).Distinct()];
        }

        var printers = Run("lpstat", "-p");
        return printers is null
            ? []
            : [.. Lines(printers.Value.Output)
                .Where(l => l.StartsWith("printer ", StringComparison.Ordinal))
                .Select(l => l.Split(' ')[1]).Distinct()];
    }

    /// <summary>The queue's default destination, which may itself be a network queue.</summary>
    public static string? DefaultPrinter()
    {
        var result = Run("lpstat", "-d");
        var line = result is { } found
            ? Lines(found.Output).FirstOrDefault(l => l.Contains("destination:"))
            : null;
        var name = line?[(line.IndexOf(':') + 1)..].Trim();
        return string.IsNullOrEmpty(name) ? null : name;
    }

    /// <summary>The paper sizes a queue advertises, without its custom sizes.</summary>
    public static IReadOnlyList<string> PaperSizes(string printer, out string? chosen) =>
        (Option(printer, "PageSize", out chosen) ?? Option(printer, "media", out chosen))
            ?.Where(c => !c.StartsWith("Custom", StringComparison.OrdinalIgnoreCase)).ToList()
        ?? (IReadOnlyList<string>)[];

    /// <summary>Where the paper goes and whether it turns over by itself.</summary>
    public static PaperInfo? Paper(string printer, string? media)
    {
        var sizes = PaperSizes(printer, out var chosen);
        media ??= chosen ?? sizes.FirstOrDefault() ?? "A4";

        var (width, height) = Dimensions(media) ?? (827d, 1169d);
        var printable = new Box(DefaultMargin, DefaultMargin,
            width - DefaultMargin * 2, height - DefaultMargin * 2);
        // The driver, not the paper, decides which fraction of the sheet it can really use. The
        // PPD says so, and ignoring it is how pages come out clipped at the bottom. A PPD
        // measures from the bottom-left corner; ours is in page coordinates.
        if (ImageableArea(printer, media, height) is { } area)
        {
            printable = area;
        }

        var duplex = Option(printer, "Duplex", out _) ?? Option(printer, "sides", out _);
        return new PaperInfo(media, width, height, printable,
            duplex?.Any(c => c.Contains("Duplex", StringComparison.OrdinalIgnoreCase)
                || c.StartsWith("two-sided", StringComparison.OrdinalIgnoreCase)) == true,
            Status(printer));
    }

    // ------------------------------------------------------------------ printing

    /// <param name="paper">Where the paper goes, and whether it turns over by itself; when
    /// omitted it is read from the queue.</param>
    public static Task PrintAsync(byte[] pdf, PrintJob job, PaperInfo? paper,
        Action<int, int> sheetStarted) => Task.Run(
            () => Print(pdf, job, paper ?? Paper(job.PrinterName, job.Media), sheetStarted));

    private static void Print(byte[] pdf, PrintJob job, PaperInfo? paper,
        Action<int, int> sheetStarted)
    {
        if (paper is null)
        {
            throw new InvalidOperationException("The printer's paper size could not be read.");
        }

        // Written somewhere only this user can read it.
        var file = Path.Combine(PrivateFolder(), Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            WriteSheets(pdf, job, paper, file, sheetStarted);

            var arguments = new List<string>
            {
                "-d", job.PrinterName, "-n", job.Copies.ToString(CultureInfo.InvariantCulture),
                "-t", job.DocumentName, "-o", "collate=" + (job.Collate ? "true" : "false"),
            };
            if (job.Media is not null)
            {
                arguments.AddRange(["-o", "media=" + job.Media]);
            }
            if (job.Duplex != PrintDuplex.Printer)
            {
                arguments.AddRange(["-o", "sides=" + job.Duplex switch
                {
                    PrintDuplex.LongEdge => "two-sided-long-edge",
                    PrintDuplex.ShortEdge => "two-sided-short-edge",
                    _ => "one-sided",
                }]);
            }
            // Odd sizes arrive on standard paper without being stretched.
            arguments.AddRange(["-o", "print-scaling=none", "-o", "fit-to-page=false"]);
            if (job.Grayscale)
            {
                arguments.AddRange(["-o", "print-color-mode=monochrome"]);
            }
            arguments.AddRange(["--", file]);

            var (code, output) = Run("lp", arguments.ToArray(), seconds: 120) ?? throw
                new InvalidOperationException("lp did not answer.");
            if (code != 0)
            {
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(output) ? $"lp: {code}" : output.Trim());
            }
        }
        finally
        {
            try { File.Delete(file); } catch (IOException) { }
        }
    }

    /// <summary>The sheets to print: each chosen page becomes an image, placed where it goes
    /// on its sheet.</summary>
    private static void WriteSheets(byte[] pdf, PrintJob job, PaperInfo paper, string file,
        Action<int, int> sheetStarted)
    {
        var sizes = new Dictionary<int, (double Width, double Height)>();
        // PDFium renders one page at a time (see PdfiumGate).
        lock (PdfiumDocument.Gate)
        {
            using var document = new PdfiumDocument(pdf, null);
            foreach (var page in job.Pages.Distinct())
            {
                sizes[page] = document.PageSize(page);
            }
        }

        var sheets = PrintLayout.Sheets(job.Pages, job.PagesPerSheet);
        using var writer = new PdfStreamWriter(file);
        PdfiumDocument? renderer = null;
        try
        {
            for (var s = 0; s < sheets.Count; s++)
            {
                sheetStarted(s + 1, sheets.Count);
                var sheet = sheets[s];
                var landscape = PrintLayout.Landscape(job.Orientation, job.PagesPerSheet,
                    sizes[sheet[0]]);
                var (sheetWidth, sheetHeight) = landscape
                    ? (paper.Height, paper.Width) : (paper.Width, paper.Height);
                // A landscape sheet is turned a quarter anticlockwise onto the paper: its left
                // edge lies on the paper's bottom edge, its top edge on the paper's left edge.
                var area = landscape
                    ? new Box(paper.Height - paper.Printable.Y - paper.Printable.Height, paper.Printable.X,
                        paper.Printable.Height, paper.Printable.Width)
                    : paper.Printable;

                var pages = PrintLayout.Place(sheet, p => sizes[p], area, landscape,
                    job.PagesPerSheet, job.Sizing, job.CustomScale, false);
                var images = new List<(int Image, Box Area)>();
                foreach (var (pageIndex, pageArea) in pages)
                {
                    var (pageWidth, pageHeight) = sizes[pageIndex];
                    var scale = Math.Min(pageArea.Width / 100 * PrintDpi / pageWidth, 50 / 3.0);
                    var cost = pageWidth * scale * pageHeight * scale;
                    if (cost > MaxPixelsPerPage)
                    {
                        scale *= Math.Sqrt(MaxPixelsPerPage / cost);
                    }
                    // PDFium's own lock again, and only around rendering; the writer does not touch it.
                    (int Width, int Height, byte[] Bgra) bitmap;
                    lock (PdfiumDocument.Gate)
                    {
                        renderer ??= new PdfiumDocument(pdf, password: null);
                        bitmap = renderer.Render(pageIndex, scale, annotations: true, job.Comments);
                    }
                    Printers.Blend(bitmap.Bgra, job.Grayscale);
                    images.Add((writer.Image(bitmap.Width, bitmap.Height, bitmap.Bgra, job.Grayscale), pageArea));
                }

                var content = new StringBuilder();
                var top = sheetHeight * 0.72;
                for (var i = 0; i < images.Count; i++)
                {
                    var (x, y, width, height) = images[i].Area;
                    content.Append(CultureInfo.InvariantCulture,
                        $"q {width * 0.72:0.###} 0 0 {height * 0.72:0.###} {x * 0.72:0.###} {top - (y + height) * 0.72:0.###} cm /I{i} Do Q\n");
                }
                writer.Page(sheetWidth * 0.72, sheetHeight * 0.72,
                    [.. images.Select(i => i.Image)], content.ToString());
            }
        }
        finally
        {
            if (renderer is not null)
            {
                lock (PdfiumDocument.Gate)
                {
                    renderer.Dispose();
                }
            }
        }
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>The queue's readiness as the dialog words it: a resource key and a
    /// count of jobs already waiting there.</summary>
    private static string Status(string printer)
    {
        var state = Run("lpstat", "-p", printer);
        var accepting = Run("lpstat", "-a", printer);
        var jobs = Run("lpstat", "-o", printer) is { Code: 0 } queued
            ? Lines(queued.Output).Count(l => l.StartsWith(printer + "-", StringComparison.Ordinal))
            : 0;

        var text = state?.Output ?? string.Empty;
        var code =
            state is not { Code: 0 } ? "Print.StatusUnknown"
            : accepting?.Output.Contains("not accepting", StringComparison.OrdinalIgnoreCase) == true
                ? "Print.StatusOffline"
            : text.Contains("disabled", StringComparison.OrdinalIgnoreCase) ? "Print.StatusPaused"
            : Regex.IsMatch(text, "media-(empty|jam|needed)|paper",
                RegexOptions.IgnoreCase) ? "Print.StatusPaper"
            : text.Contains("offline", StringComparison.OrdinalIgnoreCase) ? "Print.StatusOffline"
            : "Print.StatusReady";
        return $"{code}|{jobs}";
    }

    /// <summary>The values an option offers and the one PPD marks default.</summary>
    private static List<string>? Option(string printer, string name, out string? chosen)
    {
        chosen = null;
        var result = Run("lpoptions", "-p", printer, "-l");
        if (result is not { Code: 0 })
        {
            return null;
        }

        var line = Lines(result.Value.Output).FirstOrDefault(l =>
            l.StartsWith(name + "/", StringComparison.OrdinalIgnoreCase)
            || l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase));
        if (line is null)
        {
            return null;
        }

        var values = new List<string>();
        foreach (var token in line[(line.IndexOf(':') + 1)..]
            .Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var value = token.TrimStart('*');
            if (token.StartsWith('*'))
            {
                chosen = value;
            }
            values.Add(value);
        }
        return values;
    }

    /// <summary>The imageable area PPD declares for a page size, in page coordinates.</summary>
    private static Box? ImageableArea(string printer, string media, double height)
    {
        try
        {
            var path = Path.Combine("/etc/cups/ppd", printer + ".ppd");
            if (!File.Exists(path))
            {
                return null;
            }
            // Four points, and nothing about a sheet may measure zero.
            var pattern = new Regex(@"^\*ImageableArea\s+" + Regex.Escape(media)
                + @"(/[^:]*)?:\s*""([\d.\s-]+)""");
            foreach (var line in File.ReadLines(path))
            {
                var match = pattern.Match(line);
                if (!match.Success)
                {
                    continue;
                }
                var numbers = match.Groups[2].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(v => double.Parse(v, CultureInfo.InvariantCulture) / 72 * 100).ToArray();
                if (numbers.Length != 4 || numbers[2] <= numbers[0] || numbers[3] <= numbers[1])
                {
                    return null;
                }
                // PPD measures from the bottom-left corner.
                return new Box(numbers[0], height - numbers[3], numbers[2] - numbers[0],
                    numbers[3] - numbers[1]);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        { }
        return null;
    }

    /// <summary>A paper size's own dimensions in hundredths of an inch, for the sizes classed
    /// by name.</summary>
    internal static (double Width, double Height)? Dimensions(string name)
    {
        // A size that carries its own dimensions in its name, in millimetres or inches.
        var custom = Regex.Match(name, @"_(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)(mm|in)$");
        if (custom.Success)
        {
            var scale = custom.Groups[3].Value == "mm" ? 100 / 25.4 : 100.0;
            return (double.Parse(custom.Groups[1].Value, CultureInfo.InvariantCulture) * scale,
                double.Parse(custom.Groups[2].Value, CultureInfo.InvariantCulture) * scale);
        }
        var (width, height) = name.Split('.')[0].ToLowerInvariant() switch
        {
            "a3" => (297d, 420d), "a4" => (210d, 297d), "a5" => (148d, 210d), "a6" => (105d, 148d),
            "b4" => (257d, 364d), "b5" => (182d, 257d), "letter" => (215.9, 279.4),
            "legal" => (215.9, 355.6), "ledger" or "tabloid" => (279.4, 431.8),
            "executive" => (184.15, 266.7), "env10" => (104.775, 241.3), "envdl" => (110d, 220d),
            _ => (0d, 0d),
        };
        return width > 0 ? (width * 100 / 25.4, height * 100 / 25.4) : null;
    }

    /// <summary>A folder only this user can write to: the job is a copy of the document, and
    /// the standard temporary folder is shared with every other user.</summary>
    private static string PrivateFolder()
    {
        if (OperatingSystem.IsWindows())
        {
            return Path.GetTempPath();  // Windows gives every user a folder of their own.
        }
        var cache = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
        if (string.IsNullOrEmpty(cache) || !Path.IsPathRooted(cache))
        {
            cache = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile,
                    Environment.SpecialFolderOption.DoNotVerify), ".cache");
        }
        var folder = Path.Combine(cache, "AwraqPDF");
        Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        folder = Path.Combine(folder, "Print");
        Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return folder;
    }

    private static string? Find(string program) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin:/bin")
            .Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Select(folder => Path.Combine(folder, program)).FirstOrDefault(File.Exists);

    private static IEnumerable<string> Lines(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static (int Code, string Output)? Run(string program, params string[] arguments) =>
        Run(program, arguments, seconds: 10);

    private static (int Code, string Output)? Run(string program, string[] arguments, int seconds)
    {
        var path = Find(program);
        if (path is null)
        {
            return null;
        }
        var info = new ProcessStartInfo(path)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }
        info.Environment["LC_ALL"] = "C";  // untranslated messages, as the parsing expects
        try
        {
            using var process = Process.Start(info);
            if (process is null)
            {
                return null;
            }
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(seconds * 1000))
            {
                process.Kill(entireProcessTree: true);
                return null;
            }
            return (process.ExitCode, output.Result + error.Result);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>A small PDF, written by hand: line by line into a file, each image compressed
    /// as it arrives.</summary>
    private sealed class PdfStreamWriter : IDisposable
    {
        private readonly FileStream _file;
        private readonly List<long> _offsets = [0, 0, 0];  // the catalogue and the page tree
        private readonly List<int> _pages = [];

        public PdfStreamWriter(string path)
        {
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
            {
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;  // a spool job
            }
            _file = new FileStream(path, options);
            Write("%PDF-1.4\n%âãÏÓ\n");
        }

        /// <returns>The object number, to be named in the page's resources.</returns>
        public int Image(int width, int height, byte[] bgra, bool gray)
        {
            var components = gray ? 1 : 3;
            var raw = new byte[width * height * components];
            for (int source = 0, target = 0; source + 3 < bgra.Length && target < raw.Length;
                source += 4)
            {
                if (gray)
                {
                    raw[target++] = bgra[source];
                }
                else
                {
                    raw[target++] = bgra[source + 2];
                    raw[target++] = bgra[source + 1];
                    raw[target++] = bgra[source];
                }
            }
            using var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest, leaveOpen: true))
            {
                zlib.Write(raw);
            }
            return Stream($"/Type /XObject /Subtype /Image /Width {width} /Height {height} "
                + $"/ColorSpace /{(gray ? "DeviceGray" : "DeviceRGB")} "
                + "/BitsPerComponent 8 /Interpolate true /Filter /FlateDecode",
                compressed.ToArray());
        }

        public void Page(double width, double height, List<int> images, string content)
        {
            var contents = Stream(string.Empty, Encoding.ASCII.GetBytes(content));
            var names = string.Concat(images.Select((o, i) => $"/I{i} {o} 0 R "));
            var page = Begin();
            Write(string.Create(CultureInfo.InvariantCulture,
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width:0.###} {height:0.###}] "
                + $"/Resources << /XObject << {names}>> >> /Contents {contents} 0 R >>\nendobj\n"));
            _pages.Add(page);
        }

        private int Stream(string dictionary, byte[] data)
        {
            var number = Begin();
            Write($"<< {dictionary} /Length {data.Length} >>\nstream\n");
            _file.Write(data);
            Write("\nendstream\nendobj\n");
            return number;
        }

        private int Begin()
        {
            _offsets.Add(_file.Position);
            var number = _offsets.Count - 1;
            Write($"{number} 0 obj\n");
            return number;
        }

        private void Write(string text) =>
            _file.Write(Encoding.Latin1.GetBytes(text));

        public void Dispose()
        {
            _offsets[1] = _file.Position;
            Write("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
            _offsets[2] = _file.Position;
            Write("2 0 obj\n<< /Type /Pages /Count " + _pages.Count
                + " /Kids [" + string.Join(' ', _pages.Select(p => $"{p} 0 R")) + "] >>\nendobj\n");
            var xref = _file.Position;
            var table = new StringBuilder($"xref\n0 {_offsets.Count}\n0000000000 65535 f \n");
            for (var i = 1; i < _offsets.Count; i++)
            {
                table.Append(_offsets[i].ToString("D10", CultureInfo.InvariantCulture))
                    .Append(" 00000 n \n");
            }
            Write(table.ToString());
            Write($"trailer\n<< /Size {_offsets.Count} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            _file.Dispose();
        }
    }
}
