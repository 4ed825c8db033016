using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using static PdfApp.Views.PdfAnnotationWriter;

namespace PdfApp.Views;

/// <summary>
/// Page organisation and new documents. Each member takes a document's bytes and returns new
/// bytes; pages are numbered from 0. Documents are edited in place (PDFsharp's Modify mode), so
/// outlines, forms and annotations survive; geometry from the view is in fractions of the
/// displayed page.
/// </summary>
internal static partial class PageTools
{
    public static int PageCount(byte[] pdf)
    {
        using var document = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Import);
        return document.PageCount;
    }

    // ---- order of pages -------------------------------------------------

    /// <summary>Turns pages by ±90 or 180 degrees.</summary>
    public static byte[] Rotate(byte[] pdf, IReadOnlyList<int> pages, int degrees) => ModifyPages(pdf, document =>
    {
        foreach (int p in pages)
            document.Pages[p].Rotate = ((document.Pages[p].Rotate + degrees) % 360 + 360) % 360;
    });

    /// <summary>Removes pages, with the outline entries and links aimed at them.</summary>
    public static byte[] Delete(byte[] pdf, IReadOnlyList<int> pages) => ModifyPages(pdf, document =>
        Arrange(document, Enumerable.Range(0, document.PageCount).Where(p => !pages.Contains(p)).ToList()));

    /// <summary>An empty page at <paramref name="at"/>, the size of the page before it as displayed.</summary>
    public static byte[] InsertBlank(byte[] pdf, int at) => ModifyPages(pdf, document =>
    {
        var map = Map(document.Pages[Math.Max(0, at - 1)]);
        var page = document.Pages.Insert(at);
        page.MediaBox = Rectangle(0, 0, map.DisplayWidth, map.DisplayHeight);
    });

    /// <summary>Places all pages of another document at <paramref name="at"/>.</summary>
    public static byte[] Insert(byte[] pdf, int at, byte[] other, out int added)
    {
        int count = 0;
        var result = ModifyPages(pdf, document =>
        {
            using var source = PdfReader.Open(new MemoryStream(other, false), PdfDocumentOpenMode.Import);
            for (; count < source.PageCount; count++)
                document.Pages.Insert(at + count, source.Pages[count]);
        });
        added = count;
        return result;
    }

    /// <summary>Adds all pages of other documents at the end.</summary>
    public static byte[] Append(byte[] pdf, List<byte[]> others, out int added)
    {
        int count = 0;
        var result = ModifyPages(pdf, document =>
        {
            foreach (var other in others)
            {
                using var source = PdfReader.Open(new MemoryStream(other, false), PdfDocumentOpenMode.Import);
                foreach (var page in source.Pages)
                    document.Pages.Add(page);
                count += source.PageCount;
            }
        });
        added = count;
        return result;
    }

    /// <summary>A new file of the given pages, in the given order.</summary>
    public static byte[] Extract(byte[] pdf, IReadOnlyList<int> pages) =>
        ModifyPages(pdf, document => Arrange(document, pages.Distinct().ToList()));

    /// <summary>One file for every <paramref name="perFile"/> pages; First and Last count from 1.</summary>
    public static List<(int First, int Last, byte[] Bytes)> Split(byte[] pdf, int perFile)
    {
        int count = PageCount(pdf);
        var parts = new List<(int First, int Last, byte[] Bytes)>();
        for (int start = 0; start < count; start += perFile)
        {
            int end = Math.Min(count, start + perFile);
            parts.Add((start + 1, end, Extract(pdf, Enumerable.Range(start, end - start).ToList())));
        }
        return parts;
    }

    /// <summary>
    /// Moves pages as one block, in their order, to the insertion point <paramref name="target"/>
    /// (counted in the old numbering); <paramref name="first"/> is where the block now starts.
    /// </summary>
    public static byte[] Move(byte[] pdf, IReadOnlyList<int> pages, int target, out int first)
    {
        int start = target - pages.Count(p => p < target);
        first = start;
        return ModifyPages(pdf, document =>
        {
            var order = Enumerable.Range(0, document.PageCount).Where(p => !pages.Contains(p)).ToList();
            order.InsertRange(start, pages);
            Arrange(document, order);
        });
    }

    /// <summary>Copies of the pages, in order, after the last of them.</summary>
    public static byte[] Duplicate(byte[] pdf, IReadOnlyList<int> pages) => ModifyPages(pdf, document =>
    {
        using var source = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Import);
        for (int k = 0; k < pages.Count; k++)
            document.Pages.Insert(pages[^1] + 1 + k, source.Pages[pages[k]]);
    });

    /// <summary>Reverses the selected pages in their own places; one page means the whole file.</summary>
    public static byte[] Reverse(byte[] pdf, IReadOnlyList<int> pages) => ModifyPages(pdf, document =>
    {
        var order = Enumerable.Range(0, document.PageCount).ToList();
        var slots = pages.Count >= 2 ? pages.Order().ToList() : order.ToList();
        for (int k = 0; k < slots.Count; k++)
            order[slots[k]] = slots[^(k + 1)];
        Arrange(document, order);
    });

    public static byte[] Swap(byte[] pdf, int a, int b) => ModifyPages(pdf, document =>
    {
        var order = Enumerable.Range(0, document.PageCount).ToList();
        (order[a], order[b]) = (b, a);
        Arrange(document, order);
    });

    /// <summary>
    /// Puts pages of another document, from <paramref name="first"/> on, in place of the selected
    /// pages in order; outline entries and links aimed at a replaced page go to its replacement.
    /// </summary>
    public static byte[] Replace(byte[] pdf, IReadOnlyList<int> pages, byte[] other, int first, out int replaced)
    {
        int count = 0;
        var result = ModifyPages(pdf, document =>
        {
            using var source = PdfReader.Open(new MemoryStream(other, false), PdfDocumentOpenMode.Import);
            var order = Enumerable.Range(0, document.PageCount).ToList();
            var replacements = new Dictionary<int, int>();
            for (; count < Math.Min(pages.Count, source.PageCount - first); count++)
            {
                document.Pages.Add(source.Pages[first + count]);
                order[pages[count]] = replacements[pages[count]] = document.PageCount - 1;
            }
            Arrange(document, order, replacements);
        });
        replaced = count;
        return result;
    }

    /// <summary>
    /// Draws pages of another document over or under the targets' content, fitted to each
    /// displayed page: its first page on every target, or page k on target k.
    /// </summary>
    public static byte[] Overlay(byte[] pdf, IReadOnlyList<int> targets, byte[] other, bool under, bool firstOnly,
        out int used)
    {
        int count = 0;
        var result = ModifyPages(pdf, document =>
        {
            using var source = PdfReader.Open(new MemoryStream(other, false), PdfDocumentOpenMode.Import);
            (PdfDictionary Form, double W, double H)? shared = null;
            for (; count < targets.Count && (firstOnly || count < source.PageCount); count++)
            {
                var (form, w, h) = firstOnly
                    ? shared ??= PageForm(document, source.Pages[0])
                    : PageForm(document, source.Pages[count]);
                var page = document.Pages[targets[count]];
                var map = Map(page);
                double scale = Math.Min(map.DisplayWidth / w, map.DisplayHeight / h);
                double fw = w * scale / map.DisplayWidth, fh = h * scale / map.DisplayHeight;
                string draw = $"q {map.UnitSquare(new Avalonia.Rect((1 - fw) / 2, (1 - fh) / 2, fw, fh))} cm " +
                              $"{AddXObject(page, form)} Do Q";
                if (under)
                    AddContent(page, draw + "\n", null);
                else
                    AddContent(page, "q\n", "\nQ " + draw);
            }
        });
        used = count;
        return result;
    }

    // ---- geometry -------------------------------------------------------

    /// <summary>Sets the crop box to an area of the displayed page, within the media box.</summary>
    public static byte[] Crop(byte[] pdf, IReadOnlyList<int> pages, Avalonia.Rect fraction) => ModifyPages(pdf, document =>
    {
        foreach (int p in pages)
        {
            var page = document.Pages[p];
            var box = Map(page).Box(fraction);
            var media = page.MediaBox;
            page.CropBox = Rectangle(Math.Max(box.X1, Math.Min(media.X1, media.X2)), Math.Max(box.Y1, Math.Min(media.Y1, media.Y2)),
                Math.Min(box.X2, Math.Max(media.X1, media.X2)), Math.Min(box.Y2, Math.Max(media.Y1, media.Y2)));
        }
    });

    /// <summary>
    /// Gives pages a new displayed size in points, centred on the old one. With
    /// <paramref name="scale"/> the content (and its annotations) is scaled to fit; otherwise
    /// it keeps its size.
    /// </summary>
    public static byte[] Resize(byte[] pdf, Dictionary<int, (double W, double H)> sizes, bool scale, out int changed)
    {
        changed = sizes.Count;
        return ModifyPages(pdf, document =>
        {
            foreach (var (p, size) in sizes)
                Resize(document.Pages[p], size.W, size.H, scale);
        });
    }

    /// <summary>
    /// Scales pages to a paper size: <paramref name="orientation"/> 0 keeps each page's own
    /// orientation, 1 makes it portrait and 2 landscape.
    /// </summary>
    public static byte[] Resize(byte[] pdf, Dictionary<int, (double, double)> sizes, int orientation) =>
        ModifyPages(pdf, document =>
        {
            foreach (var (p, (w, h)) in sizes)
            {
                var map = Map(document.Pages[p]);
                bool landscape = orientation == 2 || orientation == 0 && map.DisplayWidth > map.DisplayHeight;
                double small = Math.Min(w, h), large = Math.Max(w, h);
                Resize(document.Pages[p], landscape ? large : small, landscape ? small : large, true);
            }
        });

    public static byte[] Resize(byte[] pdf, List<int> pages, double w, double h, bool scale) =>
        Resize(pdf, pages.ToDictionary(p => p, _ => (w, h)), scale, out _);

    /// <summary>Adds blank space (in points) around the displayed pages.</summary>
    public static byte[] AddMargins(byte[] pdf, IReadOnlyList<int> pages, double left, double top, double right,
        double bottom) => ModifyPages(pdf, document =>
    {
        foreach (int p in pages)
        {
            var page = document.Pages[p];
            var map = Map(page);
            double w = map.DisplayWidth, h = map.DisplayHeight;
            var box = map.Box(new Avalonia.Rect(-left / w, -top / h, (w + left + right) / w, (h + top + bottom) / h));
            page.MediaBox = Rectangle(box.X1, box.Y1, box.X2, box.Y2);
            page.CropBox = Rectangle(box.X1, box.Y1, box.X2, box.Y2);
        }
    });

    // ---- new documents --------------------------------------------------

    /// <summary>A document of empty pages, <paramref name="w"/> × <paramref name="h"/> points.</summary>
    public static byte[] Blank(double w, double h, int pages)
    {
        using var document = new PdfDocument();
        for (int i = 0; i < pages; i++)
            document.Pages.Add().MediaBox = Rectangle(0, 0, w, h);
        return ToBytes(document);
    }

    /// <summary>
    /// One document from PDFs (all their pages) and pictures (a page each), in order. A file that
    /// cannot be read throws <see cref="SourceException"/> naming it.
    /// </summary>
    public static byte[] Combine(List<string> paths, PictureLayout layout)
    {
        using var document = new PdfDocument();
        foreach (string path in paths)
        {
            try
            {
                if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    using var source = PdfReader.Open(path, PdfDocumentOpenMode.Import);
                    foreach (var page in source.Pages)
                        document.Pages.Add(page);
                }
                else
                {
                    AddPicture(document, Picture.FromFile(path), layout);
                }
            }
            catch (Exception ex)
            {
                throw new SourceException(Path.GetFileName(path), ex.Message);
            }
        }
        return ToBytes(document);
    }

    public static byte[] Combine(IReadOnlyList<Picture> pictures, PictureLayout layout)
    {
        using var document = new PdfDocument();
        foreach (var picture in pictures)
            AddPicture(document, picture, layout);
        return ToBytes(document);
    }

    // ---- helpers --------------------------------------------------------

    private static byte[] ModifyPages(byte[] pdf, Action<PdfDocument> edit)
    {
        using var document = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
        edit(document);
        return ToBytes(document);
    }

    private static byte[] ToBytes(PdfDocument document)
    {
        using var stream = new MemoryStream();
        document.Save(stream, closeStream: false);
        return stream.ToArray();
    }


    private static PdfRectangle Rectangle(double x1, double y1, double x2, double y2) =>
        new(new XPoint(x1, y1), new XPoint(x2, y2));

    /// <summary>The page's map, read without PDFsharp's <c>CropBox</c> getter, which would
    /// leave an empty /CropBox behind on a page that has none.</summary>
    private static PageMap Map(PdfPage page)
    {
        var box = page.Elements.GetRectangle("/CropBox") is { IsZero: false } crop ? crop : page.MediaBox;
        return new PageMap(Math.Min(box.X1, box.X2), Math.Min(box.Y1, box.Y2),
            Math.Max(box.X1, box.X2), Math.Max(box.Y1, box.Y2), (page.Rotate % 360 + 360) % 360);
    }

    /// <summary>
    /// Puts the pages in the given order (old indices). Pages left out are dropped: outline
    /// entries and links aimed at one go to its replacement when it has one, or are removed.
    /// </summary>
    private static void Arrange(PdfDocument document, List<int> order, Dictionary<int, int>? replacements = null)
    {
        var kids = document.Pages.Elements.GetArray("/Kids")!;
        var pages = kids.Elements.ToList();
        kids.Elements.Clear();
        foreach (int p in order)
            kids.Elements.Add(pages[p]);
        document.Pages.Elements.SetInteger("/Count", order.Count);

        var gone = new Dictionary<PdfDictionary, PdfItem?>(ReferenceEqualityComparer.Instance);
        for (int p = 0; p < pages.Count; p++)
            if (!order.Contains(p) && Resolve(pages[p]) is PdfDictionary page)
                gone[page] = replacements?.TryGetValue(p, out int to) == true ? pages[to] : null;
        if (gone.Count == 0)
            return;

        // False when the item's destination is a dropped page with no replacement.
        bool Aimed(PdfDictionary item)
        {
            var dest = Resolve(item.Elements["/Dest"]) as PdfArray
                ?? (Resolve(item.Elements["/A"]) is PdfDictionary action && action.Elements.GetName("/S") == "/GoTo"
                    ? Resolve(action.Elements["/D"]) as PdfArray : null);
            if (dest is not { Elements.Count: > 0 } || Resolve(dest.Elements[0]) is not PdfDictionary target
                || !gone.TryGetValue(target, out var replacement))
                return true;
            if (replacement is null)
                return false;
            dest.Elements[0] = replacement;
            return true;
        }

        foreach (var page in document.Pages)
            if (Resolve(page.Elements["/Annots"]) is PdfArray annots)
                for (int i = annots.Elements.Count - 1; i >= 0; i--)
                    if (Resolve(annots.Elements[i]) is PdfDictionary link && link.Elements.GetName("/Subtype") == "/Link"
                        && !Aimed(link))
                        annots.Elements.RemoveAt(i);

        if (Resolve(document.Internals.Catalog.Elements["/Outlines"]) is PdfDictionary outlines)
            Prune(outlines, Aimed, true);
    }

    /// <summary>
    /// Keeps the outline entries under <paramref name="parent"/> that <paramref name="keep"/>
    /// accepts; a removed entry's own entries take its place. Returns the visible count.
    /// </summary>
    private static int Prune(PdfDictionary parent, Func<PdfDictionary, bool> keep, bool root)
    {
        var kept = new List<PdfDictionary>();
        foreach (var item in Children(parent))
        {
            Prune(item, keep, false);
            if (keep(item))
                kept.Add(item);
            else
                kept.AddRange(Children(item));
        }

        int visible = 0;
        for (int i = 0; i < kept.Count; i++)
        {
            var item = kept[i];
            item.Elements["/Parent"] = parent.Reference;
            if (i > 0) item.Elements["/Prev"] = kept[i - 1].Reference; else item.Elements.Remove("/Prev");
            if (i < kept.Count - 1) item.Elements["/Next"] = kept[i + 1].Reference; else item.Elements.Remove("/Next");
            visible += 1 + Math.Max(0, item.Elements.GetInteger("/Count"));
        }
        if (kept.Count == 0)
        {
            parent.Elements.Remove("/First");
            parent.Elements.Remove("/Last");
            parent.Elements.Remove("/Count");
            return 0;
        }
        parent.Elements["/First"] = kept[0].Reference;
        parent.Elements["/Last"] = kept[^1].Reference;
        // A closed entry counts its entries as negative.
        parent.Elements.SetInteger("/Count", !root && parent.Elements.GetInteger("/Count") < 0 ? -visible : visible);
        return visible;
    }

    private static List<PdfDictionary> Children(PdfDictionary parent)
    {
        var list = new List<PdfDictionary>();
        for (var item = Resolve(parent.Elements["/First"]) as PdfDictionary;
             item is not null && !list.Contains(item);
             item = Resolve(item.Elements["/Next"]) as PdfDictionary)
            list.Add(item);
        return list;
    }

    /// <summary>Adds content before and after a page's own.</summary>
    private static void AddContent(PdfPage page, string? before, string? after)
    {
        if (before is not null)
            page.Contents.PrependContent().CreateStream(Encoding.ASCII.GetBytes(before));
        if (after is not null)
            page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(after));
    }

    /// <summary>Names an XObject in the page's resources and returns the name.</summary>
    private static string AddXObject(PdfPage page, PdfDictionary xobject)
    {
        if (Resolve(page.Resources.Elements["/XObject"]) is not PdfDictionary names)
            page.Resources.Elements["/XObject"] = names = new PdfDictionary();
        int n = 0;
        while (names.Elements.ContainsKey($"/Pg{n}") && Resolve(names.Elements[$"/Pg{n}"]) != xobject)
            n++;
        names.Elements[$"/Pg{n}"] = xobject.Reference;
        return $"/Pg{n}";
    }

    /// <summary>
    /// A page of another document as a Form XObject of this one that draws it upright (its
    /// /Rotate applied) in the unit square, with its displayed size in points.
    /// </summary>
    private static (PdfDictionary Form, double W, double H) PageForm(PdfDocument document, PdfPage source)
    {
        // PDFsharp brings the page over with everything its content uses; only that is kept.
        var page = document.Pages.Add(source);
        document.Pages.RemoveAt(document.PageCount - 1);
        var map = Map(page);
        using var content = new MemoryStream();
        foreach (var item in page.Contents.Elements)
            if (Resolve(item) is PdfDictionary { Stream: { } stream })
            {
                content.Write(stream.UnfilteredValue);
                content.WriteByte((byte)'\n');
            }

        // Page space to the displayed page, as fractions with y up.
        (double X, double Y) Upright(double x, double y)
        {
            var f = map.Fraction(x, y);
            return (f.X, 1 - f.Y);
        }
        var (ex, ey) = Upright(0, 0);
        var (ax, ay) = Upright(1, 0);
        var (cx, cy) = Upright(0, 1);
        var box = map.Box(new Avalonia.Rect(0, 0, 1, 1));

        var form = new PdfDictionary(document);
        form.CreateStream(Deflate(content.ToArray()));
        form.Elements["/Type"] = new PdfName("/XObject");
        form.Elements["/Subtype"] = new PdfName("/Form");
        form.Elements["/BBox"] = Reals(box.X1, box.Y1, box.X2, box.Y2);
        form.Elements["/Matrix"] = Reals(ax - ex, ay - ey, cx - ex, cy - ey, ex, ey);
        form.Elements["/Filter"] = new PdfName("/FlateDecode");
        if (page.Elements["/Resources"] is { } resources)
            form.Elements["/Resources"] = resources;
        document.Internals.AddObject(form);
        return (form, map.DisplayWidth, map.DisplayHeight);
    }

    /// <summary>
    /// Gives a page a new displayed size, centred on the old visible box. When scaling, the
    /// content is wrapped in a <c>q … cm … Q</c> tagged as <see cref="MarkKind.Scale"/> (see
    /// <see cref="WrapContent"/>) and the annotations move with it.
    /// </summary>
    private static void Resize(PdfPage page, double w, double h, bool scale)
    {
        var map = Map(page);
        var old = map.Box(new Avalonia.Rect(0, 0, 1, 1));
        if (page.Rotate % 180 != 0)
            (w, h) = (h, w);
        double cx = (old.X1 + old.X2) / 2, cy = (old.Y1 + old.Y2) / 2;
        double s = Math.Min(w / (old.X2 - old.X1), h / (old.Y2 - old.Y1));
        double tx = cx - s * cx, ty = cy - s * cy;
        if (scale)
            WrapContent(page, MarkKind.Scale, $"{N(s)} 0 0 {N(s)} {N(tx)} {N(ty)}");
        page.MediaBox = Rectangle(cx - w / 2, cy - h / 2, cx + w / 2, cy + h / 2);
        page.CropBox = Rectangle(cx - w / 2, cy - h / 2, cx + w / 2, cy + h / 2);
        foreach (string stale in new[] { "/TrimBox", "/BleedBox", "/ArtBox" })
            page.Elements.Remove(stale);
        if (!scale)
            return;

        void Move(PdfArray? points)
        {
            for (int i = 0; points is not null && i + 1 < points.Elements.Count; i += 2)
            {
                points.Elements[i] = new PdfReal(s * points.Elements.GetReal(i) + tx);
                points.Elements[i + 1] = new PdfReal(s * points.Elements.GetReal(i + 1) + ty);
            }
        }
        if (Resolve(page.Elements["/Annots"]) is not PdfArray annots)
            return;
        foreach (var item in annots.Elements)
        {
            if (Resolve(item) is not PdfDictionary annotation)
                continue;
            foreach (string key in new[] { "/Rect", "/QuadPoints", "/Vertices", "/L", "/CL" })
                Move(Resolve(annotation.Elements[key]) as PdfArray);
            if (Resolve(annotation.Elements["/InkList"]) is PdfArray ink)
                foreach (var stroke in ink.Elements)
                    Move(Resolve(stroke) as PdfArray);
        }
    }

    /// <summary>
    /// A page holding a picture, fitted within the margin and centred. The page is the layout's
    /// paper turned as it asks, or with a 0 × 0 layout the picture's own size at 96 dpi.
    /// </summary>
    private static void AddPicture(PdfDocument document, Picture picture, PictureLayout layout)
    {
        double pw = picture.Width * 0.75, ph = picture.Height * 0.75;
        double m = layout.Margin, w, h;
        if (layout.W <= 0 || layout.H <= 0)
        {
            (w, h) = (pw + 2 * m, ph + 2 * m);
        }
        else
        {
            bool landscape = layout.Orientation == PictureOrientation.Landscape
                || layout.Orientation == PictureOrientation.MatchPicture && pw > ph;
            double small = Math.Min(layout.W, layout.H), large = Math.Max(layout.W, layout.H);
            (w, h) = landscape ? (large, small) : (small, large);
        }
        var page = document.Pages.Add();
        page.MediaBox = Rectangle(0, 0, w, h);
        double s = Math.Min((w - 2 * m) / pw, (h - 2 * m) / ph);
        string name = AddXObject(page, ImageObject(document, picture.Raster));
        AddContent(page, null,
            $"q {N(pw * s)} 0 0 {N(ph * s)} {N((w - pw * s) / 2)} {N((h - ph * s) / 2)} cm {name} Do Q");
    }
}
