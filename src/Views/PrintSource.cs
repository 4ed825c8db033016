namespace PdfApp.Views;

/// <summary>
///     What printing the document that is actually open needs, as data and not as the window.
/// </summary>
/// <remarks>
///     `Pdf` gives the bytes of the open document for the print job to render.
/// </remarks>
internal sealed record PrintSource(
    int PageCount,
    int CurrentPage,
    IReadOnlyList<int> SelectedPages,
    string DocumentName,
    Task<byte[]> Pdf);
