using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Media;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using static PdfApp.Views.PdfAnnotationWriter;
using static PdfApp.Views.PageTools;

namespace PdfApp.Views;

/// <summary>
/// Page tools for page marks, links, comments, forms, attachments and the outline.
/// Each member takes the document's bytes and, when it edits, returns new bytes. Edits open
/// the file in PDFsharp's Modify mode, so outlines, forms and annotations survive.
/// </summary>
internal static partial class PageTools
{
    // ---------------- Page marks ----------------

    /// <summary>
    /// The opening of a mark the program adds to page content; <see cref="MarkEnd"/> closes it.
    /// The private key <c>/AwraqMark /Kind</c> in the properties is what <see cref="CountMarks"/>
    /// and <see cref="RemoveMarks"/> look for:
    /// <list type="bullet">
    /// <item><description>drawn marks are artifacts, e.g.
    /// <c>/Artifact &lt;&lt;/Type /Pagination /Subtype /Watermark /AwraqMark /Watermark&gt;&gt; BDC … EMC</c>,
    /// and are removed whole;</description></item>
    /// <item><description><c>Scale</c> and <c>Rotate</c> wrap the page's own content:
    /// <c>/AwraqMark &lt;&lt;/AwraqMark /Scale /MediaBox […]&gt;&gt; BDC q a b c d e f cm</c> … <c>Q EMC</c>
    /// (see <see cref="WrapContent"/>); removing one takes away only the wrapper and puts back
    /// the page boxes it recorded.</description></item>
    /// </list>
    /// </summary>
    internal static string MarkBegin(MarkKind kind, MarkPosition at = MarkPosition.Center) => MarkTag(kind, at, "");

    internal const string MarkEnd = "\nEMC\n";

    /// <summary>Wraps a page's content in <c>q matrix cm … Q</c> tagged as <paramref name="kind"/>
    /// (Scale or Rotate), recording the page's boxes so that <see cref="RemoveMarks"/> can undo it.
    /// Call it before changing the boxes.</summary>
    internal static void WrapContent(PdfPage page, MarkKind kind, string matrix)
    {
        string boxes = " /MediaBox " + PdfParts.BoxText(page.Elements["/MediaBox"])
            + (page.Elements.ContainsKey("/CropBox") ? " /CropBox " + PdfParts.BoxText(page.Elements["/CropBox"]) : "");
        page.Contents.PrependContent().CreateStream(Encoding.Latin1.GetBytes(MarkTag(kind, MarkPosition.Center, boxes) + "q " + matrix + " cm\n"));
        page.Contents.AppendContent().CreateStream(Encoding.Latin1.GetBytes("\nQ" + MarkEnd));
    }

    private static string MarkTag(MarkKind kind, MarkPosition at, string extra)
    {
        string opening = kind switch
        {
            MarkKind.Background => "/Artifact <</Type /Background",
            MarkKind.Scale or MarkKind.Rotate => "/AwraqMark <<",
            MarkKind.Watermark => "/Artifact <</Type /Pagination /Subtype /Watermark",
            MarkKind.PageNumbers => "/Artifact <</Type /Pagination /Subtype /PageNum",
            MarkKind.Bates => "/Artifact <</Type /Pagination /Subtype /Bates",
            _ => at switch
            {
                MarkPosition.TopLeft or MarkPosition.TopCenter or MarkPosition.TopRight => "/Artifact <</Type /Pagination /Subtype /Header",
                MarkPosition.Center => "/Artifact <</Type /Pagination",
                _ => "/Artifact <</Type /Pagination /Subtype /Footer",
            },
        };
        return $"{opening} /AwraqMark /{kind}{extra}>> BDC\n";
    }

    /// <summary>Places each mark's picture on its page: at its position with its margin, turned by
    /// its angle about its centre, at its opacity, over or under the page content.</summary>
    public static byte[] Marks(byte[] pdf, IReadOnlyList<PageMark> marks)
    {
        using var document = PdfParts.Edit(pdf);
        var images = new Dictionary<RasterImage, PdfDictionary>(ReferenceEqualityComparer.Instance);
        foreach (var group in marks.Where(m => m.Page >= 0 && m.Page < document.PageCount).GroupBy(m => m.Page))
        {
            var page = document.Pages[group.Key];
            var map = new PageMap(page);
            double width = map.DisplayWidth, height = map.DisplayHeight;
            var under = new StringBuilder();
            var over = new StringBuilder();
            foreach (var mark in group)
            {
                if (!images.TryGetValue(mark.Image, out var image))
                    images[mark.Image] = image = ImageObject(document, mark.Image);
                string name = PdfParts.AddResource(page, "/XObject", "/AwMark", image.Reference!);
                string state = mark.Opacity >= 1 ? "" : PdfParts.AddResource(page, "/ExtGState", "/AwAlpha", new PdfDictionary
                {
                    Elements = { ["/Type"] = new PdfName("/ExtGState"), ["/ca"] = new PdfReal(mark.Opacity), ["/CA"] = new PdfReal(mark.Opacity) },
                }) + " gs ";

                // The picture's box on the displayed page, y down, then its corners turned about its centre.
                double w = mark.Size.Width, h = mark.Size.Height, m = mark.Margin;
                double left = mark.Position switch
                {
                    MarkPosition.TopLeft or MarkPosition.BottomLeft => m,
                    MarkPosition.TopRight or MarkPosition.BottomRight => width - w - m,
                    _ => (width - w) / 2,
                };
                double top = mark.Position switch
                {
                    MarkPosition.TopLeft or MarkPosition.TopCenter or MarkPosition.TopRight => m,
                    MarkPosition.Center => (height - h) / 2,
                    _ => height - h - m,
                };
                double cx = left + w / 2, cy = top + h / 2;
                double angle = mark.Angle * Math.PI / 180, cos = Math.Cos(angle), sin = Math.Sin(angle);
                Point Corner(double dx, double dy) => new((cx + dx * cos + dy * sin) / width, (cy - dx * sin + dy * cos) / height);

                (mark.Under ? under : over).Append(MarkTag(mark.Kind, mark.Position, "")).Append("q ").Append(state)
                    .Append(map.Place(Corner(-w / 2, h / 2), Corner(w / 2, h / 2), Corner(-w / 2, -h / 2)))
                    .Append(" cm ").Append(name).Append(" Do Q").Append(MarkEnd);
            }
            PdfParts.AddContent(page, under.ToString(), over.ToString());
        }
        return PdfParts.Save(document);
    }

    /// <summary>Paints <paramref name="tint"/> over the whole page, under its content.</summary>
    public static byte[] Background(byte[] pdf, IReadOnlyList<int> pages, Color tint)
    {
        using var document = PdfParts.Edit(pdf);
        foreach (int p in PdfParts.Valid(document, pages))
        {
            var page = document.Pages[p];
            var box = page.MediaBox;
            PdfParts.AddContent(page, MarkBegin(MarkKind.Background)
                + $"q {Rgb(tint)} rg {N(box.X1)} {N(box.Y1)} {N(box.X2 - box.X1)} {N(box.Y2 - box.Y1)} re f Q" + MarkEnd, "");
        }
        return PdfParts.Save(document);
    }

    /// <summary>How many marks of the given kinds the program added to these pages.</summary>
    public static int CountMarks(byte[] pdf, IReadOnlyList<int> pages, IReadOnlySet<MarkKind> kinds)
    {
        using var document = PdfParts.Read(pdf);
        return PdfParts.Valid(document, pages).Sum(p =>
        {
            string text = ContentEngine.Content(document.Pages[p]);
            return PdfParts.FindMarks(text, ContentEngine.Parse(text)).Count(m => kinds.Contains(m.Kind));
        });
    }

    /// <summary>Takes the program's marks of the given kinds off these pages. Drawn marks go
    /// whole; Scale and Rotate lose their wrapper and get their page boxes back.</summary>
    public static byte[] RemoveMarks(byte[] pdf, IReadOnlyList<int> pages, IReadOnlySet<MarkKind> kinds, out int removed)
    {
        using var document = PdfParts.Edit(pdf);
        removed = 0;
        foreach (int p in PdfParts.Valid(document, pages))
        {
            var page = document.Pages[p];
            string text = ContentEngine.Content(page);
            var ops = ContentEngine.Parse(text);
            var found = PdfParts.FindMarks(text, ops).Where(m => kinds.Contains(m.Kind)).ToList();
            if (found.Count == 0) continue;
            var cuts = new List<(int Start, int End)>();
            foreach (var mark in found)
                cuts.AddRange(PdfParts.Spans(ops, mark));
            // The outermost wrapper recorded the boxes from before them all, so it is put back last.
            foreach (var mark in Enumerable.Reverse(found).Where(m => m.Kind is MarkKind.Scale or MarkKind.Rotate))
                PdfParts.RestoreBoxes(page, mark.Properties);
            ContentEngine.SetContent(page, PdfParts.Cut(text, cuts));
            removed += found.Count;
        }
        return PdfParts.Save(document);
    }

    // ---------------- Links ----------------

    /// <summary>The /Link annotations on these pages; with <paramref name="webOnly"/>, those that open a web address.</summary>
    public static int CountLinks(byte[] pdf, IReadOnlyList<int> pages, bool webOnly)
    {
        using var document = PdfParts.Read(pdf);
        return PdfParts.Valid(document, pages).Sum(p => PdfParts.Annotations(document.Pages[p]).Count(a => PdfParts.IsLink(a, webOnly)));
    }

    public static byte[] RemoveLinks(byte[] pdf, IReadOnlyList<int> pages, bool webOnly, out int removed)
    {
        using var document = PdfParts.Edit(pdf);
        removed = PdfParts.Valid(document, pages).Sum(p => PdfParts.Drop(document.Pages[p], a => PdfParts.IsLink(a, webOnly)));
        return PdfParts.Save(document);
    }

    // ---------------- Comments ----------------

    /// <summary>The document's comments in page order: every annotation but links, form fields and pop-ups.</summary>
    public static List<CommentInfo> ListComments(byte[] pdf)
    {
        using var document = PdfParts.Read(pdf);
        var comments = new List<CommentInfo>();
        for (int p = 0; p < document.PageCount; p++)
            foreach (var a in PdfParts.Annotations(document.Pages[p]).Where(PdfParts.IsComment))
                comments.Add(new CommentInfo(p, PdfParts.Subtype(a).TrimStart('/'), PdfParts.Text(a, "/T"),
                    PdfSignatures.ParsePdfDate(PdfParts.Text(a, "/M") is { Length: > 0 } m ? m : PdfParts.Text(a, "/CreationDate"))?.DateTime,
                    PdfParts.Text(a, "/Contents")));
        return comments;
    }

    /// <summary>The comments XFDF can describe, as an XFDF file naming <paramref name="fileName"/>.</summary>
    public static string ExportXfdf(byte[] pdf, string fileName, out int exported)
    {
        XNamespace x = PdfParts.Xfdf;
        var annots = new XElement(x + "annots");
        using var document = PdfParts.Read(pdf);
        for (int p = 0; p < document.PageCount; p++)
            foreach (var a in PdfParts.Annotations(document.Pages[p]))
            {
                if (!PdfParts.XfdfNames.TryGetValue(PdfParts.Subtype(a), out var name)) continue;
                var e = new XElement(x + name, new XAttribute("page", p));
                if (PdfParts.Numbers(a.Elements["/Rect"]) is { Length: 4 } rect) e.SetAttributeValue("rect", PdfParts.Join(rect, ","));
                if (PdfParts.ColorText(PdfParts.Numbers(a.Elements["/C"])) is { } color) e.SetAttributeValue("color", color);
                foreach (var (key, attribute) in new[] { ("/T", "title"), ("/M", "date"), ("/NM", "name"), ("/Subj", "subject") })
                    if (PdfParts.Text(a, key) is { Length: > 0 } value) e.SetAttributeValue(attribute, value);
                if (Resolve(a.Elements["/BS"]) is PdfDictionary border && PdfParts.Number(border.Elements["/W"]) is { } width)
                    e.SetAttributeValue("width", N(width));
                switch (name)
                {
                    case "highlight" or "underline" or "strikeout" or "squiggly":
                        if (PdfParts.Numbers(a.Elements["/QuadPoints"]) is { Length: > 0 } quads) e.SetAttributeValue("coords", PdfParts.Join(quads, ","));
                        break;
                    case "line":
                        if (PdfParts.Numbers(a.Elements["/L"]) is { Length: 4 } l)
                        {
                            e.SetAttributeValue("start", PdfParts.Join(l[..2], ","));
                            e.SetAttributeValue("end", PdfParts.Join(l[2..], ","));
                        }
                        if (Resolve(a.Elements["/LE"]) is PdfArray { Elements.Count: 2 } ends)
                        {
                            e.SetAttributeValue("head", (Resolve(ends.Elements[0]) as PdfName)?.Value.TrimStart('/'));
                            e.SetAttributeValue("tail", (Resolve(ends.Elements[1]) as PdfName)?.Value.TrimStart('/'));
                        }
                        break;
                    case "polygon" or "polyline":
                        if (PdfParts.Numbers(a.Elements["/Vertices"]) is { Length: > 0 } vertices)
                            e.Add(new XElement(x + "vertices", PdfParts.PointsText(vertices)));
                        break;
                    case "ink":
                        if (Resolve(a.Elements["/InkList"]) is PdfArray strokes)
                            e.Add(new XElement(x + "inklist", strokes.Elements.Select(s => PdfParts.Numbers(s)).OfType<double[]>()
                                .Select(s => new XElement(x + "gesture", PdfParts.PointsText(s)))));
                        break;
                }
                if (PdfParts.Text(a, "/Contents") is { Length: > 0 } contents) e.Add(new XElement(x + "contents", contents));
                annots.Add(e);
            }
        exported = annots.Elements().Count();
        var root = new XElement(x + "xfdf", new XAttribute(XNamespace.Xml + "space", "preserve"),
            annots, new XElement(x + "f", new XAttribute("href", fileName)));
        return new XDeclaration("1.0", "UTF-8", null) + "\n" + root;
    }

    /// <summary>The comments of an XFDF file, placed on <paramref name="pdf"/>'s pages in the view's
    /// overlay points. Items it cannot place or does not know are counted in <paramref name="skipped"/>.</summary>
    public static List<ImportedComment> ReadXfdf(byte[] pdf, string xfdf, out int skipped)
    {
        using var reader = XmlReader.Create(new StringReader(xfdf),
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        var root = XDocument.Load(reader).Root;
        if (root?.Name.LocalName != "xfdf") throw new XmlException("Not an XFDF file");
        using var document = PdfParts.Read(pdf);
        var maps = Enumerable.Range(0, document.PageCount).Select(p => new PageMap(document.Pages[p])).ToList();
        var comments = new List<ImportedComment>();
        int left = 0;
        foreach (var item in root.Elements().Where(e => e.Name.LocalName == "annots").SelectMany(e => e.Elements()))
        {
            if (PdfParts.Imported(item, maps) is { } comment) comments.Add(comment);
            else left++;
        }
        skipped = left;
        return comments;
    }

    // ---------------- Flattening ----------------

    public static int FlattenableCount(byte[] pdf, IReadOnlyList<int> pages)
    {
        using var document = PdfParts.Read(pdf);
        return PdfParts.Valid(document, pages).Sum(p => PdfParts.Annotations(document.Pages[p]).Count(PdfParts.IsComment));
    }

    /// <summary>Draws each comment's appearance into its page and removes the comment (and its
    /// pop-up). Comments without an appearance are left as they are and counted in <paramref name="skipped"/>.</summary>
    public static byte[] Flatten(byte[] pdf, IReadOnlyList<int> pages, out int flattened, out int skipped)
    {
        using var document = PdfParts.Edit(pdf);
        flattened = skipped = 0;
        foreach (int p in PdfParts.Valid(document, pages))
        {
            var page = document.Pages[p];
            var drawn = new StringBuilder();
            var gone = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            foreach (var a in PdfParts.Annotations(page).Where(PdfParts.IsComment))
            {
                if (!PdfParts.Draw(document, page, a, drawn)) { skipped++; continue; }
                flattened++;
                gone.Add(a);
                if (Resolve(a.Elements["/Popup"]) is PdfDictionary popup) gone.Add(popup);
            }
            PdfParts.Drop(page, gone.Contains);
            PdfParts.AddContent(page, "", drawn.ToString());
        }
        return PdfParts.Save(document);
    }

    /// <summary>Draws every form field's appearance into its page, then removes the fields and the AcroForm.</summary>
    public static byte[] FlattenForm(byte[] pdf, out int flattened)
    {
        using var document = PdfParts.Edit(pdf);
        flattened = PdfParts.DrawFields(document);
        document.Internals.Catalog.Elements.Remove("/AcroForm");
        return PdfParts.Save(document);
    }

    /// <summary>A copy to render from, with the field appearances drawn into the pages; the same
    /// array when there is nothing to draw.</summary>
    public static byte[] WithFieldsDrawn(byte[] pdf)
    {
        using var document = PdfParts.Edit(pdf);
        return PdfParts.DrawFields(document) == 0 ? pdf : PdfParts.Save(document);
    }

    // ---------------- Attachments ----------------

    /// <summary>The embedded files: the document's own (page −1) first, then those of file attachment comments.</summary>
    public static List<PdfAttachment> Attachments(byte[] pdf)
    {
        using var document = PdfParts.Read(pdf);
        return PdfParts.Files(document).Select((f, i) => new PdfAttachment(f.Name, f.Page, PdfParts.FileSize(f.Spec), i)).ToList();
    }

    /// <summary>The content of the attachment at <paramref name="index"/> in <see cref="Attachments"/>; null when unreadable.</summary>
    public static byte[]? AttachmentData(byte[] pdf, int index)
    {
        using var document = PdfParts.Read(pdf);
        var files = PdfParts.Files(document);
        if (index < 0 || index >= files.Count || PdfParts.EmbeddedStream(files[index].Spec) is not { Stream: { } stream })
            return null;
        if (stream.IsFiltered()) stream.TryUncompress();
        return stream.IsFiltered() ? null : stream.Value;
    }

    // ---------------- Outline ----------------

    /// <summary>Replaces the document's outline with <paramref name="bookmarks"/>.</summary>
    public static byte[] SetBookmarks(byte[] pdf, List<Bookmark> bookmarks)
    {
        using var document = PdfParts.Edit(pdf);
        var catalog = document.Internals.Catalog;
        catalog.Elements.Remove("/Outlines");
        if (bookmarks.Count > 0)
        {
            var root = new PdfDictionary(document);
            document.Internals.AddObject(root);
            root.Elements["/Type"] = new PdfName("/Outlines");
            root.Elements["/Count"] = new PdfInteger(PdfParts.AddBookmarks(document, root, bookmarks));
            catalog.Elements["/Outlines"] = root.Reference;
        }
        return PdfParts.Save(document);
    }
}

/// <summary>The PDF plumbing behind the members above.</summary>
file static class PdfParts
{
    public const string Xfdf = "http://ns.adobe.com/xfdf/";

    public static PdfDocument Edit(byte[] pdf) => PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);

    public static PdfDocument Read(byte[] pdf) => PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Import);

    public static byte[] Save(PdfDocument document)
    {
        using var stream = new MemoryStream();
        document.Save(stream, closeStream: false);
        return stream.ToArray();
    }

    public static IEnumerable<int> Valid(PdfDocument document, IReadOnlyList<int> pages) =>
        pages.Where(p => p >= 0 && p < document.PageCount).Distinct();


    public static string Text(PdfDictionary dictionary, string key) =>
        Resolve(dictionary.Elements[key]) is PdfString text ? text.Value : "";

    public static double? Number(PdfItem? item) => Resolve(item) switch
    {
        PdfInteger v => v.Value,
        PdfLongInteger v => v.Value,
        PdfReal v => v.Value,
        _ => null,
    };

    public static double[]? Numbers(PdfItem? item) => Resolve(item) switch
    {
        PdfArray array => array.Elements.Select(Number).OfType<double>().ToArray(),
        PdfRectangle box => [box.X1, box.Y1, box.X2, box.Y2],
        _ => null,
    };

    public static string Join(IEnumerable<double> values, string separator) => string.Join(separator, values.Select(N));

    public static string BoxText(PdfItem? box) => "[" + Join(Numbers(box) ?? [], " ") + "]";

    /// <summary>Pairs of numbers as XFDF writes them: "x,y;x,y".</summary>
    public static string PointsText(double[] values) =>
        string.Join(";", Enumerable.Range(0, values.Length / 2).Select(i => N(values[2 * i]) + "," + N(values[2 * i + 1])));

    public static string? ColorText(double[]? c)
    {
        static int Channel(double v) => (int)Math.Round(Math.Clamp(v, 0, 1) * 255);
        return c switch
        {
            { Length: 1 } => $"#{Channel(c[0]):X2}{Channel(c[0]):X2}{Channel(c[0]):X2}",
            { Length: 3 } => $"#{Channel(c[0]):X2}{Channel(c[1]):X2}{Channel(c[2]):X2}",
            { Length: 4 } => $"#{Channel((1 - c[0]) * (1 - c[3])):X2}{Channel((1 - c[1]) * (1 - c[3])):X2}{Channel((1 - c[2]) * (1 - c[3])):X2}",
            _ => null,
        };
    }

    // ---- Annotations ----

    public static List<PdfDictionary> Annotations(PdfPage page) =>
        Resolve(page.Elements["/Annots"]) is PdfArray annots
            ? annots.Elements.Select(Resolve).OfType<PdfDictionary>().ToList()
            : [];

    public static string Subtype(PdfDictionary annotation) => annotation.Elements.GetName("/Subtype");

    public static bool IsComment(PdfDictionary annotation) =>
        Subtype(annotation) is not ("" or "/Link" or "/Widget" or "/Popup");

    public static bool IsLink(PdfDictionary annotation, bool webOnly) =>
        Subtype(annotation) == "/Link"
        && (!webOnly || Resolve(annotation.Elements["/A"]) is PdfDictionary action && action.Elements.GetName("/S") == "/URI");

    /// <summary>Takes the annotations that match off the page; the count taken.</summary>
    public static int Drop(PdfPage page, Func<PdfDictionary, bool> match)
    {
        if (Resolve(page.Elements["/Annots"]) is not PdfArray annots) return 0;
        int before = annots.Elements.Count;
        for (int i = annots.Elements.Count - 1; i >= 0; i--)
            if (Resolve(annots.Elements[i]) is PdfDictionary a && match(a))
                annots.Elements.RemoveAt(i);
        if (annots.Elements.Count == 0) page.Elements.Remove("/Annots");
        return before - annots.Elements.Count;
    }

    /// <summary>
    /// Adds the drawing of an annotation's normal appearance (for its /AS state) to
    /// <paramref name="content"/>, fitted to its /Rect as ISO 32000 §12.5.5 describes.
    /// False when it has no appearance to draw; a hidden annotation needs none.
    /// </summary>
    public static bool Draw(PdfDocument document, PdfPage page, PdfDictionary annotation, StringBuilder content)
    {
        if (((int)(Number(annotation.Elements["/F"]) ?? 0) & (2 | 32)) != 0) return true;
        var normal = Resolve((Resolve(annotation.Elements["/AP"]) as PdfDictionary)?.Elements["/N"]);
        if (normal is PdfDictionary { Stream: null } states)
            normal = Resolve(states.Elements[annotation.Elements.GetName("/AS")]);
        if (normal is not PdfDictionary { Stream: not null } form
            || Numbers(form.Elements["/BBox"]) is not { Length: 4 } box
            || Numbers(annotation.Elements["/Rect"]) is not { Length: 4 } rect)
            return false;

        var m = Numbers(form.Elements["/Matrix"]) is { Length: 6 } matrix ? matrix : [1, 0, 0, 1, 0, 0];
        var corners = new[] { (box[0], box[1]), (box[2], box[1]), (box[0], box[3]), (box[2], box[3]) }
            .Select(c => (X: m[0] * c.Item1 + m[2] * c.Item2 + m[4], Y: m[1] * c.Item1 + m[3] * c.Item2 + m[5])).ToList();
        double x1 = corners.Min(c => c.X), y1 = corners.Min(c => c.Y), x2 = corners.Max(c => c.X), y2 = corners.Max(c => c.Y);
        double rx = Math.Min(rect[0], rect[2]), ry = Math.Min(rect[1], rect[3]);
        if (x2 - x1 < 1e-6 || y2 - y1 < 1e-6) return false;
        double sx = Math.Abs(rect[2] - rect[0]) / (x2 - x1), sy = Math.Abs(rect[3] - rect[1]) / (y2 - y1);

        form.Elements["/Type"] = new PdfName("/XObject");
        form.Elements["/Subtype"] = new PdfName("/Form");
        if (form.Reference is null) document.Internals.AddObject(form);
        string name = AddResource(page, "/XObject", "/AwFlat", form.Reference!);
        string state = Number(annotation.Elements["/CA"]) is { } alpha and < 1
            ? AddResource(page, "/ExtGState", "/AwAlpha", new PdfDictionary
            {
                Elements = { ["/Type"] = new PdfName("/ExtGState"), ["/ca"] = new PdfReal(alpha), ["/CA"] = new PdfReal(alpha) },
            }) + " gs "
            : "";
        content.Append($"q {state}{N(sx)} 0 0 {N(sy)} {N(rx - x1 * sx)} {N(ry - y1 * sy)} cm {name} Do Q\n");
        return true;
    }

    /// <summary>Draws every widget into its page and removes the widgets; the count drawn.</summary>
    public static int DrawFields(PdfDocument document)
    {
        int drawn = 0;
        for (int p = 0; p < document.PageCount; p++)
        {
            var page = document.Pages[p];
            var content = new StringBuilder();
            var widgets = Annotations(page).Where(a => Subtype(a) == "/Widget").ToList();
            drawn += widgets.Count(w => Draw(document, page, w, content));
            if (widgets.Count == 0) continue;
            Drop(page, a => Subtype(a) == "/Widget");
            AddContent(page, "", content.ToString());
        }
        return drawn;
    }

    // ---- XFDF ----

    public static readonly Dictionary<string, string> XfdfNames = new()
    {
        ["/Highlight"] = "highlight", ["/Underline"] = "underline", ["/StrikeOut"] = "strikeout", ["/Squiggly"] = "squiggly",
        ["/Square"] = "square", ["/Circle"] = "circle", ["/Line"] = "line", ["/Polygon"] = "polygon", ["/PolyLine"] = "polyline",
        ["/Ink"] = "ink", ["/Text"] = "text", ["/Caret"] = "caret", ["/FreeText"] = "freetext",
    };

    static double[]? Values(string? text)
    {
        if (text is null) return null;
        var parts = text.Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        var values = new double[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return null;
        return values;
    }

    /// <summary>One XFDF annotation as the view imports it; null when it is not one the view
    /// knows or cannot be placed.</summary>
    public static ImportedComment? Imported(XElement item, List<PageMap> maps)
    {
        string name = item.Name.LocalName;
        (ImportedKind Kind, MarkupKind Markup)? known = name switch
        {
            "highlight" => (ImportedKind.Markup, MarkupKind.Highlight),
            "underline" => (ImportedKind.Markup, MarkupKind.Underline),
            "strikeout" => (ImportedKind.Markup, MarkupKind.Strikeout),
            "squiggly" => (ImportedKind.Markup, MarkupKind.Squiggly),
            "square" => (ImportedKind.Square, default),
            "circle" => (ImportedKind.Circle, default),
            "line" => (ImportedKind.Line, default),
            "polygon" => (ImportedKind.Polygon, default),
            "polyline" => (ImportedKind.Polyline, default),
            "ink" => (ImportedKind.Ink, default),
            "text" => (ImportedKind.Note, default),
            "caret" => (ImportedKind.Caret, default),
            "freetext" => (ImportedKind.FreeText, default),
            _ => null,
        };
        if (known is not { } found
            || !int.TryParse((string?)item.Attribute("page"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int page)
            || page < 0 || page >= maps.Count)
            return null;

        var (kind, markup) = found;
        var map = maps[page];
        Point[] Points(double[] v) => Enumerable.Range(0, v.Length / 2).Select(i =>
        {
            var f = map.Fraction(v[2 * i], v[2 * i + 1]);
            return new Point(f.X * map.DisplayWidth, f.Y * map.DisplayHeight);
        }).ToArray();
        static Rect Bounds(IEnumerable<Point> points)
        {
            var all = points.ToList();
            return new Rect(new Point(all.Min(p => p.X), all.Min(p => p.Y)), new Point(all.Max(p => p.X), all.Max(p => p.Y)));
        }
        string? Child(string local) => item.Elements().FirstOrDefault(e => e.Name.LocalName == local)?.Value;

        var paths = new List<Point[]>();
        bool head = false;
        if (kind == ImportedKind.Line && Values((string?)item.Attribute("start")) is { Length: 2 } start
            && Values((string?)item.Attribute("end")) is { Length: 2 } end)
        {
            var ends = Points([.. start, .. end]);
            bool Arrow(string attribute) => ((string?)item.Attribute(attribute))?.Contains("Arrow", StringComparison.Ordinal) == true;
            head = Arrow("tail") || Arrow("head");
            if (!Arrow("tail") && head) Array.Reverse(ends);
            paths.Add(ends);
        }
        else if (kind is ImportedKind.Polygon or ImportedKind.Polyline && Values(Child("vertices")) is { Length: >= 4 } vertices)
            paths.Add(Points(vertices));
        else if (kind == ImportedKind.Ink)
            paths.AddRange(item.Descendants().Where(e => e.Name.LocalName == "gesture")
                .Select(g => Values(g.Value)).OfType<double[]>().Where(v => v.Length >= 4).Select(Points));
        if (kind is ImportedKind.Line or ImportedKind.Polygon or ImportedKind.Polyline or ImportedKind.Ink && paths.Count == 0)
            return null;

        var areas = new List<Rect>();
        if (kind == ImportedKind.Markup && Values((string?)item.Attribute("coords")) is { Length: >= 8 } quads)
            for (int i = 0; i + 8 <= quads.Length; i += 8)
                areas.Add(Bounds(Points(quads[i..(i + 8)])));
        if (areas.Count == 0 && Values((string?)item.Attribute("rect")) is { Length: 4 } rect)
            areas.Add(Bounds(Points(rect)));
        if (areas.Count == 0 && paths.Count > 0)
            areas.Add(Bounds(paths.SelectMany(p => p)));
        if (areas.Count == 0) return null;

        var color = Color.TryParse((string?)item.Attribute("color") ?? "", out var c) ? c : kind switch
        {
            ImportedKind.Markup => AnnotationColors.Markup(markup),
            ImportedKind.Note => AnnotationColors.Note,
            ImportedKind.FreeText => AnnotationColors.Text,
            _ => AnnotationColors.Shape,
        };
        double width = Values((string?)item.Attribute("width")) is [var w] ? w : 1;
        return new ImportedComment(page, kind, areas, paths, markup, color, width, head,
            Child("contents") ?? Child("contents-richtext") ?? "");
    }

    // ---- Attachments ----

    public static List<(string Name, int Page, PdfDictionary Spec)> Files(PdfDocument document)
    {
        var files = new List<(string Name, int Page, PdfDictionary Spec)>();
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        void Walk(PdfDictionary node)
        {
            if (!seen.Add(node)) return;
            if (Resolve(node.Elements["/Names"]) is PdfArray names)
                for (int i = 0; i + 1 < names.Elements.Count; i += 2)
                    if (Resolve(names.Elements[i + 1]) is PdfDictionary spec)
                        files.Add((FileName(spec, (Resolve(names.Elements[i]) as PdfString)?.Value ?? ""), -1, spec));
            if (Resolve(node.Elements["/Kids"]) is PdfArray kids)
                foreach (var kid in kids.Elements.Select(Resolve).OfType<PdfDictionary>())
                    Walk(kid);
        }
        if (Resolve(document.Internals.Catalog.Elements["/Names"]) is PdfDictionary catalogNames
            && Resolve(catalogNames.Elements["/EmbeddedFiles"]) is PdfDictionary tree)
            Walk(tree);
        for (int p = 0; p < document.PageCount; p++)
            foreach (var a in Annotations(document.Pages[p]).Where(a => Subtype(a) == "/FileAttachment"))
                if (Resolve(a.Elements["/FS"]) is PdfDictionary spec)
                    files.Add((FileName(spec, Text(a, "/Contents")), p, spec));
        return files;
    }

    static string FileName(PdfDictionary spec, string fallback) =>
        new[] { Text(spec, "/UF"), Text(spec, "/F"), fallback }.FirstOrDefault(n => n.Length > 0) ?? "";

    public static PdfDictionary? EmbeddedStream(PdfDictionary spec) =>
        Resolve(spec.Elements["/EF"]) is PdfDictionary files
            ? Resolve(files.Elements["/UF"] ?? files.Elements["/F"]) as PdfDictionary
            : null;

    public static long FileSize(PdfDictionary spec) =>
        EmbeddedStream(spec) is { } stream && Resolve(stream.Elements["/Params"]) is PdfDictionary parameters
            && Number(parameters.Elements["/Size"]) is { } size ? (long)size : -1;

    // ---- Outline ----

    /// <summary>Writes <paramref name="list"/> as the children of <paramref name="parent"/>; the
    /// number of entries shown under the parent when it is open.</summary>
    public static int AddBookmarks(PdfDocument document, PdfDictionary parent, List<Bookmark> list)
    {
        var items = list.Select(_ =>
        {
            var item = new PdfDictionary(document);
            document.Internals.AddObject(item);
            return item;
        }).ToList();
        int shown = 0;
        for (int i = 0; i < list.Count; i++)
        {
            var (bookmark, item) = (list[i], items[i]);
            item.Elements["/Title"] = new PdfString(bookmark.SerializedTitle ?? bookmark.Title, PdfStringEncoding.Unicode);
            item.Elements["/Parent"] = parent.Reference;
            if (i > 0) item.Elements["/Prev"] = items[i - 1].Reference;
            if (i < list.Count - 1) item.Elements["/Next"] = items[i + 1].Reference;
            if (bookmark.Page >= 0 && bookmark.Page < document.PageCount)
            {
                var page = document.Pages[bookmark.Page];
                var destination = new PdfArray(document);
                destination.Elements.Add(page.Reference!);
                destination.Elements.Add(new PdfName("/XYZ"));
                if (bookmark.Top is { } top)
                {
                    var (x, y) = new PageMap(page).At(0, top);
                    destination.Elements.Add(new PdfReal(x));
                    destination.Elements.Add(new PdfReal(y));
                }
                else
                {
                    destination.Elements.Add(PdfNull.Value);
                    destination.Elements.Add(PdfNull.Value);
                }
                destination.Elements.Add(PdfNull.Value);
                item.Elements["/Dest"] = destination;
            }
            else if (!string.IsNullOrWhiteSpace(bookmark.Uri))
                item.Elements["/A"] = new PdfDictionary
                {
                    Elements = { ["/S"] = new PdfName("/URI"), ["/URI"] = new PdfString(LinkAddress.ToAscii(bookmark.Uri)) },
                };
            int below = bookmark.Children.Count > 0 ? AddBookmarks(document, item, bookmark.Children) : 0;
            if (below > 0) item.Elements["/Count"] = new PdfInteger(bookmark.Open ? below : -below);
            shown += 1 + (bookmark.Open ? below : 0);
        }
        parent.Elements["/First"] = items[0].Reference;
        parent.Elements["/Last"] = items[^1].Reference;
        return shown;
    }

    // ---- Page content ----

    /// <summary>Adds a resource under a fresh name (<paramref name="prefix"/> and a number); the name.</summary>
    public static string AddResource(PdfPage page, string category, string prefix, PdfItem item)
    {
        if (Resolve(page.Elements["/Resources"]) is not PdfDictionary resources)
            page.Elements["/Resources"] = resources = new PdfDictionary();
        if (Resolve(resources.Elements[category]) is not PdfDictionary group)
            resources.Elements[category] = group = new PdfDictionary();
        int n = 1;
        while (group.Elements.ContainsKey(prefix + n)) n++;
        group.Elements[prefix + n] = item;
        return prefix + n;
    }

    /// <summary>Puts <paramref name="under"/> before the page's content and <paramref name="over"/>
    /// after it, the content kept in q … Q so that what it leaves set does not reach the marks.</summary>
    public static void AddContent(PdfPage page, string under, string over)
    {
        if (under.Length > 0 || over.Length > 0)
            page.Contents.PrependContent().CreateStream(Encoding.Latin1.GetBytes(under + (over.Length > 0 ? "q\n" : "")));
        if (over.Length > 0)
            page.Contents.AppendContent().CreateStream(Encoding.Latin1.GetBytes("Q\n" + over));
    }

    /// <summary>A mark the program added: its kind, the index of its BDC and EMC operators, and its properties.</summary>
    public sealed record Found(MarkKind Kind, int Begin, int End, string Properties);

    static readonly Regex MarkKey = new(@"/AwraqMark\s*/(\w+)", RegexOptions.CultureInvariant);

    public static List<Found> FindMarks(string text, List<ContentEngine.Op> ops)
    {
        var found = new List<Found>();
        for (int k = 0; k < ops.Count; k++)
        {
            if (ops[k].Name != "BDC") continue;
            string properties = text[ops[k].Start..ops[k].End];
            if (MarkKey.Match(properties) is not { Success: true } key || !Enum.TryParse<MarkKind>(key.Groups[1].Value, out var kind))
                continue;
            int depth = 0;
            for (int e = k; e < ops.Count; e++)
            {
                if (ops[e].Name is "BDC" or "BMC") depth++;
                else if (ops[e].Name == "EMC" && --depth == 0)
                {
                    found.Add(new Found(kind, k, e, properties));
                    break;
                }
            }
        }
        return found;
    }

    /// <summary>The text a mark takes up: all of a drawn mark; a wrapper's opening (BDC q … cm) and closing (Q EMC).</summary>
    public static IEnumerable<(int Start, int End)> Spans(List<ContentEngine.Op> ops, Found mark)
    {
        if (mark.Kind is not (MarkKind.Scale or MarkKind.Rotate))
        {
            yield return (ops[mark.Begin].Start, ops[mark.End].End);
            yield break;
        }
        // The wrapper opens with one q and one cm (see WrapContent); what follows is the page's own.
        int j = mark.Begin + 1, saves = 0;
        if (j < mark.End && ops[j].Name == "q") { saves++; j++; }
        if (j < mark.End && ops[j].Name == "cm") j++;
        yield return (ops[mark.Begin].Start, ops[j - 1].End);
        int k = mark.End - 1;
        for (; saves > 0 && k >= j && ops[k].Name == "Q"; k--) saves--;
        yield return (ops[k + 1].Start, ops[mark.End].End);
    }

    public static string Cut(string text, List<(int Start, int End)> cuts)
    {
        var kept = new StringBuilder();
        int at = 0;
        foreach (var (start, end) in cuts.OrderBy(c => c.Start))
        {
            if (start > at) kept.Append(text, at, start - at);
            at = Math.Max(at, end);
        }
        return kept.Append(text, at, text.Length - at).ToString();
    }

    /// <summary>Puts back the boxes a Scale or Rotate wrapper recorded.</summary>
    public static void RestoreBoxes(PdfPage page, string properties)
    {
        foreach (string key in new[] { "/MediaBox", "/CropBox" })
        {
            var box = Regex.Match(properties, Regex.Escape(key) + @"\s*\[([^\]]*)\]", RegexOptions.CultureInvariant);
            if (box.Success && Values(box.Groups[1].Value) is { Length: 4 } v)
                page.Elements[key] = Reals(v);
            else if (key == "/CropBox" && properties.Contains("/MediaBox", StringComparison.Ordinal))
                page.Elements.Remove(key);
        }
    }
}
