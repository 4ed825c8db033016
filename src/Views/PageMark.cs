using Avalonia;

namespace PdfApp.Views;

/// <summary>
/// A mark to stamp onto one page (or, with Page 0, every page), carrying its rendered image,
/// its size, position, margin, rotation angle and opacity.
/// </summary>
internal sealed record PageMark(int Page, RasterImage Image, Size Size,
    MarkPosition Position, double Margin, double Angle = 0, double Opacity = 1,
    bool Under = false, MarkKind Kind = MarkKind.HeaderFooter);
