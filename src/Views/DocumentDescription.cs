namespace PdfApp.Views;

/// <summary>
/// The four Description-tab fields as a single value, so the editor window has one thing to
/// return instead of four — and so "changed?" is plain record equality against what it opened.
/// </summary>
internal sealed record DocumentDescription(string Title, string Author, string Subject, string Keywords);
