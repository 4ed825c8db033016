using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;
using SkiaSharp;
using Dict = PdfApp.Views.RawPdf.Dict;
using Name = PdfApp.Views.RawPdf.Name;
using Ref = PdfApp.Views.RawPdf.Ref;
using Str = PdfApp.Views.RawPdf.Str;

namespace PdfApp.Views;

internal static partial class PageTools
{
    /// <summary>The room kept for the final <c>/ByteRange</c>: four numbers of up to ten digits.</summary>
    private const int ByteRangeRoom = 36;

    /// <summary>
    ///     Whether a signature can be appended to the file as it is, leaving every byte before it
    ///     alone: <see cref="RawPdf" /> reads it (so it is not encrypted and its cross reference can be
    ///     followed and extended), and its catalog and first page are there.
    /// </summary>
    public static bool CanAppendSignature(byte[] exact)
    {
        try
        {
            var pdf = new RawPdf(exact);
            return pdf.Load(pdf.Root.Number, out _) is Dict && pdf.Page(0) != null;
        }
        catch (NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    ///     Signs a file by appending an incremental update to its exact bytes: the signature
    ///     dictionary, a signature field that is its own widget, the page's <c>/Annots</c>, the
    ///     <c>/AcroForm</c> with <c>/SigFlags 3</c> and a cross-reference section of the file's own
    ///     kind pointing back at the one before. The signatures already in the file cover bytes that
    ///     do not change, so they stay intact; the new field goes last in <c>/Fields</c>, which is the
    ///     order PDFium lists signatures in. Throws <see cref="NotSupportedException" /> for a file
    ///     this cannot be done to.
    /// </summary>
    public static byte[] SignAppended(byte[] exact, X509Certificate2 certificate, SignRequest request)
    {
        var pdf = new RawPdf(exact);
        var catalog = pdf.Load(pdf.Root.Number, out _) as Dict
                      ?? throw new NotSupportedException("This PDF cannot be added to: the catalog is missing.");
        var page = pdf.Page(Math.Max(0, request.Page));
        var update = new Appendix(exact, pdf.Size);
        var signature = update.New();
        var field = update.New();

        // The form: its field list gains the new field at its end.
        var form = Held(pdf, catalog["AcroForm"], out var formHolder) as Dict ?? new Dict();
        var fields = Held(pdf, form["Fields"], out var fieldsHolder) as List<object> ?? new List<object>();
        var taken = fields.Select(f => pdf.Resolve(f) is Dict d && d["T"] is Str t ? Encoding.Latin1.GetString(t.Bytes) : null)
            .ToHashSet();
        var number = 1;
        while (taken.Contains("Signature" + number)) number++;

        var widget = new Dict();
        widget["Type"] = new Name("Annot");
        widget["Subtype"] = new Name("Widget");
        widget["FT"] = new Name("Sig");
        widget["T"] = TextString("Signature" + number);
        widget["V"] = signature;
        widget["F"] = 132L; // Print and Locked.
        widget["P"] = page.Reference;
        widget["Rect"] = new List<object> { 0L, 0L, 0L, 0L };
        if (request is { Page: >= 0, Area: { } area })
        {
            var box = page.CropBox is { } crop && Math.Abs(crop[2] - crop[0]) >= 1 && Math.Abs(crop[3] - crop[1]) >= 1
                ? crop
                : page.MediaBox ?? [0, 0, 612, 792];
            var map = new PdfAnnotationWriter.PageMap(Math.Min(box[0], box[2]), Math.Min(box[1], box[3]),
                Math.Max(box[0], box[2]), Math.Max(box[1], box[3]), page.Rotate);
            var place = map.Box(area);
            var rect = new List<object> { place.X1, place.Y1, place.X2, place.Y2 };
            widget["Rect"] = rect;
            if (request.Picture != null)
            {
                var normal = new Dict();
                normal["N"] = Appearance(update, rect, map.UnitSquare(area), request.Picture);
                widget["AP"] = normal;
            }
        }
        update.Put(field, widget);

        fields.Add(field);
        if (fieldsHolder != null) update.Put(fieldsHolder, fields);
        else form["Fields"] = fields;
        form["SigFlags"] = 3L;
        if (formHolder != null) update.Put(formHolder, form);
        else
        {
            catalog["AcroForm"] = form;
            update.Put(pdf.Root, catalog);
        }

        var annots = Held(pdf, page.Dictionary["Annots"], out var annotsHolder) as List<object> ?? new List<object>();
        annots.Add(field);
        if (annotsHolder != null) update.Put(annotsHolder, annots);
        else
        {
            page.Dictionary["Annots"] = annots;
            update.Put(page.Reference, page.Dictionary);
        }

        // The signature itself, with room for the byte range and the signature value.
        var room = Cms(certificate, [0]).Length + 256;
        var values = new Dict();
        values["Type"] = new Name("Sig");
        values["Filter"] = new Name("Adobe.PPKLite");
        values["SubFilter"] = new Name("adbe.pkcs7.detached");
        values["Reason"] = TextString(request.Reason);
        values["Location"] = TextString(request.Location);
        values["ContactInfo"] = TextString(request.Contact);
        var now = DateTimeOffset.Now;
        values["M"] = TextString(now.ToString("'D:'yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                           + (now.Offset < TimeSpan.Zero ? "-" : "+") + now.Offset.ToString("hh\\'mm\\'", CultureInfo.InvariantCulture));
        var (rangeAt, contentsAt) = update.PutSignature(signature, values, room);

        var file = update.Finish(pdf);
        var contentsEnd = contentsAt + 2 * room + 2;
        var text = new StringBuilder();
        RawPdf.Write(text, new List<object> { 0L, contentsAt, contentsEnd, file.Length - contentsEnd });
        Encoding.ASCII.GetBytes(text.ToString().PadRight(ByteRangeRoom), file.AsSpan((int)rangeAt));

        var signed = new byte[file.Length - (contentsEnd - contentsAt)];
        file.AsSpan(0, (int)contentsAt).CopyTo(signed);
        file.AsSpan((int)contentsEnd).CopyTo(signed.AsSpan((int)contentsAt));
        var value = new byte[room];
        Cms(certificate, signed).CopyTo(value, 0);
        text.Clear();
        RawPdf.Write(text, new Str(value));
        Encoding.ASCII.GetBytes(text.ToString(), file.AsSpan((int)contentsAt));
        return file;
    }

    /// <summary>
    ///     Signs by writing the document anew with PDFsharp's own signing, so signatures already in
    ///     it no longer match. <see cref="SignRequest.Area" /> is in fractions of the page shown, top
    ///     left first, and becomes a rectangle in the page's points from the bottom left; a page of
    ///     -1 makes the signature invisible. The result is encrypted when a protection is given.
    /// </summary>
    public static byte[] Sign(byte[] source, X509Certificate2 certificate, SignRequest request, PdfProtection? protection)
    {
        using var document = PdfReader.Open(new MemoryStream(source), PdfDocumentOpenMode.Modify);
        var visible = request is { Page: >= 0, Area: not null };
        var place = visible ? new PdfAnnotationWriter.PageMap(document.Pages[request.Page]).Box(request.Area!.Value) : default;
        var options = new DigitalSignatureOptions
        {
            Reason = request.Reason,
            Location = request.Location,
            ContactInfo = request.Contact,
            AppName = "Awraq PDF",
            PageIndex = Math.Max(0, request.Page),
            Rectangle = visible ? new XRect(place.X1, place.Y1, place.X2 - place.X1, place.Y2 - place.Y1) : default,
            AppearanceHandler = visible && request.Picture != null ? new PictureAppearance(request.Picture) : null
        };
        DigitalSignatureHandler.ForDocument(document,
            new PdfSharpDefaultSigner(certificate, PdfMessageDigestType.SHA256, null), options);

        if (protection != null)
            Encrypt(document, protection);

        using var output = new MemoryStream();
        document.Save(output, false);
        return output.ToArray();
    }

    /// <summary>A detached CMS signature over the bytes, with SHA-256 and the certificate's chain.</summary>
    private static byte[] Cms(X509Certificate2 certificate, byte[] signed)
    {
        var cms = new SignedCms(new ContentInfo(signed), true);
        var signer = new CmsSigner(certificate)
        {
            DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"),
            IncludeOption = X509IncludeOption.WholeChain
        };
        signer.SignedAttributes.Add(new Pkcs9SigningTime());
        cms.ComputeSignature(signer);
        return cms.Encode();
    }

    /// <summary>A value as it is in the file, and the object that holds it when it is one of its own.</summary>
    private static object? Held(RawPdf pdf, object? value, out Ref? holder)
    {
        holder = value as Ref;
        return holder != null ? pdf.Load(holder.Number, out _) : value;
    }

    /// <summary>A text string: plain when it is ASCII, else UTF-16 with its byte-order mark.</summary>
    private static Str TextString(string text)
        => new(text.All(char.IsAscii) ? Encoding.ASCII.GetBytes(text) : [0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes(text)]);

    /// <summary>
    ///     The widget's normal appearance: the PNG drawn over the widget's rectangle, upright on the
    ///     page as shown, with its transparency kept as a soft mask.
    /// </summary>
    private static Ref Appearance(Appendix update, List<object> rect, string unitSquare, byte[] png)
    {
        using var codec = SKCodec.Create(new MemoryStream(png))
                          ?? throw new InvalidDataException("The signature picture cannot be read.");
        using var bitmap = SKBitmap.Decode(codec, new SKImageInfo(codec.Info.Width, codec.Info.Height,
            SKColorType.Rgba8888, SKAlphaType.Unpremul));
        var pixels = bitmap.Bytes;
        var rgb = new byte[bitmap.Width * bitmap.Height * 3];
        var alpha = new byte[bitmap.Width * bitmap.Height];
        for (var i = 0; i < alpha.Length; i++)
        {
            rgb[i * 3] = pixels[i * 4];
            rgb[i * 3 + 1] = pixels[i * 4 + 1];
            rgb[i * 3 + 2] = pixels[i * 4 + 2];
            alpha[i] = pixels[i * 4 + 3];
        }

        Dict Image(string colors)
        {
            var image = new Dict();
            image["Type"] = new Name("XObject");
            image["Subtype"] = new Name("Image");
            image["Width"] = (long)bitmap.Width;
            image["Height"] = (long)bitmap.Height;
            image["ColorSpace"] = new Name(colors);
            image["BitsPerComponent"] = 8L;
            image["Filter"] = new Name("FlateDecode");
            image["Interpolate"] = true;
            return image;
        }

        var mask = update.New();
        update.PutStream(mask, Image("DeviceGray"), PdfAnnotationWriter.Deflate(alpha));
        var picture = update.New();
        var color = Image("DeviceRGB");
        color["SMask"] = mask;
        update.PutStream(picture, color, PdfAnnotationWriter.Deflate(rgb));

        var names = new Dict();
        names["Im0"] = picture;
        var resources = new Dict();
        resources["XObject"] = names;
        var form = new Dict();
        form["Type"] = new Name("XObject");
        form["Subtype"] = new Name("Form");
        form["BBox"] = rect;
        form["Resources"] = resources;
        var appearance = update.New();
        update.PutStream(appearance, form, Encoding.ASCII.GetBytes($"q {unitSquare} cm /Im0 Do Q"));
        return appearance;
    }

    /// <summary>Draws the signature's PNG over the whole of its rectangle, in the appearance's own space.</summary>
    private sealed class PictureAppearance(byte[] png) : IAnnotationAppearanceHandler
    {
        public void DrawAppearance(XGraphics gfx, XRect rect)
        {
            using var image = XImage.FromStream(new MemoryStream(png));
            gfx.DrawImage(image, 0, 0, rect.Width, rect.Height);
        }
    }

    /// <summary>An incremental update being written after the exact bytes of a file.</summary>
    private sealed class Appendix
    {
        private readonly MemoryStream _output = new();
        private readonly SortedDictionary<int, (long Offset, int Generation)> _written = new();
        private int _next;

        public Appendix(byte[] exact, int size)
        {
            _next = size;
            _output.Write(exact);
            if (exact.Length == 0 || exact[^1] is not ((byte)'\n' or (byte)'\r')) _output.WriteByte((byte)'\n');
        }

        public Ref New() => new(_next++, 0);

        public void Put(Ref reference, object value)
        {
            var text = Begin(reference);
            RawPdf.Write(text, value);
            Add(text.Append("\nendobj\n"));
        }

        public void PutStream(Ref reference, Dict dictionary, byte[] data)
        {
            dictionary["Length"] = (long)data.Length;
            var text = Begin(reference);
            RawPdf.Write(text, dictionary);
            Add(text.Append("\nstream\n"));
            _output.Write(data);
            Add(new StringBuilder("\nendstream\nendobj\n"));
        }

        /// <summary>Writes the signature dictionary with its two placeholders, and gives where they are.</summary>
        public (long ByteRange, long Contents) PutSignature(Ref reference, Dict values, int room)
        {
            var text = Begin(reference).Append("<< /ByteRange ");
            var range = _output.Length + text.Length;
            text.Append("[0 0 0 0]".PadRight(ByteRangeRoom)).Append(" /Contents ");
            var contents = _output.Length + text.Length;
            text.Append('<').Append('0', 2 * room).Append('>');
            foreach (var pair in values.Items)
            {
                text.Append(' ');
                RawPdf.Write(text, new Name(pair.Key));
                text.Append(' ');
                RawPdf.Write(text, pair.Value);
            }
            Add(text.Append(" >>\nendobj\n"));
            return (range, contents);
        }

        /// <summary>
        ///     Ends the update with a cross-reference section of the kind the file uses, whose
        ///     <c>/Prev</c> is the section before, and gives the whole file.
        /// </summary>
        public byte[] Finish(RawPdf pdf)
        {
            var trailer = new Dict();
            trailer["Root"] = pdf.Root;
            if (pdf.Info != null) trailer["Info"] = pdf.Info;
            if (pdf.Id != null) trailer["ID"] = pdf.Id;
            trailer["Prev"] = pdf.StartXref;
            var start = _output.Length;
            if (pdf.UsesXrefStream)
            {
                var self = New();
                _written[self.Number] = (start, 0);
                trailer["Type"] = new Name("XRef");
                trailer["Size"] = (long)Math.Max(pdf.Size, _next);
                trailer["Index"] = Runs().SelectMany(run => new object[] { (long)run[0].Key, (long)run.Count }).ToList();
                trailer["W"] = new List<object> { 1L, 4L, 2L };
                var rows = new MemoryStream();
                foreach (var (_, (offset, generation)) in _written)
                    rows.Write([1, (byte)(offset >> 24), (byte)(offset >> 16), (byte)(offset >> 8), (byte)offset,
                        (byte)(generation >> 8), (byte)generation]);
                PutStream(self, trailer, rows.ToArray());
            }
            else
            {
                var text = new StringBuilder("xref\n");
                foreach (var run in Runs())
                {
                    text.Append(CultureInfo.InvariantCulture, $"{run[0].Key} {run.Count}\n");
                    foreach (var (_, (offset, generation)) in run)
                        text.Append(CultureInfo.InvariantCulture, $"{offset:D10} {generation:D5} n\r\n");
                }
                trailer["Size"] = (long)Math.Max(pdf.Size, _next);
                text.Append("trailer\n");
                RawPdf.Write(text, trailer);
                Add(text.Append('\n'));
            }
            Add(new StringBuilder(string.Create(CultureInfo.InvariantCulture, $"startxref\n{start}\n%%EOF\n")));
            return _output.ToArray();
        }

        /// <summary>The objects written, in runs of consecutive numbers.</summary>
        private List<List<KeyValuePair<int, (long Offset, int Generation)>>> Runs()
        {
            var runs = new List<List<KeyValuePair<int, (long, int)>>>();
            foreach (var entry in _written)
            {
                if (runs.Count == 0 || runs[^1][^1].Key + 1 != entry.Key) runs.Add([]);
                runs[^1].Add(entry);
            }
            return runs;
        }

        private StringBuilder Begin(Ref reference)
        {
            _written[reference.Number] = (_output.Length, reference.Generation);
            return new StringBuilder(string.Create(CultureInfo.InvariantCulture,
                $"{reference.Number} {reference.Generation} obj\n"));
        }

        private void Add(StringBuilder text) => _output.Write(Encoding.Latin1.GetBytes(text.ToString()));
    }
}
