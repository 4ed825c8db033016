using Avalonia;
using Avalonia.Media;

namespace PdfApp.Views;

/// <summary>
/// A saved caret (insert text) annotation.
/// </summary>
/// <param name="Page">The page.</param>
/// <param name="Area">Its area.</param>
/// <param name="Text">Its comment text.</param>
/// <param name="Color">The colour.</param>
internal sealed record SavedCaret(int Page, Rect Area, string Text, Color Color) : SavedAnnotation(Page);

/// <summary>
/// A saved file attachment annotation.
/// </summary>
/// <param name="Page">The page.</param>
/// <param name="Area">Its area.</param>
/// <param name="Name">The file name.</param>
/// <param name="Data">The file's bytes.</param>
internal sealed record SavedFile(int Page, Rect Area, string Name, byte[] Data) : SavedAnnotation(Page);

/// <summary>
/// A saved picture or text box.
/// </summary>
/// <param name="Page">The page.</param>
/// <param name="Area">Its area.</param>
/// <param name="Image">The picture.</param>
/// <param name="Text">The text of a text box; null for a picture.</param>
/// <param name="Label">A picture's comment text, if any.</param>
internal sealed record SavedImage(int Page, Rect Area, RasterImage Image, string Text, string? Label = null) : SavedAnnotation(Page);
