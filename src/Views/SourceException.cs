namespace PdfApp.Views;

/// <summary>An error concerning one particular source file, which it names.</summary>
internal sealed class SourceException(string file, string reason) : Exception(reason)
{
    public string File { get; } = file;

}
