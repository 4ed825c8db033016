using System;
using System.Collections.Generic;
using Avalonia;

namespace PdfApp.Views;

/// <summary>One thing on a page: the glyphs and pictures of one drawing site, plus every position that site emits.</summary>
internal sealed record ContentItem(int Index, ContentKind Kind, Avalonia.Rect Box, string Text, double FontSize, uint Color, string FontName, bool Bold, bool Italic)
{
    /// <summary>
    /// By default a single-entry list of this item's own Index, so it is non-empty unless set
    /// otherwise.
    /// </summary>
    public IReadOnlyList<int> Members { get; init; } = new[] { Index };

    public bool Across { get; init; } = true;
}
