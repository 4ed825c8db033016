namespace PdfApp.Views;

// An in-memory bitmap as plain RGB bytes, optionally with a matching alpha plane.
internal sealed record RasterImage(int Width, int Height, byte[] Rgb, byte[]? Alpha);
