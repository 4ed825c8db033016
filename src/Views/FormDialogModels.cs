/*
 * Holds one fillable field's data for the form dialog: its kind, its current and default values,
 * its choice options and the widgets where it appears on pages. Flags is a bit mask. The helper
 * properties test it, and kind-specific bits count only when Kind matches. Values are string
 * arrays so that multi-select list boxes fit the same shape, and Same compares two such arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace PdfApp.Views;

/// <summary>One fillable field, read for the form dialog: name, kind, value and options.</summary>
internal sealed class FormField
{
    /// <summary>
    /// These are bit values combined in Flags. Multiline, Password, Edit and MultiSelect take
    /// effect only for the kinds checked in the properties below.
    /// </summary>
    public const int ReadOnlyFlag = 1;
    public const int RequiredFlag = 2;
    public const int MultilineFlag = 0x1000;
    public const int PasswordFlag = 0x2000;
    public const int RadioFlag = 0x8000;
    public const int PushButtonFlag = 0x10000;
    public const int ComboFlag = 0x20000;
    public const int EditFlag = 0x40000;
    public const int MultiSelectFlag = 0x200000;
    public const int NoToggleToOffFlag = 0x4000;

    public string Name = string.Empty;
    public FieldKind Kind;
    public bool Signed;
    public string[] Value = [];
    public string[] Default = [];
    public List<FieldOption> Options = [];
    public List<FieldWidget> Widgets = [];
    public int Flags;
    public int MaxLength;
    public double FontSize;
    public int Align;

    public bool ReadOnly => (Flags & ReadOnlyFlag) != 0;
    public bool Required => (Flags & RequiredFlag) != 0;
    public bool Multiline => Kind == FieldKind.Text && (Flags & MultilineFlag) != 0;
    public bool Password => Kind == FieldKind.Text && (Flags & PasswordFlag) != 0;
    public bool Editable => Kind == FieldKind.ComboBox && (Flags & EditFlag) != 0;
    public bool MultiSelect => Kind == FieldKind.ListBox && (Flags & MultiSelectFlag) != 0;

    /// <summary>The label an export value is shown under (the display value, falling back to
    /// the value itself).</summary>
    public string Display(string export) =>
        Options.FirstOrDefault(o => o.Export == export)?.Display ?? export;

    /// <summary>
    /// Compares element by element with ordinal comparison, so order and case matter. For example,
    /// ["a","b"] against ["b","a"] is false.
    /// </summary>
    public static bool Same(IReadOnlyList<string> a, IReadOnlyList<string> b) =>
        a.SequenceEqual(b, StringComparer.Ordinal);
}

/// <summary>
/// Export is the stored value and Display is the text shown for it. Display falls back to Export
/// when no option matches.
/// </summary>
internal sealed record FieldOption(string Export, string Display);

/// <summary>
/// One on-page appearance of a field. A field's Widgets list can hold several, on different pages
/// or areas.
/// </summary>
internal sealed record FieldWidget(int Page, Rect Area, string OnState, bool HasAppearance,
    Color? Border, Color? Background);
