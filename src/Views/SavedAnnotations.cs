/*
 * Immutable records, one per kind of saved page markup, each passing its page number to the shared
 * SavedAnnotation base. Omitted optional arguments take the listed defaults, and equality compares
 * field values.
 */
namespace PdfApp.Views;

/// <summary>
/// Only page and area are required; Kind falls back to Highlight and Line to an all-zero Rect.
/// </summary>
internal sealed record SavedHighlight(int Page, Avalonia.Rect Area, MarkupKind Kind = MarkupKind.Highlight, Avalonia.Rect Line = default, Avalonia.Media.Color? Color = null) : SavedAnnotation(Page);

/// <summary>
/// Equality compares the Points array by reference, so two strokes with identical points in
/// separate arrays are unequal.
/// </summary>
internal sealed record SavedInk(int Page, Avalonia.Point[] Points, double WidthPoints, Avalonia.Media.Color? Color = null, bool Marker = false) : SavedAnnotation(Page);

internal sealed record SavedNote(int Page, Avalonia.Rect Area, string Text, Avalonia.Media.Color? Color = null) : SavedAnnotation(Page);

internal sealed record SavedRectangle(int Page, Avalonia.Rect Area, double WidthPoints, Avalonia.Media.Color? Color = null, bool Ellipse = false) : SavedAnnotation(Page);

internal sealed record SavedArrow(int Page, Avalonia.Point From, Avalonia.Point To, double WidthPoints, Avalonia.Media.Color? Color = null, bool Head = true) : SavedAnnotation(Page);
