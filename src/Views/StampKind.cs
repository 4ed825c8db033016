namespace PdfApp.Views;

/// <summary>
/// The stamp chosen from the palette.
/// </summary>
public enum StampKind
{
    /// <summary>
    /// Values follow declaration order, so Approved is zero and inserting a member renumbers those
    /// after it.
    /// </summary>
    Approved,
    NotApproved,
    Received,
    Paid,
    Completed,
    Final,
    Draft,
    ForComment,
    Confidential,
    Void,
}
