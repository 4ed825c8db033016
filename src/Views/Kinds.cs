namespace PdfApp.Views;

public enum MarkupKind { Highlight, Underline, Strikeout, Squiggly }

public enum FieldKind { Text, CheckBox, Radio, ComboBox, ListBox, Signature, Button }

public enum MeasureKind { Distance, Perimeter, Area }

/// <summary>What placed a page mark, so marks can be counted and removed by kind.</summary>
public enum MarkKind { HeaderFooter, Watermark, PageNumbers, Bates, Background, Scale, Rotate }

/// <summary>Where a page mark sits; the order is the position list's.</summary>
public enum MarkPosition { TopLeft, TopCenter, TopRight, BottomLeft, BottomCenter, BottomRight, Center }

/// <summary>What a protected document lets its readers do.</summary>
[Flags]
public enum PdfRights
{
    None = 0,
    Print = 1,
    PrintHigh = 2,
    Copy = 4,
    Change = 8,
    Comment = 16,
    FillForms = 32,
    Assemble = 64,
    All = Print | PrintHigh | Copy | Change | Comment | FillForms | Assemble,
}

/// <summary>How pages are laid out in the view; the names are saved in settings and ribbon tags.</summary>
public enum PageLayout { Continuous, SinglePage, TwoPages, TwoPagesContinuous }

internal enum ContentKind { Text, Image }

internal enum ContentAction { Delete, Move, Resize, ReplaceImage, AddText, AddImage, SetText }

public enum OcrProblem { None, NotInstalled, NoLanguageData, MissingRuntime }

public enum FindOutcome { NotFound, Found, Wrapped }

internal enum ImportedKind { Markup, Square, Circle, Line, Polygon, Polyline, Ink, Note, Caret, FreeText }

/// <summary>The page orientation for pictures made into pages, in the list's order.</summary>
public enum PictureOrientation { MatchPicture, Portrait, Landscape }

/// <summary>Two-sided printing, in the print dialog's list order.</summary>
public enum PrintDuplex { Printer, Simplex, LongEdge, ShortEdge }

/// <summary>Sheet orientation, in the print dialog's list order.</summary>
public enum PrintOrientation { Auto, Portrait, Landscape }
