namespace PdfApp.Views;

/// <summary>Outcome of a compress-in-place pass.</summary>
/// <param name="ImagesReduced">Number of images that were reduced.</param>
/// <param name="DuplicatesMerged">Number of duplicate objects merged together.</param>
internal sealed record ShrinkReport(int ImagesReduced, int DuplicatesMerged)
{
    // Settable, because Shrink fills in the report its caller hands it.
    public int ImagesReduced { get; set; } = ImagesReduced;
    public int DuplicatesMerged { get; set; } = DuplicatesMerged;
}
