namespace PdfApp.Views;

/// <summary>An attached document.</summary>
internal sealed record PdfAttachment(string Name, int Page, long Size, int Index);
