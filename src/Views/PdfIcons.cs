using System.Collections.Concurrent;
using Avalonia.Media;

namespace PdfApp.Views;

/// <summary>The small line icons the panes draw from path data, each parsed once.</summary>
internal static class PdfIcons
{
    static readonly ConcurrentDictionary<string, Geometry> Parsed = new();

    public static Geometry Geometry(string data) => Parsed.GetOrAdd(data, Avalonia.Media.Geometry.Parse);
}
