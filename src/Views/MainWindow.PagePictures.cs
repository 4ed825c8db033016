/*
 * Exports PDF pages as numbered picture files. The PDF bytes are opened once, and every Pdfium
 * call, including the final dispose, runs under the shared gate lock. For each requested page it
 * posts a progress message to the UI thread, renders the page, flattens the pixels onto white and
 * saves them. Each written path is appended to the caller's list.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using PdfApp.Localization;
using System.Globalization;

namespace PdfApp.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Renders each target page to a numbered picture file in the folder, reporting progress per page;
    /// a page that would exceed the pixel budget is rendered at a lower resolution.
    /// </summary>
    void RenderPagesToPictures(byte[] bytes, IReadOnlyList<int> targets, int total, string folder, string name, int digits, string extension,
        int resolution, bool jpeg, int jpegQuality, List<string> written)
    {
        PdfiumDocument document;
        lock (PdfDocumentView.PdfiumGate)
        {
            document = new PdfiumDocument(bytes, null);
        }

        try
        {
            for (int done = 0; done < total; done++)
            {
                int page = targets[done];
                // Copied into a local because a C# for-loop variable is shared by all iterations,
                // so the posted lambda would otherwise read a later value of done.
                int index = done;
                Dispatcher.UIThread.Post(() => ShowMessage(Loc.F("Conv.Exporting", index + 1, total)));

                int width, height, dpi;
                byte[] pixels;
                lock (PdfDocumentView.PdfiumGate)
                {
                    (double pageWidth, double pageHeight) = document.PageSize(page);
                    // Page sizes are in points, which are 1/72 inch, so scale is pixels per point;
                    // 150 dpi gives about 2.08.
                    double scale = resolution / 72d;
                    if (pageWidth * pageHeight * scale * scale > MaxExportPixels)
                    {
                        // This scale makes width times height in pixels equal the budget exactly,
                        // and the dpi computed below records the reduced resolution.
                        scale = Math.Sqrt(MaxExportPixels / (pageWidth * pageHeight));
                    }

                    dpi = (int)Math.Round(scale * 72);
                    (width, height, pixels) = document.Render(page, scale, true, true);
                }

                PdfDocumentView.FlattenOntoWhite(pixels);
                string path = UniquePath(Path.Combine(folder,
                    name + " - " + (page + 1).ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0') + extension));
                SavePicture(pixels, width, height, dpi, path, jpeg ? jpegQuality : null);
                written.Add(path);
            }
        }
        finally
        {
            lock (PdfDocumentView.PdfiumGate)
            {
                document.Dispose();
            }
        }
    }
}
