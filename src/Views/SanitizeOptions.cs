namespace PdfApp.Views;

// What Sanitize removes, as the six checkboxes on its screen.
internal sealed record SanitizeOptions(
    bool Metadata,
    bool Scripts,
    bool Attachments,
    bool Comments,
    bool Links,
    bool Bookmarks);
