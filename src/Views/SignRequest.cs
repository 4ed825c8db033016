using Avalonia;

namespace PdfApp.Views;

// What the text of a signature will say, and where and how it appears.
internal sealed record SignRequest(
    string Reason,
    string Location,
    string Contact,
    int Page,
    // Where the signature appears on the page, if anywhere.
    Rect? Area,
    // An optional image shown in the signature.
    byte[]? Picture);
