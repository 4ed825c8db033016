namespace PdfApp.Views;

/// <summary>
/// How the Print dialog's Sizing group scales each page across the
/// sheet (Fit / Shrink Oversized Pages / Actual Size / Custom Size).
/// </summary>
internal enum PrintSizing
{
    /// <summary>
    /// Fit comes first, so it is zero and any unset PrintSizing reads as Fit.
    /// </summary>
    Fit,
    ShrinkLarge,
    Actual,
    Custom,
}
