using Avalonia.Controls;

namespace PdfApp.Views;

// The state that the lifted helper methods take by ref.

internal struct FormLayout { public List<string> units; }

internal struct RowLayout { public Grid grid; }

internal struct PaneLineTarget { public Panel lines; }

internal struct DictionaryLists { public HashSet<string> seen; public List<(string Name, string Path)> found; }

internal struct BookmarkSlotSearch { public Bookmark bookmark; }

internal struct BookmarkItemSearch { public Bookmark bookmark; }

internal struct ASignLine { public Panel lines; public double size; }
