using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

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
        using var writable = new WriteableBitmap(bitmap.PixelSize, new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var locked = writable.Lock();
        bitmap.CopyPixels(locked);
        int width = locked.Size.Width, height = locked.Size.Height;
        var rgb = new byte[width * height * 3];
        var alpha = new byte[width * height];
        var row = new byte[width * 4];
        bool translucent = false;
        for (int y = 0; y < height; y++)
        {
            Marshal.Copy(IntPtr.Add(locked.Address, y * locked.RowBytes), row, 0, row.Length);
            for (int x = 0; x < width; x++)
            {
                int b = row[x * 4], g = row[x * 4 + 1], r = row[x * 4 + 2], a = row[x * 4 + 3];
                // Premultiplied colour is straightened; the alpha plane carries the rest.
                if (a is > 0 and < 0xFF)
                {
                    r = Math.Min(0xFF, r * 0xFF / a);
                    g = Math.Min(0xFF, g * 0xFF / a);
                    b = Math.Min(0xFF, b * 0xFF / a);
                }
                int at = y * width + x;
                rgb[at * 3] = (byte)r;
                rgb[at * 3 + 1] = (byte)g;
                rgb[at * 3 + 2] = (byte)b;
                alpha[at] = (byte)a;
                translucent |= a != 0xFF;
            }
        }
        return new Picture(new RasterImage(width, height, rgb, translucent ? alpha : null));
    }
}
