using Avalonia;
using Avalonia.Media;

namespace PdfApp.Views;

/// <summary>A comment read from an XFDF file, with its geometry in the view's overlay points.
/// Areas is never empty.</summary>
internal sealed record ImportedComment(
    int Page,
    ImportedKind Kind,
    IReadOnlyList<Rect> Areas,
    IReadOnlyList<Point[]> Paths,
    MarkupKind Markup,
    Color Color,
    double Width,
    bool Head,
    string Text);

/// <summary>A comment of a document as the summary lists it; Kind is its /Subtype name.</summary>
internal sealed record CommentInfo(int Page, string Kind, string Author, DateTime? Date, string Text);

/// <summary>The page each picture becomes, in points; 0 × 0 keeps the picture's own size.</summary>
internal sealed record PictureLayout(double W, double H, PictureOrientation Orientation, double Margin);

/// <summary>What Reduce File Size does: picture resolution (0 keeps pictures), JPEG quality,
/// and whether extras and metadata go.</summary>
internal sealed record ShrinkOptions(int Resolution, int Quality, bool DropExtras, bool DropMetadata);
