/*
 * Record of a field's name, values and pictures, passing -1 where SavedNewField passes its page.
 */
using System.Collections.Generic;

namespace PdfApp.Views;

internal sealed record SavedFieldValue(string Name, string[] Value,
	IReadOnlyList<RasterImage> Pictures) : SavedAnnotation(-1);
