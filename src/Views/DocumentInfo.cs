namespace PdfApp.Views;

/// <summary>
/// The open document's metadata, flattened into just what the dialog binds to.
/// </summary>
/// <param name="Version">Null where the file format doesn't carry a PDF-style version string.</param>
internal sealed record DocumentInfo(string Title, string Author, string Subject, string Keywords,
    string Creator, string Producer, DateTime? Created, DateTime? Modified,
    int Pages, double PageWidth, double PageHeight, bool MixedSizes, string? Version, bool Tagged);
