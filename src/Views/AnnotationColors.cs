/*
 * Holds the fixed colors the views give each kind of annotation, plus a twelve-color palette and a
 * list of stroke widths; Markup picks a text-markup kind's color from the named fields.
 */
using Avalonia.Media;

namespace PdfApp.Views;

internal static class AnnotationColors
{
    public static readonly Color Highlight = Color.FromRgb(255, 225, 0);
    public static readonly Color Underline = Color.FromRgb(26, 128, 56);
    public static readonly Color Squiggly = Color.FromRgb(30, 100, 200);
    public static readonly Color Shape = Color.FromRgb(217, 45, 32);
    public static readonly Color Note = Color.FromRgb(255, 210, 60);
    public static readonly Color Text = Color.FromRgb(0, 0, 0);
    public static readonly Color Link = Color.FromRgb(30, 100, 200);
    public static readonly Color Measure = Color.FromRgb(30, 100, 200);

    /// <summary>
    /// Several entries repeat named colors above, such as Highlight's yellow, Underline's green and
    /// Shape's red, but they are separate values.
    /// </summary>
    public static readonly Color[] Palette =
    [
        Color.FromRgb(217, 45, 32),
        Color.FromRgb(240, 130, 20),
        Color.FromRgb(255, 225, 0),
        Color.FromRgb(120, 200, 80),
        Color.FromRgb(26, 128, 56),
        Color.FromRgb(15, 118, 110),
        Color.FromRgb(90, 170, 240),
        Color.FromRgb(30, 100, 200),
        Color.FromRgb(130, 60, 180),
        Color.FromRgb(230, 80, 150),
        Color.FromRgb(120, 120, 120),
        Color.FromRgb(0, 0, 0),
    ];

    /// <summary>
    /// Strikeout borrows the Shape red instead of a field of its own, and any kind not named here,
    /// Highlight included, gets the yellow.
    /// </summary>
    public static Color Markup(MarkupKind kind) => kind switch
    {
        MarkupKind.Underline => Underline,
        MarkupKind.Squiggly => Squiggly,
        MarkupKind.Strikeout => Shape,
        _ => Highlight,
    };

    /// <summary>
    /// Eight widths in ascending order, from 0.5 up to 12.
    /// </summary>
    public static readonly double[] Widths = [0.5, 1, 2, 3, 4, 6, 8, 12];
}
