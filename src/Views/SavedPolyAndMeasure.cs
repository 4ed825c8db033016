using Avalonia;
using Avalonia.Media;

namespace PdfApp.Views;

/// <summary>
/// A saved polyline or polygon annotation.
/// </summary>
/// <param name="Page">The page number.</param>
/// <param name="Points">Its points.</param>
/// <param name="Closed">Whether the line is closed into a polygon.</param>
/// <param name="WidthPoints">The line width, in points.</param>
/// <param name="Color">The colour.</param>
internal sealed record SavedPoly(int Page, Point[] Points, bool Closed, double WidthPoints, Color Color) : SavedAnnotation(Page);

/// <summary>
/// A saved measurement annotation.
/// </summary>
/// <param name="Page">The page number.</param>
/// <param name="Points">The measured points.</param>
/// <param name="Kind">What is measured.</param>
/// <param name="Text">The value shown.</param>
/// <param name="LabelArea">Where the label sits.</param>
/// <param name="WidthPoints">The line width, in points.</param>
/// <param name="Color">The colour.</param>
/// <param name="Scale">The scale of the measurement.</param>
internal sealed record SavedMeasure(
    int Page,
    Point[] Points,
    MeasureKind Kind,
    string Text,
    Rect LabelArea,
    double WidthPoints,
    Color Color,
    MeasureScale Scale) : SavedAnnotation(Page);
