/*
 * Record for a link area on a page, holding a nullable URI and a target page.
 */
namespace PdfApp.Views;
internal sealed record SavedLink(int Page, Avalonia.Rect Area, string? Uri, int TargetPage) : SavedAnnotation(Page);
