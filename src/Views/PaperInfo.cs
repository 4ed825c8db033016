/*
 * Describes a paper size, its printable area, duplex support and status.
 */
namespace PdfApp.Views;

internal sealed record PaperInfo(string Name, double Width, double Height, Box Printable, bool CanDuplex, string Status);
