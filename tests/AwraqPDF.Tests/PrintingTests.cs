using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using PdfApp.Views;

namespace PdfApp.Tests;

public class PrintingTests
{
    internal const string Queue = "AwraqTest";

    [Fact, SupportedOSPlatform("linux")]
    public Task PrintsTwoPagesPerSheetInGrayThroughCups() => WithTestQueueAsync(async pageLog =>
    {
        Assert.Contains(Queue, Printers.Installed());
        Assert.Equal(Queue, Printers.Default());
        Assert.Contains("A4", Printers.PaperSizes(Queue, out _));
        var job = new PrintJob(Queue, null!, [0, 1, 2], 1, true, PrintDuplex.Printer, PrintSizing.Fit, 100,
            2, PrintOrientation.Auto, Grayscale: true, Comments: true, "awraq print test", "A4");
        var sheets = new List<(int, int)>();
        // Black pages, on paper whose printer leaves two inches free at the bottom.
        using var black = Samples.Open(Samples.Pdf("one", "two", "three"));
        using var pdf = new PdfSharp.Pdf.PdfDocument();
        foreach (var page in black.Pages)
            pdf.AddPage(page).Contents.AppendContent().CreateStream("0 g 0 0 595 842 re f"u8.ToArray());
        var paper = Printers.Paper(Queue, null, "A4")! with { Printable = new Box(25, 25, 777, 944) };
        await Printers.PrintAsync(Samples.Save(pdf), job, paper, (done, total) => sheets.Add((done, total)));

        Assert.Equal([(1, 2), (2, 2)], sheets);
        await Until(() => File.Exists(pageLog) && File.ReadAllText(pageLog).Contains("awraq print test"));
        Assert.Contains($"{Queue} ", File.ReadAllText(pageLog));
        Assert.Contains("total 2", File.ReadAllText(pageLog));
        // The landscape sheet is turned onto the paper with its left edge at the bottom, so the
        // pages keep clear of the bottom two inches.
        var picture = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pgm");
        Tool("gs", "-q", "-dSAFER", "-dBATCH", "-dNOPAUSE", "-sDEVICE=pgmraw", "-r20", "-dLastPage=1",
            "-sOutputFile=" + picture, Path.Combine(Path.GetDirectoryName(pageLog)!, "../out"));
        var pixels = File.ReadAllBytes(picture);
        File.Delete(picture);
        var size = System.Text.Encoding.ASCII.GetString(pixels, 0, 100).Split('\n').Where(l => !l.StartsWith('#')).ElementAt(1)
            .Split(' ').Select(int.Parse).ToArray();
        var rows = pixels[^(size[0] * size[1])..].Chunk(size[0]).ToList();
        Assert.InRange(rows.Count - 1 - rows.FindLastIndex(row => row.Any(v => v < 128)), 35, 45);
    });

    /// <summary>
    /// Runs the body with a private cupsd on a loopback port whose default queue is
    /// <see cref="Queue"/>, printing to a file; the body is given the path of its page log.
    /// </summary>
    [SupportedOSPlatform("linux")]
    internal static async Task WithTestQueueAsync(Func<string, Task> body)
    {
        // CUPS_SERVER is one for the whole process: one test server at a time.
        await OneServer.WaitAsync();
        try
        {
            await OnTestServerAsync(body);
        }
        finally
        {
            OneServer.Release();
        }
    }

    private static readonly SemaphoreSlim OneServer = new(1, 1);

    [SupportedOSPlatform("linux")]
    private static async Task OnTestServerAsync(Func<string, Task> body)
    {
        var dir = Directory.CreateTempSubdirectory("awraq-cups-").FullName;
        File.SetUnixFileMode(dir, (UnixFileMode)0b111_101_101);  // the filters run as lp
        foreach (var sub in new[] { "etc", "spool/tmp", "cache", "state", "log" })
        {
            Directory.CreateDirectory(Path.Combine(dir, sub));
        }
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        File.WriteAllText(Path.Combine(dir, "etc/cups-files.conf"), $"""
            ServerRoot {dir}/etc
            RequestRoot {dir}/spool
            TempDir {dir}/spool/tmp
            CacheDir {dir}/cache
            StateDir {dir}/state
            AccessLog {dir}/log/access_log
            ErrorLog {dir}/log/error_log
            PageLog {dir}/log/page_log
            FileDevice Yes
            """);
        File.WriteAllText(Path.Combine(dir, "etc/cupsd.conf"), $"""
            Listen 127.0.0.1:{port}
            Browsing No
            <Policy default>
              <Limit All>
                Order deny,allow
              </Limit>
            </Policy>
            """);
        var server = Environment.GetEnvironmentVariable("CUPS_SERVER");
        using var cupsd = Process.Start("/usr/sbin/cupsd",
            ["-f", "-c", $"{dir}/etc/cupsd.conf", "-s", $"{dir}/etc/cups-files.conf"]);
        try
        {
            Environment.SetEnvironmentVariable("CUPS_SERVER", $"127.0.0.1:{port}");
            await Until(() => { using var c = new TcpClient(); try { c.Connect(IPAddress.Loopback, port); return true; } catch (SocketException) { return false; } });
            Tool("lpadmin", "-p", Queue, "-E", "-v", $"file://{dir}/out", "-P", "/usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd");
            Tool("lpadmin", "-d", Queue);
            await body(Path.Combine(dir, "log/page_log"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("CUPS_SERVER", server);
            cupsd.Kill();
            cupsd.WaitForExit();
            Directory.Delete(dir, true);
        }
    }

    private static async Task Until(Func<bool> done)
    {
        for (var waited = Stopwatch.StartNew(); !done(); await Task.Delay(250))
        {
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(90), "CUPS did not answer in time");
        }
    }

    private static void Tool(string program, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardError = true })!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
    }

    [Fact]
    public void ParseRangeReadsRangesOpenEndsAndReversedRuns()
    {
        Assert.Equal([0, 1, 2, 4], PrintDialog.ParseRange("1-3, 5", 5));
        Assert.Equal([2, 3, 4], PrintDialog.ParseRange("3-", 5));
        Assert.Equal([4, 3, 2], PrintDialog.ParseRange("5-3", 5));
        Assert.Equal([0, 1], PrintDialog.ParseRange("١-٢", 5));
        foreach (var bad in new[] { "6", "0", "2-9", "x", "1-2-3", "" })
        {
            Assert.Null(PrintDialog.ParseRange(bad, 5));
        }
    }

    [Fact]
    public void LayoutPutsTwoPagesSideBySideAndFourInAGrid()
    {
        (double, double) a4 = (595, 842);
        Assert.True(PrintLayout.Landscape(PrintOrientation.Auto, 2, a4));
        var two = PrintLayout.Place([7, 8], _ => a4, new Box(0, 0, 1169, 827), true, 2, PrintSizing.Actual, 100);
        Assert.Equal([7, 8], two.Select(p => p.Page));
        Assert.Equal(two[0].Box.Y, two[1].Box.Y);
        Assert.Equal(590.5, two[1].Box.X - two[0].Box.X, 6);  // half the width and the gutter
        Assert.True(two[1].Box.X + two[1].Box.Width <= 1169 && two[0].Box.Height <= 827);
        var rtl = PrintLayout.Place([7, 8], _ => a4, new Box(0, 0, 1169, 827), true, 2, PrintSizing.Fit, 100, true);
        Assert.Equal(two[0].Box, rtl[1].Box);

        Assert.False(PrintLayout.Landscape(PrintOrientation.Auto, 4, a4));
        var sheets = PrintLayout.Sheets([0, 1, 2, 3, 4], 4);
        Assert.Equal([4, 1], sheets.Select(s => s.Length));
        var four = PrintLayout.Place(sheets[0], _ => a4, new Box(17, 17, 793, 1135), false, 4, PrintSizing.Fit, 100);
        Assert.True(four[0].Box.X < four[1].Box.X && four[0].Box.Y == four[1].Box.Y);
        Assert.True(four[0].Box.X == four[2].Box.X && four[0].Box.Y < four[2].Box.Y);
        Assert.True(four[3].Box.X + four[3].Box.Width <= 17 + 793 && four[3].Box.Y + four[3].Box.Height <= 17 + 1135);
    }

    [Fact]
    public void BlendLaysPixelsOnWhiteAndGraysAllThreeChannels()
    {
        byte[] pixels = [0, 0, 0, 0, 0, 0, 0, 128, 200, 100, 50, 255];
        Printers.Blend(pixels, gray: false);
        Assert.Equal([255, 255, 255, 255, 127, 127, 127, 255, 200, 100, 50, 255], pixels);

        byte[] red = [0, 0, 255, 255];
        Printers.Blend(red, gray: true);
        Assert.Equal([76, 76, 76, 255], red);
    }
}
