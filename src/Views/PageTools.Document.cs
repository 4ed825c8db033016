using System.Globalization;
using System.Security.Cryptography;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PdfApp.Localization;

namespace PdfApp.Views;

// Document-wide tools: properties, hidden data, protection and redaction.
internal static partial class PageTools
{
    /// <summary>The document's metadata, page sizes, version and tagging, for File › Info.</summary>
    public static DocumentInfo ReadInfo(byte[] pdf)
    {
        using var document = PdfReader.Open(new MemoryStream(pdf, writable: false), PdfDocumentOpenMode.Import);
        var info = document.Info;
        DateTime? When(string key) =>
            info.Elements.GetDateTime(key, DateTime.MinValue) is var date && date != DateTime.MinValue ? date : null;

        double width = 0, height = 0;
        bool mixed = false;
        for (int i = 0; i < document.PageCount; i++)
        {
            var map = new PdfAnnotationWriter.PageMap(document.Pages[i]);
            if (i == 0) (width, height) = (map.DisplayWidth, map.DisplayHeight);
            else if (Math.Abs(map.DisplayWidth - width) > 1 || Math.Abs(map.DisplayHeight - height) > 1) mixed = true;
        }

        // The catalog's /Version overrides the header when it names a later one.
        var catalog = document.Internals.Catalog;
        var version = string.Create(CultureInfo.InvariantCulture, $"{document.Version / 10}.{document.Version % 10}");
        var declared = catalog.Elements.GetName("/Version").TrimStart('/');
        if (string.CompareOrdinal(declared, version) > 0) version = declared;

        bool tagged = catalog.Elements.GetDictionary("/MarkInfo")?.Elements.GetBoolean("/Marked") == true
            || catalog.Elements.ContainsKey("/StructTreeRoot");

        return new DocumentInfo(info.Title, info.Author, info.Subject, info.Keywords, info.Creator, info.Producer,
            When("/CreationDate"), When("/ModDate"), document.PageCount, width, height, mixed, version, tagged);
    }

    /// <summary>Sets title, author, subject and keywords, and stamps the modification date.</summary>
    public static byte[] SetDescription(byte[] pdf, DocumentDescription description)
    {
        using var document = PdfReader.Open(new MemoryStream(pdf, writable: false), PdfDocumentOpenMode.Modify);
        var info = document.Info;
        void Set(string key, string value)
        {
            if (value.Length == 0) info.Elements.Remove(key);
            else info.Elements.SetString(key, value);
        }
        Set("/Title", description.Title);
        Set("/Author", description.Author);
        Set("/Subject", description.Subject);
        Set("/Keywords", description.Keywords);
        info.ModificationDate = DateTime.Now;
        return SaveWithFreshXmp(document);
    }

    /// <summary>Removes, per option, metadata, scripts, attachments, comments, links and bookmarks.
    /// <paramref name="removed"/> counts the items taken out.</summary>
    public static byte[] Sanitize(byte[] pdf, SanitizeOptions options, out int removed)
    {
        using var document = PdfReader.Open(new MemoryStream(pdf, writable: false), PdfDocumentOpenMode.Modify);
        var catalog = document.Internals.Catalog;
        int count = 0;

        if (options.Metadata) count += RemoveMetadata(document);

        var names = catalog.Elements.GetDictionary("/Names");
        if (options.Scripts)
        {
            count += RemoveNameTree(names, "/JavaScript");
            if (IsScript(catalog.Elements.GetObject("/OpenAction")))
            {
                catalog.Elements.Remove("/OpenAction");
                count++;
            }
            count += RemoveScriptActions(catalog);
            foreach (var field in FieldTree(catalog.Elements.GetDictionary("/AcroForm")?.Elements.GetArray("/Fields")))
                count += RemoveScriptActions(field);
        }
        if (options.Attachments) count += RemoveNameTree(names, "/EmbeddedFiles");
        if (names is { Elements.Count: 0 }) catalog.Elements.Remove("/Names");

        foreach (var page in document.Pages)
        {
            if (options.Scripts) count += RemoveScriptActions(page);
            if (page.Elements.GetArray("/Annots") is not { } annots) continue;

            var gone = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            foreach (var annotation in annots.Elements.Select(Resolve).OfType<PdfDictionary>())
            {
                string subtype = annotation.Elements.GetName("/Subtype");
                if ((options.Comments && MarkupSubtypes.Contains(subtype))
                    || (options.Links && subtype == "/Link")
                    || (options.Attachments && subtype == "/FileAttachment"))
                {
                    gone.Add(annotation);
                    count++;
                }
                else if (options.Scripts)
                {
                    count += RemoveScriptActions(annotation);
                }
            }

            // A pop-up goes with the comment it belongs to.
            for (int i = annots.Elements.Count - 1; i >= 0; i--)
            {
                if (Resolve(annots.Elements[i]) is not PdfDictionary annotation) continue;
                if (gone.Contains(annotation)
                    || (Resolve(annotation.Elements["/Parent"]) is PdfDictionary parent && gone.Contains(parent)))
                    annots.Elements.RemoveAt(i);
            }
        }

        if (options.Bookmarks && catalog.Elements.GetDictionary("/Outlines") is { } outlines)
        {
            count += OutlineItems(outlines.Elements.GetDictionary("/First"));
            catalog.Elements.Remove("/Outlines");
        }

        removed = count;
        return SaveWithFreshXmp(document);
    }

    /// <summary>Encrypts with the passwords, permissions and strength of <paramref name="protection"/>.</summary>
    public static byte[] Protect(byte[] pdf, PdfProtection protection)
    {
        using var document = PdfReader.Open(new MemoryStream(pdf, writable: false), PdfDocumentOpenMode.Modify);
        Encrypt(document, protection);
        return SaveWithFreshXmp(document);
    }

    /// <summary>Sets a document's passwords, permissions and strength for its next save.</summary>
    private static void Encrypt(PdfDocument document, PdfProtection protection)
    {
        var allowed = protection.Allowed;
        var security = document.SecuritySettings;
        security.UserPassword = protection.UserPassword;
        // Restrictions without an owner password would be lifted by anyone opening it with an empty one.
        security.OwnerPassword = protection.OwnerPassword.Length == 0 && allowed != PdfRights.All
            ? Convert.ToHexString(RandomNumberGenerator.GetBytes(16))
            : protection.OwnerPassword;
        security.PermitPrint = allowed.HasFlag(PdfRights.Print);
        security.PermitFullQualityPrint = allowed.HasFlag(PdfRights.PrintHigh);
        security.PermitExtractContent = allowed.HasFlag(PdfRights.Copy);
        security.PermitModifyDocument = allowed.HasFlag(PdfRights.Change);
        security.PermitAnnotations = allowed.HasFlag(PdfRights.Comment);
        security.PermitFormsFill = allowed.HasFlag(PdfRights.FillForms);
        security.PermitAssembleDocument = allowed.HasFlag(PdfRights.Assemble);
        if (protection.Aes256) document.SecurityHandler.SetEncryptionToV5();
        else document.SecurityHandler.SetEncryptionToV4UsingAES(true);
    }

    /// <summary>Blacks out <paramref name="areas"/> (fractions of the pages as shown), removing the text,
    /// pictures, drawings and annotations under them. A page whose content under an area cannot be taken
    /// out object by object becomes a picture at <paramref name="dpi"/> with the boxes burnt in.</summary>
    public static byte[] Redact(byte[] pdf, Dictionary<int, List<Avalonia.Rect>> areas, int dpi, out RedactReport report)
    {
        var boxes = new Dictionary<int, List<PdfAnnotationWriter.Box>>();
        using var document = PdfReader.Open(new MemoryStream(pdf, writable: false), PdfDocumentOpenMode.Modify);
        foreach (var (page, fractions) in areas)
        {
            var map = new PdfAnnotationWriter.PageMap(document.Pages[page]);
            boxes[page] = fractions.Select(map.Box).ToList();
        }

        // Objects wholly under an area go, taken out of the content by the content editor's rewriter so that the
        // rest keeps its bytes; a page where one lies partly under an area, or that the rewriter refuses, is drawn instead.
        var pictures = new Dictionary<int, RasterImage>();
        lock (PdfiumDocument.Gate)
        {
            using var pdfium = new PdfiumDocument(pdf);
            foreach (var (page, pageBoxes) in boxes)
            {
                var under = new List<int>();
                bool safe = true;
                foreach (var item in pdfium.Objects(page))
                {
                    switch (Under(item, pageBoxes))
                    {
                        case true: under.Add(item.Index); break;
                        case null: safe = false; break;
                    }
                }
                if (safe && under.Count > 0)
                    try { ContentEngine.Remove(document, document.Pages[page], pdfium.ContentObjects(page), under); }
                    catch (ContentEditException) { safe = false; }
                if (!safe) pictures[page] = Burnt(pdfium, page, areas[page], dpi);
            }
        }

        foreach (var (index, pageBoxes) in boxes)
        {
            var page = document.Pages[index];
            RemoveAnnotationsUnder(document, page, pageBoxes);
            if (pictures.TryGetValue(index, out var picture))
            {
                var image = PdfAnnotationWriter.ImageObject(document, picture);
                page.Contents.Elements.Clear();
                page.Elements["/Resources"] = new PdfDictionary(document)
                {
                    Elements = { ["/XObject"] = new PdfDictionary(document) { Elements = { ["/Page"] = image.Reference } } },
                };
                var place = new PdfAnnotationWriter.PageMap(page).UnitSquare(new Avalonia.Rect(0, 0, 1, 1));
                page.Contents.AppendContent().CreateStream(System.Text.Encoding.ASCII.GetBytes($"q {place} cm /Page Do Q"));
            }
            else
            {
                var black = string.Concat(pageBoxes.Select(b => string.Create(CultureInfo.InvariantCulture,
                    $"{PdfAnnotationWriter.N(b.X1)} {PdfAnnotationWriter.N(b.Y1)} {PdfAnnotationWriter.N(b.X2 - b.X1)} {PdfAnnotationWriter.N(b.Y2 - b.Y1)} re ")));
                AddContent(page, "q\n", "\nQ q 0 0 0 rg " + black + "f Q\n");
            }
        }
        report = new RedactReport(boxes.Count - pictures.Count, pictures.Count);
        return SaveWithFreshXmp(document);
    }

    /// <summary>Whether a page object lies under the areas: true wholly, false not at all, null partly.
    /// Text counts as under when an area covers its width and much of its height, since its bounds
    /// reach above and below the letters.</summary>
    private static bool? Under(PdfiumDocument.PageObject item, List<PdfAnnotationWriter.Box> boxes)
    {
        const double slack = 1;
        bool partly = false;
        foreach (var box in boxes)
        {
            double width = Math.Min(item.Right, box.X2) - Math.Max(item.Left, box.X1);
            double height = Math.Min(item.Top, box.Y2) - Math.Max(item.Bottom, box.Y1);
            if (width <= 0 || height <= 0) continue;
            bool across = item.Left >= box.X1 - slack && item.Right <= box.X2 + slack;
            if (item.Kind == PdfiumDocument.PageObjectKind.Text)
            {
                if (height < (item.Top - item.Bottom) * 0.3) continue;
                if (across) return true;
            }
            else if (across && item.Bottom >= box.Y1 - slack && item.Top <= box.Y2 + slack)
            {
                return true;
            }
            partly = true;
        }
        return partly ? null : false;
    }

    /// <summary>A page drawn at <paramref name="dpi"/> on white, without its annotations, with the areas black.</summary>
    private static RasterImage Burnt(PdfiumDocument pdfium, int page, List<Avalonia.Rect> fractions, int dpi)
    {
        var (width, height, bgra) = pdfium.Render(page, dpi / 72.0, false, false);
        var rgb = new byte[width * height * 3];
        for (int p = 0, q = 0; q < rgb.Length; p += 4, q += 3)
            for (int c = 0; c < 3; c++)
                rgb[q + c] = (byte)Math.Round((bgra[p + 2 - c] * bgra[p + 3] + 255.0 * (255 - bgra[p + 3])) / 255);
        foreach (var area in fractions)
        {
            int left = Math.Max(0, (int)Math.Floor(area.Left * width)), right = Math.Min(width, (int)Math.Ceiling(area.Right * width));
            int top = Math.Max(0, (int)Math.Floor(area.Top * height)), bottom = Math.Min(height, (int)Math.Ceiling(area.Bottom * height));
            for (int y = top; y < bottom; y++)
                Array.Clear(rgb, (y * width + left) * 3, Math.Max(0, right - left) * 3);
        }
        return new RasterImage(width, height, rgb, null);
    }

    /// <summary>Takes off a page the annotations that reach under the areas, and their fields.</summary>
    private static void RemoveAnnotationsUnder(PdfDocument document, PdfPage page, List<PdfAnnotationWriter.Box> boxes)
    {
        if (page.Elements.GetArray("/Annots") is not { } annots) return;
        var fields = document.Internals.Catalog.Elements.GetDictionary("/AcroForm")?.Elements.GetArray("/Fields");
        for (int i = annots.Elements.Count - 1; i >= 0; i--)
        {
            if (Resolve(annots.Elements[i]) is not PdfDictionary annotation
                || annotation.Elements.GetArray("/Rect") is not { Elements.Count: 4 } r) continue;
            double x1 = Math.Min(r.Elements.GetReal(0), r.Elements.GetReal(2)), x2 = Math.Max(r.Elements.GetReal(0), r.Elements.GetReal(2));
            double y1 = Math.Min(r.Elements.GetReal(1), r.Elements.GetReal(3)), y2 = Math.Max(r.Elements.GetReal(1), r.Elements.GetReal(3));
            if (!boxes.Any(b => x1 < b.X2 && b.X1 < x2 && y1 < b.Y2 && b.Y1 < y2)) continue;
            annots.Elements.RemoveAt(i);
            // A field goes from the form with its widget, and with it the value it holds; a widget
            // under a parent field takes the parent's value with it.
            var parent = annotation.Elements.GetDictionary("/Parent");
            parent?.Elements.Remove("/V");
            var owner = parent?.Elements.GetArray("/Kids") ?? fields;
            for (int k = (owner?.Elements.Count ?? 0) - 1; k >= 0; k--)
                if (ReferenceEquals(Resolve(owner!.Elements[k]), annotation)) owner.Elements.RemoveAt(k);
        }
    }

    /// <summary>The annotation subtypes that are comments (markup annotations, attachments aside).</summary>
    private static readonly HashSet<string> MarkupSubtypes =
    [
        "/Text", "/FreeText", "/Line", "/Square", "/Circle", "/Polygon", "/PolyLine", "/Highlight",
        "/Underline", "/Squiggly", "/StrikeOut", "/Stamp", "/Caret", "/Ink", "/Sound",
    ];

    /// <summary>Empties /Info and drops every XMP stream; returns how many entries and streams went.</summary>
    internal static int RemoveMetadata(PdfDocument document)
    {
        int count = document.Info.Elements.Count;
        document.Info.Elements.Clear();
        foreach (var item in document.Internals.GetAllObjects())
            if (item is PdfDictionary dictionary && dictionary.Elements.ContainsKey("/Metadata"))
            {
                dictionary.Elements.Remove("/Metadata");
                count++;
            }
        return count;
    }

    /// <summary>Saves, leaving out the old XMP packet: PDFsharp writes a new one from /Info
    /// on every save, and the replaced one would stay in the file unreferenced.</summary>
    internal static byte[] SaveWithFreshXmp(PdfDocument document)
    {
        document.Internals.Catalog.Elements.Remove("/Metadata");
        using var stream = new MemoryStream();
        document.Save(stream, closeStream: false);
        return stream.ToArray();
    }

    internal static PdfItem? Resolve(PdfItem? item) => item is PdfReference reference ? reference.Value : item;

    /// <summary>Whether an action, or one chained after it by /Next, runs JavaScript.</summary>
    private static bool IsScript(PdfItem? item) => Resolve(item) switch
    {
        PdfDictionary action => action.Elements.GetName("/S") == "/JavaScript" || IsScript(action.Elements["/Next"]),
        PdfArray actions => actions.Elements.Any(IsScript),
        _ => false,
    };

    /// <summary>Removes a dictionary's scripted /A action and scripted /AA triggers; returns how many.</summary>
    private static int RemoveScriptActions(PdfDictionary owner)
    {
        int count = 0;
        if (IsScript(owner.Elements["/A"]))
        {
            owner.Elements.Remove("/A");
            count++;
        }
        if (owner.Elements.GetDictionary("/AA") is { } triggers)
        {
            foreach (var key in triggers.Elements.Keys.Where(k => IsScript(triggers.Elements[k])).ToList())
            {
                triggers.Elements.Remove(key);
                count++;
            }
            if (triggers.Elements.Count == 0) owner.Elements.Remove("/AA");
        }
        return count;
    }

    /// <summary>Removes one tree from the /Names dictionary; returns the number of entries it held.</summary>
    private static int RemoveNameTree(PdfDictionary? names, string key)
    {
        if (names?.Elements.GetDictionary(key) is not { } tree) return 0;
        names.Elements.Remove(key);
        return NameTreeEntries(tree);
    }

    private static int NameTreeEntries(PdfDictionary node) =>
        (node.Elements.GetArray("/Names")?.Elements.Count ?? 0) / 2
        + (node.Elements.GetArray("/Kids")?.Elements.Select(Resolve).OfType<PdfDictionary>().Sum(NameTreeEntries) ?? 0);

    /// <summary>Every field dictionary of the form, parents and kids.</summary>
    private static IEnumerable<PdfDictionary> FieldTree(PdfArray? fields)
    {
        foreach (var field in fields?.Elements.Select(Resolve).OfType<PdfDictionary>() ?? [])
        {
            yield return field;
            foreach (var kid in FieldTree(field.Elements.GetArray("/Kids")))
                yield return kid;
        }
    }

    /// <summary>The number of outline items from <paramref name="first"/> on, with their children.</summary>
    private static int OutlineItems(PdfDictionary? first)
    {
        int count = 0;
        for (var item = first; item is not null; item = item.Elements.GetDictionary("/Next"))
            count += 1 + OutlineItems(item.Elements.GetDictionary("/First"));
        return count;
    }
}
