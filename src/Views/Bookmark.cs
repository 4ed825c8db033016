using System.Text;

namespace PdfApp.Views;

/// <summary>One entry of a document's outline, with its children.</summary>
public sealed class Bookmark
{
    public string Title { get; set; } = string.Empty;

    /// <summary>The title as the file held it; cleared when the user renames the entry.</summary>
    public string? SerializedTitle { get; set; }

    /// <summary>The 0-based target page, or -1 for none.</summary>
    public int Page { get; set; } = -1;

    /// <summary>The target's place as a fraction from the top of the page.</summary>
    public double? Top { get; set; }

    public string? Uri { get; set; }

    public bool Open { get; set; }

    public List<Bookmark> Children { get; set; } = new();

    /// <summary>A fingerprint of the tree's content, to tell whether it changed. Expanding
    /// or collapsing an entry is not a change.</summary>
    public static string Signature(List<Bookmark> list)
    {
        var text = new StringBuilder();
        void Add(List<Bookmark> items)
        {
            text.Append('[');
            foreach (var b in items)
            {
                text.Append(b.Title.Length).Append(':').Append(b.Title)
                    .Append('|').Append(b.Page).Append('|').Append(b.Top?.ToString("R", System.Globalization.CultureInfo.InvariantCulture))
                    .Append('|').Append(b.Uri?.Length).Append(':').Append(b.Uri);
                Add(b.Children);
            }
            text.Append(']');
        }
        Add(list);
        return text.ToString();
    }

    public static List<Bookmark> CloneAll(List<Bookmark> list) => list.Select(b => new Bookmark
    {
        Title = b.Title,
        SerializedTitle = b.SerializedTitle,
        Page = b.Page,
        Top = b.Top,
        Uri = b.Uri,
        Open = b.Open,
        Children = CloneAll(b.Children),
    }).ToList();
}
