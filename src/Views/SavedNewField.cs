/*
 * Immutable record of a new field's page, area, kind, values, options, flags and picture; Page
 * also goes to the base.
 */
using System.Collections.Generic;
using Avalonia;

namespace PdfApp.Views;

internal sealed record SavedNewField(int Page, Rect Area, FieldKind Kind, string Name, string[] Value,
	IReadOnlyList<FieldOption> Options, int Flags, string OnState, double FontSize,
	RasterImage? Picture) : SavedAnnotation(Page);
