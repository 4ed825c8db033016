namespace PdfApp.Views;

/// <summary>
/// How far a signature's integrity checks went: intact, broken,
/// or not checked.
/// </summary>
internal enum SignatureState
{
    /// <summary>
    /// Intact is zero, so a default or unset SignatureState reads as Intact, not Unchecked.
    /// </summary>
    Intact,
    Broken,
    Unchecked,
}
