namespace PdfApp.Views;

// What one redaction pass actually did with a document.
internal sealed record RedactReport(int PagesKept, int PagesAsPictures);
