/*
 * Holds one requested page-content change as init-only values, an exception that carries a refusal
 * key for the caller to explain, and a plan whose kind and existing boxes are fixed at creation
 * while its other fields are set later.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using PdfSharp.Pdf.Advanced;

namespace PdfApp.Views;

internal sealed class ContentEdit
{
    public ContentAction Action { get; init; }

    public int Page { get; init; }

    /// <summary>
    /// The default of -1 marks an edit that names no single index, so it is never confused with
    /// index 0.
    /// </summary>
    public int Index { get; init; } = -1;

    public IReadOnlyList<int> Members { get; init; } = Array.Empty<int>();

    public ContentKind Kind { get; init; }

    public Avalonia.Rect Expected { get; init; }

    public string Text { get; init; } = string.Empty;

    public double FontSize { get; init; } = 12;

    public uint Color { get; init; } = 0xFF000000;

    public Vector Shift { get; init; }

    public Avalonia.Rect Target { get; init; }

    public RasterImage? Picture { get; init; }
}

/// <summary>Refusals with a user-facing key, so the caller can explain rather than corrupt.</summary>
internal sealed class ContentEditException(string key) : Exception(key)
{
    public string Key { get; } = key;
}

internal sealed class EditPlan
{
    public ContentKind Kind { get; init; }

    /// <summary>
    /// The null! default means every creator of a plan must set this list.
    /// </summary>
    public IReadOnlyList<PdfAnnotationWriter.Box> Existing { get; init; } = null!;

    public bool Adds { get; set; }

    public byte[]? Added { get; set; }

    public double[]? Transform { get; set; }

    public Rect Changed { get; set; }
}
