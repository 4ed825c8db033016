using Avalonia.Media.Imaging;

namespace PdfApp.Views;

/// <summary>A picture to be made into a page: its pixels as plain RGB bytes with an alpha
/// plane when some pixel is not opaque. Width and Height are in pixels.</summary>
internal sealed class Picture
{
    public RasterImage Raster { get; }
    public int Width => Raster.Width;
    public int Height => Raster.Height;

    private Picture(RasterImage raster) => Raster = raster;

    public static Picture FromRaster(RasterImage raster) => new(raster);

    /// <summary>Decodes a jpg, png, bmp, gif (its first frame) or webp file.</summary>
    public static Picture FromFile(string path)
    {
        using var bitmap = new Bitmap(path);
        return new(PdfDocumentView.ToRaster(bitmap));
    }
}
