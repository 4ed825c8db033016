using System.Security.Cryptography;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace PdfApp.Views;

/// <summary>Reduce File Size: smaller pictures, merged duplicates, and optionally no extras or metadata.</summary>
internal static class PdfShrinker
{
    /// <summary>Returns the smaller file and fills <paramref name="report"/> with what was done.</summary>
    public static byte[] Shrink(byte[] pdf, ShrinkOptions options, ShrinkReport report)
    {
        using var document = PdfReader.Open(new MemoryStream(pdf, writable: false), PdfDocumentOpenMode.Modify);
        if (options.Resolution > 0)
            report.ImagesReduced = ReducePictures(document, options.Resolution, options.Quality);

        if (options.DropExtras)
        {
            // Unused objects need nothing here: PDFsharp writes only what the document reaches.
            foreach (var item in document.Internals.GetAllObjects().OfType<PdfDictionary>())
            {
                item.Elements.Remove("/PieceInfo");
                if (item.Elements.GetName("/Type") == "/Page") item.Elements.Remove("/Thumb");
            }
        }
        if (options.DropMetadata) PageTools.RemoveMetadata(document);

        report.DuplicatesMerged = MergeDuplicates(document);
        document.Options.Layout = PdfWriterLayout.Compact;
        return PageTools.SaveWithFreshXmp(document);
    }

    /// <summary>Re-encodes as JPEG every picture drawn at more than <paramref name="dpi"/>;
    /// returns how many got smaller.</summary>
    private static int ReducePictures(PdfDocument document, int dpi, int quality)
    {
        // The largest size, in points, each picture is drawn at anywhere in the document.
        var drawn = new Dictionary<PdfDictionary, (double W, double H)>(ReferenceEqualityComparer.Instance);
        foreach (var page in document.Pages)
            Measure(ContentReader.ReadContent(page), (1, 0, 0, 1), page.Elements.GetDictionary("/Resources"), drawn, []);

        int reduced = 0;
        foreach (var (image, (w, h)) in drawn)
        {
            int width = image.Elements.GetInteger("/Width"), height = image.Elements.GetInteger("/Height");
            double scale = Math.Max(dpi * w / 72 / width, dpi * h / 72 / height);
            if (scale >= 1 || Decode(image) is not { } bitmap) continue;
            using (bitmap)
            {
                var size = new SKImageInfo(Math.Max(1, (int)Math.Ceiling(width * scale)),
                    Math.Max(1, (int)Math.Ceiling(height * scale)), bitmap.ColorType, SKAlphaType.Opaque);
                using var smaller = bitmap.Resize(size, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                using var jpeg = smaller.Encode(SKEncodedImageFormat.Jpeg, quality);
                if (jpeg is null || jpeg.Size >= image.Stream.Value.Length) continue;
                image.Stream.Value = jpeg.ToArray();
                image.Elements["/Filter"] = new PdfName("/DCTDecode");
                image.Elements.Remove("/DecodeParms");
                image.Elements.SetInteger("/Width", size.Width);
                image.Elements.SetInteger("/Height", size.Height);
                image.Elements.SetInteger("/BitsPerComponent", 8);
                reduced++;
            }
        }
        return reduced;
    }

    /// <summary>Follows q/Q/cm through a content stream and its forms, recording the size each
    /// picture is painted at.</summary>
    private static void Measure(CSequence content, (double A, double B, double C, double D) ctm, PdfDictionary? resources,
        Dictionary<PdfDictionary, (double W, double H)> drawn, HashSet<PdfDictionary> forms)
    {
        var saved = new Stack<(double, double, double, double)>();
        var xobjects = resources?.Elements.GetDictionary("/XObject");
        foreach (var op in content.OfType<COperator>())
        {
            switch (op.OpCode.Name)
            {
                case "q": saved.Push(ctm); break;
                case "Q": if (saved.Count > 0) ctm = saved.Pop(); break;
                case "cm" when op.Operands.Count == 6:
                    ctm = Concat(Number(op.Operands[0]), Number(op.Operands[1]), Number(op.Operands[2]), Number(op.Operands[3]), ctm);
                    break;
                case "Do" when op.Operands.Count == 1 && op.Operands[0] is CName name
                               && xobjects?.Elements.GetDictionary(name.Name) is { } xobject:
                    if (xobject.Elements.GetName("/Subtype") == "/Image")
                    {
                        double w = Math.Sqrt(ctm.A * ctm.A + ctm.B * ctm.B), h = Math.Sqrt(ctm.C * ctm.C + ctm.D * ctm.D);
                        var before = drawn.GetValueOrDefault(xobject);
                        drawn[xobject] = (Math.Max(before.W, w), Math.Max(before.H, h));
                    }
                    else if (xobject.Stream is not null && forms.Add(xobject))
                    {
                        var m = xobject.Elements.GetArray("/Matrix");
                        var inner = m is { Elements.Count: 6 }
                            ? Concat(m.Elements.GetReal(0), m.Elements.GetReal(1), m.Elements.GetReal(2), m.Elements.GetReal(3), ctm)
                            : ctm;
                        Measure(ContentReader.ReadContent(xobject.Stream.UnfilteredValue), inner,
                            xobject.Elements.GetDictionary("/Resources") ?? resources, drawn, forms);
                        forms.Remove(xobject);
                    }
                    break;
            }
        }
    }

    private static (double, double, double, double) Concat(double a, double b, double c, double d,
        (double A, double B, double C, double D) ctm) =>
        (a * ctm.A + b * ctm.C, a * ctm.B + b * ctm.D, c * ctm.A + d * ctm.C, c * ctm.B + d * ctm.D);

    private static double Number(CObject operand) => operand switch
    {
        CInteger i => i.Value,
        CReal r => r.Value,
        _ => 0,
    };

    /// <summary>The picture as a bitmap, for the kinds that can be re-encoded without changing
    /// their look: 8-bit grey or RGB, unmasked, from JPEG or Flate data.</summary>
    private static SKBitmap? Decode(PdfDictionary image)
    {
        var space = image.Elements.GetObject("/ColorSpace") is PdfArray { Elements.Count: 2 } icc
                    && icc.Elements.GetName(0) == "/ICCBased"
            ? icc.Elements.GetDictionary(1)?.Elements.GetInteger("/N") switch { 1 => "/DeviceGray", 3 => "/DeviceRGB", _ => "" }
            : image.Elements.GetName("/ColorSpace");
        if (space is not ("/DeviceGray" or "/DeviceRGB") || image.Elements.GetBoolean("/ImageMask")
            || image.Elements.ContainsKey("/Mask") || image.Elements.ContainsKey("/Decode"))
            return null;

        var gray = space == "/DeviceGray";
        var filter = image.Elements.GetObject("/Filter") is PdfArray { Elements.Count: 1 } filters
            ? filters.Elements.GetName(0)
            : image.Elements.GetName("/Filter");
        int width = image.Elements.GetInteger("/Width"), height = image.Elements.GetInteger("/Height");
        var info = new SKImageInfo(width, height, gray ? SKColorType.Gray8 : SKColorType.Rgba8888, SKAlphaType.Opaque);
        if (filter == "/DCTDecode")
        {
            using var codec = SKCodec.Create(new MemoryStream(image.Stream.Value));
            return codec?.Info.Width == width && codec.Info.Height == height ? SKBitmap.Decode(codec, info) : null;
        }
        if (filter is not ("/FlateDecode" or "") || image.Elements.GetInteger("/BitsPerComponent") != 8) return null;

        // Samples whose length does not match were not fully decoded (a predictor, say).
        var samples = image.Stream.UnfilteredValue;
        int channels = gray ? 1 : 3;
        if (samples.Length != width * height * channels) return null;
        var bitmap = new SKBitmap(info);
        var pixels = new byte[width * height * info.BytesPerPixel];
        if (gray) samples.CopyTo(pixels, 0);
        else
            for (int i = 0, j = 0; i < samples.Length; i += 3, j += 4)
                (pixels[j], pixels[j + 1], pixels[j + 2], pixels[j + 3]) = (samples[i], samples[i + 1], samples[i + 2], 255);
        System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
        return bitmap;
    }

    /// <summary>Points every reference to a stream at the first stream with the same dictionary and
    /// data, until no two are alike; returns how many were merged.</summary>
    private static int MergeDuplicates(PdfDocument document)
    {
        int merged = 0;
        while (true)
        {
            var first = new Dictionary<string, PdfReference>();
            var replace = new Dictionary<PdfObject, PdfReference>(ReferenceEqualityComparer.Instance);
            foreach (var item in document.Internals.GetAllObjects().OfType<PdfDictionary>())
            {
                if (item.Stream is null || item.Reference is null) continue;
                var key = Describe(item, top: true) + Convert.ToHexString(SHA256.HashData(item.Stream.Value));
                if (!first.TryAdd(key, item.Reference)) replace[item] = first[key];
            }
            if (replace.Count == 0) return merged;

            foreach (var item in document.Internals.GetAllObjects())
                Redirect(item, replace);
            foreach (var duplicate in replace.Keys)
                document.Internals.RemoveObject(duplicate);
            merged += replace.Count;
        }
    }

    /// <summary>A text that is equal for equal dictionaries, arrays and values (the stream length aside).</summary>
    private static string Describe(PdfItem? item, bool top = false) => item switch
    {
        PdfReference reference => reference.ObjectNumber + " " + reference.GenerationNumber + " R",
        PdfDictionary dictionary => "<<" + string.Concat(dictionary.Elements.Keys.Order(StringComparer.Ordinal)
            .Where(k => !(top && k == "/Length"))
            .Select(k => k + " " + Describe(dictionary.Elements[k]) + " ")) + ">>",
        PdfArray array => "[" + string.Join(" ", array.Elements.Select(e => Describe(e))) + "]",
        PdfString text => "(" + Convert.ToHexString(Encoding.Latin1.GetBytes(text.Value)) + ")",
        _ => item?.ToString() ?? "null",
    };

    private static void Redirect(PdfItem item, Dictionary<PdfObject, PdfReference> replace)
    {
        switch (item)
        {
            case PdfDictionary dictionary:
                foreach (var key in dictionary.Elements.Keys.ToList())
                {
                    if (dictionary.Elements[key] is PdfReference { Value: { } target } && replace.TryGetValue(target, out var to))
                        dictionary.Elements[key] = to;
                    else if (dictionary.Elements[key] is PdfDictionary { Reference: null } or PdfArray { Reference: null })
                        Redirect(dictionary.Elements[key]!, replace);
                }
                break;
            case PdfArray array:
                for (int i = 0; i < array.Elements.Count; i++)
                {
                    if (array.Elements[i] is PdfReference { Value: { } target } && replace.TryGetValue(target, out var to))
                        array.Elements[i] = to;
                    else if (array.Elements[i] is PdfDictionary { Reference: null } or PdfArray { Reference: null })
                        Redirect(array.Elements[i], replace);
                }
                break;
        }
    }
}
