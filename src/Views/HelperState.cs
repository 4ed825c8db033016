using Avalonia.Controls;

namespace PdfApp.Views;

// The state that some helper methods take by ref.

internal struct LengthUnits { public List<string> Units; }

internal struct RowLayout { public Grid Grid; }

internal struct PaneLineTarget { public Panel Lines; }

internal struct DictionaryLists { public HashSet<string> Seen; public List<(string Name, string Path)> Found; }

internal struct BookmarkSlotSearch { public Bookmark Target; }

internal struct BookmarkItemSearch { public Bookmark Target; }

internal struct SignatureLines { public Panel Lines; public double FontSize; }
