namespace PdfApp.Views;

/// <summary>An outbound link on a page: a rectangle and its target.</summary>
internal sealed record PdfLink(double X, double Y, double Width, double Height, string? Uri, int TargetPage);

internal sealed record RawSignature(int[] ByteRange, byte[] Contents, string SubFilter, string Reason, string Time);

/// <summary>One glyph's location on its page: its Unicode codepoint and a box.</summary>
internal readonly record struct PdfChar(int Unicode, double Left, double Bottom, double Right, double Top);

/// <summary>A comment found in a document, positioned on the page it lives on.</summary>
internal sealed record PdfComment(int Page, string Kind, string Text, string Author, double Top);
