using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Media;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;

namespace PdfApp.Views;

/// <summary>
/// Writes the saved markings into the exported file as genuine PDF annotations, so any
/// PDF reader shows and edits them: highlights as <c>/Highlight</c> annotations, free
/// ink as <c>/Ink</c> strokes, and notes as <c>/Text</c> annotations.
///
/// Geometry is converted from the viewer's top-left, rendered coordinates into PDF user
/// space, taking the page crop box and rotation into account. Every annotation also
/// carries an appearance stream, so readers that ignore <c>/NeedAppearances</c> still
/// draw it.
/// </summary>
internal static class PdfAnnotationWriter
{
    private const double MeasureFontSize = 9d;

    /// <summary>
    /// Name placed in the annotation's author field (the <c>/T</c> entry).
    /// Empty leaves the field out.
    /// </summary>
    public static string Author { get; set; } = string.Empty;

    /// <summary>Writes the annotated PDF to <paramref name="path"/>.</summary>
    public static void Write(byte[] source, IReadOnlyList<SavedAnnotation> items, string path)
    {
        using var document = Annotate(source, items);
        document.Save(path);
    }

    /// <summary>The annotated PDF as bytes, for embedding in another container.</summary>
    public static byte[] WriteToBytes(byte[] source, IReadOnlyList<SavedAnnotation> items)
    {
        using var document = Annotate(source, items);
        using var stream = new MemoryStream();
        document.Save(stream, closeStream: false);
        return stream.ToArray();
    }

    private static PdfDocument Annotate(byte[] source, IReadOnlyList<SavedAnnotation> items)
    {
        var document = PdfReader.Open(new MemoryStream(source, writable: false), PdfDocumentOpenMode.Modify);

        foreach (var item in items)
        {
            if (item.Page < 0 || item.Page >= document.PageCount) continue;

            var page = document.Pages[item.Page];
            var map = new PageMap(page);
            PdfDictionary? annotation = item switch
            {
                SavedHighlight highlight => Highlight(document, map, highlight),
                SavedInk ink => Ink(document, map, ink),
                SavedNote note => Note(document, map, note),
                SavedImage image => Image(document, map, image),
                SavedRectangle rect => Rectangle(document, map, rect),
                SavedArrow arrow => Arrow(document, map, arrow),
                SavedLink link => Link(document, map, link),
                SavedPoly poly => Poly(document, map, poly),
                SavedMeasure measure => Measurement(document, map, measure),
                SavedCaret caret => Caret(document, map, caret),
                SavedFile file => FileAttachment(document, map, file),
                _ => null,
            };

            if (annotation is not null)
                AddToPage(document, page, annotation);
        }

        FormFields.Apply(document, items);
        return document;
    }

    private static readonly Color HighlightColor = AnnotationColors.Highlight;

    /// <summary>
    /// Text markup, one annotation (one quad) per drag:
    /// <list type="bullet">
    /// <item><description><c>/Highlight</c> fills its quad in the highlight colour through a
    /// <c>/BM /Multiply</c> graphics state, so the text underneath stays readable.</description></item>
    /// <item><description><c>/Underline</c>, <c>/StrikeOut</c>, <c>/Squiggly</c> all use
    /// <c>QuadPoints</c>; only the appearance differs. The squiggly appearance draws
    /// the zigzag.</description></item>
    /// </list>
    /// </summary>
    private static PdfDictionary? Highlight(PdfDocument document, PageMap map, SavedHighlight item)
    {
        if (item.Kind != MarkupKind.Highlight)
            return LineMarkup(document, map, item);

        var quad = map.Box(item.Area);
        var color = item.Color ?? HighlightColor;
        var annotation = NewAnnotation(document, "/Highlight", quad);
        annotation.Elements["/C"] = ColorArray(color);
        annotation.Elements["/QuadPoints"] = Reals(quad.X1, quad.Y2, quad.X2, quad.Y2, quad.X1, quad.Y1, quad.X2, quad.Y1);

        // Fill only, no border; under /Multiply the glyphs read through the colour.
        var content = $"/GS0 gs {Rgb(color)} rg {N(quad.X1)} {N(quad.Y1)} {N(quad.X2 - quad.X1)} {N(quad.Y2 - quad.Y1)} re f";
        SetAppearance(document, annotation, quad, content, MultiplyResources());
        return annotation;
    }

    /// <summary>Resources for an appearance stream that draws under Multiply.</summary>
    private static PdfDictionary MultiplyResources()
    {
        var state = new PdfDictionary { Elements = { ["/Type"] = new PdfName("/ExtGState"), ["/BM"] = new PdfName("/Multiply") } };
        return new PdfDictionary { Elements = { ["/ExtGState"] = new PdfDictionary { Elements = { ["/GS0"] = state } } } };
    }

    private static PdfDictionary LineMarkup(PdfDocument document, PageMap map, SavedHighlight item)
    {
        var quad = map.Box(item.Area);
        var strip = map.Box(item.Line);
        var color = item.Color ?? DefaultMarkupColor(item.Kind);
        var subtype = item.Kind switch
        {
            MarkupKind.Underline => "/Underline",
            MarkupKind.Squiggly => "/Squiggly",
            _ => "/StrikeOut",
        };

        var annotation = NewAnnotation(document, subtype, quad);
        annotation.Elements["/C"] = ColorArray(color);
        annotation.Elements["/QuadPoints"] = Reals(quad.X1, quad.Y2, quad.X2, quad.Y2, quad.X1, quad.Y1, quad.X2, quad.Y1);

        var content = item.Kind == MarkupKind.Squiggly
            ? Zigzag(strip, color)
            : $"{Rgb(color)} rg {N(strip.X1)} {N(strip.Y1)} {N(strip.X2 - strip.X1)} {N(strip.Y2 - strip.Y1)} re f";
        SetAppearance(document, annotation, quad, content, null);
        return annotation;
    }

    /// <summary>
    /// A zigzag filling <paramref name="strip"/>: alternating an inner and outer
    /// line along the strip's length.
    /// Works for either orientation — the coordinates are transposed for a vertical strip.
    /// </summary>
    private static string Zigzag(Box strip, Color color)
    {
        var horizontal = strip.X2 - strip.X1 >= strip.Y2 - strip.Y1;
        var length = horizontal ? strip.X2 - strip.X1 : strip.Y2 - strip.Y1;
        var thickness = horizontal ? strip.Y2 - strip.Y1 : strip.X2 - strip.X1;
        var lineWidth = Math.Max(0.4, thickness * 0.3);
        var amplitude = Math.Max(0.1, thickness - lineWidth);
        var step = Math.Max(2, (int)Math.Ceiling(length / Math.Max(1, amplitude * 1.3)));

        var path = new StringBuilder();
        path.Append("q ").Append(Rgb(color)).Append(" RG ").Append(N(lineWidth)).Append(" w 1 j ");
        for (var i = 0; i <= step; i++)
        {
            var along = length * i / step;
            var across = lineWidth / 2 + (i % 2 == 0 ? 0 : amplitude);
            var (px, py) = horizontal
                ? (strip.X1 + along, strip.Y1 + across)
                : (strip.X1 + across, strip.Y1 + along);
            path.Append(N(px)).Append(' ').Append(N(py)).Append(i == 0 ? " m " : " l ");
        }

        return path.Append("S Q").ToString();
    }

    private static PdfDictionary? Ink(PdfDocument document, PageMap map, SavedInk item)
    {
        if (item.Points.Length < 2) return null;

        var lineWidth = Math.Max(0.25, item.WidthPoints);
        var color = item.Color ?? (item.Marker ? HighlightColor : ShapeColor);

        var path = new PdfArray();
        var content = new StringBuilder();
        content.Append(item.Marker ? "q /GS0 gs " : "q ").Append(N(lineWidth)).Append(" w 1 J 1 j ").Append(Rgb(color)).Append(" RG");

        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;

        for (var i = 0; i < item.Points.Length; i++)
        {
            var (x, y) = map.At(item.Points[i].X, item.Points[i].Y);
            path.Elements.Add(new PdfReal(x));
            path.Elements.Add(new PdfReal(y));

            content.Append(' ').Append(N(x)).Append(' ').Append(N(y)).Append(i == 0 ? " m" : " l");

            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x);
            maxY = Math.Max(maxY, y);
        }
        content.Append(" S Q");

        var box = new Box(minX - lineWidth, minY - lineWidth, maxX + lineWidth, maxY + lineWidth);
        var annotation = NewAnnotation(document, "/Ink", box);
        annotation.Elements["/C"] = ColorArray(color);

        var list = new PdfArray();
        list.Elements.Add(path);
        annotation.Elements["/InkList"] = list;

        var border = new PdfDictionary();
        border.Elements["/W"] = new PdfReal(lineWidth);
        annotation.Elements["/BS"] = border;

        SetAppearance(document, annotation, box, content.ToString(), item.Marker ? MultiplyResources() : null);
        return annotation;
    }

    /// <summary>
    /// A note: a <c>/Text</c> annotation whose appearance is a filled sheet with ruled
    /// lines, drawn in the unit square of its area.
    /// </summary>
    private static PdfDictionary Note(PdfDocument document, PageMap map, SavedNote item)
    {
        var box = map.Box(item.Area);
        var color = item.Color ?? NoteColor;

        var annotation = NewAnnotation(document, "/Text", box);
        annotation.Elements["/Name"] = new PdfName("/Note");
        annotation.Elements["/C"] = ColorArray(color);
        annotation.Elements["/Contents"] = new PdfString(item.Text, PdfStringEncoding.Unicode);

        var content = $"q {map.UnitSquare(item.Area)} cm {Rgb(color)} rg 0.35 0.27 0 RG 0.06 w "
                    + "0.06 0.06 0.88 0.88 re B 0.24 0.7 m 0.76 0.7 l 0.24 0.5 m 0.76 0.5 l 0.24 0.3 m 0.58 0.3 l S Q";
        SetAppearance(document, annotation, box, content, null);
        return annotation;
    }

    /// <summary>
    /// Pasted image or text box. A text box is a borderless <c>/FreeText</c> annotation;
    /// an image is a <c>/Stamp</c>. Both draw the picture's own stream in their
    /// appearance, and the picture's alpha rides in a soft mask, so transparent pixels
    /// stay transparent rather than being flattened onto white.
    /// </summary>
    private static PdfDictionary Image(PdfDocument document, PageMap map, SavedImage item)
    {
        var box = map.Box(item.Area);
        var annotation = NewAnnotation(document, item.Text is null ? "/Stamp" : "/FreeText", box);

        if (item.Text is not null)
        {
            annotation.Elements["/Contents"] = new PdfString(item.Text, PdfStringEncoding.Unicode);
            annotation.Elements["/DA"] = new PdfString("/Helv 12 Tf 0 g");
            annotation.Elements["/BS"] = new PdfDictionary { Elements = { ["/W"] = new PdfInteger(0) } };
        }
        else
        {
            annotation.Elements["/Name"] = new PdfName("/Image");
            if (item.Label is not null) annotation.Elements["/Contents"] = new PdfString(item.Label, PdfStringEncoding.Unicode);
        }

        var picture = ImageObject(document, item.Image);
        var resources = new PdfDictionary
        {
            Elements = { ["/XObject"] = new PdfDictionary { Elements = { ["/Im0"] = picture.Reference! } } },
        };
        var content = "q " + map.UnitSquare(item.Area) + " cm /Im0 Do Q";
        SetAppearance(document, annotation, box, content, resources);
        return annotation;
    }

    /// <summary>
    /// Rectangle or ellipse. The appearance stream strokes along the shape's own
    /// edge, so the drawn line is centred there and extends half its width outside the
    /// shape — the rect is grown by that same half-width, or a heavy line would overflow
    /// it and be clipped.
    /// </summary>
    private static PdfDictionary Rectangle(PdfDocument document, PageMap map, SavedRectangle item)
    {
        var width = Math.Max(0.25, item.WidthPoints);
        var box = map.Box(item.Area);
        var inset = width / 2;
        var growBox = new Box(box.X1 - inset, box.Y1 - inset, box.X2 + inset, box.Y2 + inset);

        var color = item.Color ?? ShapeColor;
        var annotation = NewAnnotation(document, item.Ellipse ? "/Circle" : "/Square", growBox);
        annotation.Elements["/C"] = ColorArray(color);
        annotation.Elements["/BS"] = BorderWidth(width);

        var outline = item.Ellipse
            ? EllipsePath(box)
            : $"{N(box.X1)} {N(box.Y1)} {N(box.X2 - box.X1)} {N(box.Y2 - box.Y1)} re";
        var content = $"q {N(width)} w {Rgb(color)} RG {outline} S Q";

        SetAppearance(document, annotation, growBox, content, null);
        return annotation;
    }

    /// <summary>Four Bézier segments approximating an ellipse inscribed in a box.</summary>
    private static string EllipsePath(Box box)
    {
        var cx = (box.X1 + box.X2) / 2;
        var cy = (box.Y1 + box.Y2) / 2;
        var rx = (box.X2 - box.X1) / 2;
        var ry = (box.Y2 - box.Y1) / 2;
        const double kappa = 0.5523; // Bézier control offset for a quarter circle.
        var kx = rx * kappa;
        var ky = ry * kappa;

        return $"{N(cx + rx)} {N(cy)} m " +
               $"{N(cx + rx)} {N(cy + ky)} {N(cx + kx)} {N(cy + ry)} {N(cx)} {N(cy + ry)} c " +
               $"{N(cx - kx)} {N(cy + ry)} {N(cx - rx)} {N(cy + ky)} {N(cx - rx)} {N(cy)} c " +
               $"{N(cx - rx)} {N(cy - ky)} {N(cx - kx)} {N(cy - ry)} {N(cx)} {N(cy - ry)} c " +
               $"{N(cx + kx)} {N(cy - ry)} {N(cx + rx)} {N(cy - ky)} {N(cx + rx)} {N(cy)} c h";
    }

    private static PdfDictionary? Poly(PdfDocument document, PageMap map, SavedPoly item)
    {
        if (item.Points.Length < (item.Closed ? 3 : 2)) return null;

        var width = Math.Max(0.25, item.WidthPoints);
        var path = new PdfArray();
        var outline = new StringBuilder();

        // The shapes are stroked along their own edge, so the drawn line extends beyond
        // it — the rect is grown by the line width so a heavy line is not clipped.
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;

        for (var i = 0; i < item.Points.Length; i++)
        {
            var (x, y) = map.At(item.Points[i].X, item.Points[i].Y);
            path.Elements.Add(new PdfReal(x));
            path.Elements.Add(new PdfReal(y));
            outline.Append(N(x)).Append(' ').Append(N(y)).Append(i == 0 ? " m " : " l ");

            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x);
            maxY = Math.Max(maxY, y);
        }

        var box = new Box(minX - width, minY - width, maxX + width, maxY + width);
        var annotation = NewAnnotation(document, item.Closed ? "/Polygon" : "/PolyLine", box);
        annotation.Elements["/Vertices"] = path;
        annotation.Elements["/C"] = ColorArray(item.Color);
        annotation.Elements["/BS"] = BorderWidth(width);

        var content = $"q {N(width)} w 1 J 1 j {Rgb(item.Color)} RG {outline}{(item.Closed ? "h " : "")}S Q";
        SetAppearance(document, annotation, box, content, null);
        return annotation;
    }

    private static PdfDictionary? Caret(PdfDocument document, PageMap map, SavedCaret item)
    {
        var box = map.Box(item.Area);
        var annotation = NewAnnotation(document, "/Caret", box);
        annotation.Elements["/C"] = ColorArray(item.Color);
        if (item.Text.Length > 0)
            annotation.Elements["/Contents"] = new PdfString(item.Text, PdfStringEncoding.Unicode);

        var content = $"q {map.UnitSquare(item.Area)} cm {Rgb(item.Color)} rg "
                    + "0 0 m 1 0 l 0.5 1 l h f Q";
        SetAppearance(document, annotation, box, content, null);
        return annotation;
    }

    /// <summary>
    /// Embeds the file itself — compressed, with the size recorded in its parameters —
    /// and a Filespec for it, which is what an annotation's <c>/FS</c> entry points at.
    /// </summary>
    private static PdfDictionary? FileAttachment(PdfDocument document, PageMap map, SavedFile item)
    {
        var box = map.Box(item.Area);

        var stream = new PdfDictionary(document);
        stream.CreateStream(Deflate(item.Data));
        stream.Elements["/Type"] = new PdfName("/EmbeddedFile");
        stream.Elements["/Filter"] = new PdfName("/FlateDecode");
        var parameters = new PdfDictionary();
        parameters.Elements["/Size"] = new PdfInteger(item.Data.Length);
        stream.Elements["/Params"] = parameters;
        document.Internals.AddObject(stream);

        var streams = new PdfDictionary();
        streams.Elements["/F"] = stream.Reference!;
        streams.Elements["/UF"] = stream.Reference!;

        var spec = new PdfDictionary(document);
        spec.Elements["/Type"] = new PdfName("/Filespec");
        spec.Elements["/F"] = new PdfString(LinkAddress.ToAscii(item.Name));
        spec.Elements["/UF"] = new PdfString(item.Name, PdfStringEncoding.Unicode);
        spec.Elements["/EF"] = streams;
        document.Internals.AddObject(spec);

        var annotation = NewAnnotation(document, "/FileAttachment", box);
        annotation.Elements["/FS"] = spec.Reference!;
        annotation.Elements["/Name"] = new PdfName("/Paperclip");
        annotation.Elements["/Contents"] = new PdfString(item.Name, PdfStringEncoding.Unicode);
        annotation.Elements["/C"] = Reals(0.2, 0.35, 0.6);

        // A paperclip drawn in the unit square, so the appearance scales with the area.
        const string paperclip =
            "0.2 0.35 0.6 RG 0.08 w 1 J 1 j " +
            "0.62 0.3 m 0.62 0.72 l 0.62 0.88 0.38 0.88 0.38 0.72 c " +
            "0.38 0.2 l 0.38 0.06 0.74 0.06 0.74 0.2 c 0.74 0.62 l S";

        SetAppearance(document, annotation, box, "q " + map.UnitSquare(item.Area) + " cm " + paperclip + " Q", null);
        return annotation;
    }

    private static PdfDictionary? Arrow(PdfDocument document, PageMap map, SavedArrow item)
    {
        var width = Math.Max(0.25, item.WidthPoints);
        var (x1, y1) = map.At(item.From.X, item.From.Y);
        var (x2, y2) = map.At(item.To.X, item.To.Y);

        var dx = x2 - x1;
        var dy = y2 - y1;
        var length = Math.Sqrt(dx * dx + dy * dy);
        if (length < 1) return null;

        var size = ArrowHeadLength(width);
        var ux = dx / length;
        var uy = dy / length;

        // The head is an open V: its two arms run from either side of a base point,
        // one head length back along the shaft, to the tip.
        var baseX = x2 - ux * size;
        var baseY = y2 - uy * size;
        var x3 = baseX - uy * size * 0.55;
        var y3 = baseY + ux * size * 0.55;
        var x4 = baseX + uy * size * 0.55;
        var y4 = baseY - ux * size * 0.55;

        // The box is grown by the line width plus one point, so the stroke is not clipped.
        var growWidth = width + 1;

        var minX = Math.Min(Math.Min(x1, x2), Math.Min(x3, x4));
        var minY = Math.Min(Math.Min(y1, y2), Math.Min(y3, y4));
        var maxX = Math.Max(Math.Max(x1, x2), Math.Max(x3, x4));
        var maxY = Math.Max(Math.Max(y1, y2), Math.Max(y3, y4));

        var box = new Box(minX - growWidth, minY - growWidth, maxX + growWidth, maxY + growWidth);
        var color = item.Color ?? ShapeColor;
        var annotation = NewAnnotation(document, "/Line", box);
        annotation.Elements["/L"] = Reals(x1, y1, x2, y2);

        // /LE is an array of [start end] line endings.
        var lineEnding = new PdfArray();
        lineEnding.Elements.Add(new PdfName("/None"));
        lineEnding.Elements.Add(new PdfName(item.Head ? "/OpenArrow" : "/None"));
        annotation.Elements["/LE"] = lineEnding;
        annotation.Elements["/C"] = ColorArray(color);
        annotation.Elements["/BS"] = BorderWidth(width);

        var openArrowHead = item.Head
            ? $"{N(x3)} {N(y3)} m {N(x2)} {N(y2)} l {N(x4)} {N(y4)} l S "
            : "";

        var content = $"q {N(width)} w 1 J 1 j {Rgb(color)} RG {N(x1)} {N(y1)} m {N(x2)} {N(y2)} l S "
                    + $"{openArrowHead}Q";
        SetAppearance(document, annotation, box, content, null);
        return annotation;
    }

    /// <summary>
    /// A URI link or go-to-page link, as a real annotation so an external PDF reader
    /// honours it.
    /// </summary>
    private static PdfDictionary? Link(PdfDocument document, PageMap map, SavedLink item)
    {
        var hasPage = item.TargetPage >= 0 && item.TargetPage < document.PageCount;
        if (string.IsNullOrWhiteSpace(item.Uri) && !hasPage) return null;

        var box = map.Box(item.Area);
        var annotation = NewAnnotation(document, "/Link", box);
        annotation.Elements["/Border"] = Reals(0, 0, 0);

        if (!string.IsNullOrWhiteSpace(item.Uri))
        {
            var action = new PdfDictionary();
            action.Elements["/S"] = new PdfName("/URI");
            action.Elements["/URI"] = new PdfString(LinkAddress.ToAscii(item.Uri));
            annotation.Elements["/A"] = action;
            return annotation;
        }

        var destination = new PdfArray();
        destination.Elements.Add(document.Pages[item.TargetPage].Reference!);
        destination.Elements.Add(new PdfName("/XYZ"));
        destination.Elements.Add(PdfNull.Value);
        destination.Elements.Add(PdfNull.Value);
        destination.Elements.Add(PdfNull.Value);
        annotation.Elements["/Dest"] = destination;
        return annotation;
    }

    public static double ArrowHeadLength(double width) => width * 4 + 6;

    private static Color DefaultMarkupColor(MarkupKind kind) => AnnotationColors.Markup(kind);

    private static readonly Color ShapeColor = AnnotationColors.Shape;

    private static readonly Color NoteColor = AnnotationColors.Note;

    internal static string Rgb(Color color) => $"{N(color.R / 255d)} {N(color.G / 255d)} {N(color.B / 255d)}";

    private static PdfArray ColorArray(Color color)
        => Reals(color.R / 255d, color.G / 255d, color.B / 255d);

    private static PdfDictionary BorderWidth(double width)
        => new PdfDictionary { Elements = { ["/W"] = new PdfReal(width) } };

    /// <summary>
    /// Creates an annotation of the given subtype confined to <paramref name="box"/> and
    /// registers it with the document.
    /// </summary>
    private static PdfDictionary NewAnnotation(PdfDocument document, string subtype, Box box)
    {
        var annotation = new PdfDictionary(document);
        document.Internals.AddObject(annotation);

        annotation.Elements["/Type"] = new PdfName("/Annot");
        annotation.Elements["/Subtype"] = new PdfName(subtype);
        annotation.Elements["/Rect"] = Reals(box.X1, box.Y1, box.X2, box.Y2);
        annotation.Elements["/F"] = new PdfInteger(4); // Print

        annotation.Elements["/M"] = new PdfString(
            "D:" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));

        if (Author.Length > 0)
            annotation.Elements["/T"] = new PdfString(Author, PdfStringEncoding.Unicode);
        return annotation;
    }

    /// <summary>
    /// Attaches a normal appearance stream that draws <paramref name="content"/> within
    /// the annotation's own bounding box, so it renders regardless of viewer support.
    /// </summary>
    private static void SetAppearance(PdfDocument document, PdfDictionary annotation, Box box, string content, PdfDictionary? resources)
    {
        var appearance = new PdfDictionary(document);
        appearance.CreateStream(Encoding.ASCII.GetBytes(content));
        appearance.Elements["/Type"] = new PdfName("/XObject");
        appearance.Elements["/Subtype"] = new PdfName("/Form");
        appearance.Elements["/BBox"] = Reals(box.X1, box.Y1, box.X2, box.Y2);
        if (resources is not null) appearance.Elements["/Resources"] = resources;
        document.Internals.AddObject(appearance);

        var normal = new PdfDictionary();
        normal.Elements["/N"] = appearance.Reference!;
        annotation.Elements["/AP"] = normal;
    }

    /// <summary>
    /// Wraps raw RGB and alpha as an Image XObject. The alpha plane rides in a grayscale
    /// stream the image's <c>/SMask</c> points at.
    /// </summary>
    internal static PdfDictionary ImageObject(PdfDocument document, RasterImage raster)
    {
        var image = PixelObject(document, raster, raster.Rgb, "/DeviceRGB");
        if (raster.Alpha is { } alpha)
        {
            var mask = PixelObject(document, raster, alpha, "/DeviceGray");
            image.Elements["/SMask"] = mask.Reference!;
        }
        return image;
    }

    private static PdfDictionary PixelObject(PdfDocument document, RasterImage raster, byte[] pixels, string colorSpace)
    {
        var image = new PdfDictionary(document);
        image.CreateStream(Deflate(pixels));
        image.Elements["/Type"] = new PdfName("/XObject");
        image.Elements["/Subtype"] = new PdfName("/Image");
        image.Elements["/Width"] = new PdfInteger(raster.Width);
        image.Elements["/Height"] = new PdfInteger(raster.Height);
        image.Elements["/ColorSpace"] = new PdfName(colorSpace);
        image.Elements["/BitsPerComponent"] = new PdfInteger(8);
        image.Elements["/Filter"] = new PdfName("/FlateDecode");
        image.Elements["/Interpolate"] = new PdfBoolean(true);
        document.Internals.AddObject(image);
        return image;
    }

    /// <summary>Appends an annotation to a page's <c>/Annots</c> array, creating it if needed.</summary>
    private static void AddToPage(PdfDocument document, PdfPage page, PdfDictionary annotation)
    {
        var existing = page.Elements["/Annots"];
        if (existing is PdfReference reference)
            existing = reference.Value;

        if (existing is not PdfArray array)
        {
            array = new PdfArray(document);
            page.Elements["/Annots"] = array;
        }
        array.Elements.Add(annotation.Reference!);
    }

    internal static byte[] Deflate(byte[] data)
    {
        using var output = new MemoryStream();
        using (var deflate = new System.IO.Compression.ZLibStream(output, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(data, 0, data.Length);
        return output.ToArray();
    }

    internal static PdfArray Reals(params double[] values)
    {
        var array = new PdfArray();
        foreach (var value in values)
            array.Elements.Add(new PdfReal(value));
        return array;
    }

    internal static string N(double value) => Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// A dimension annotation plus a <c>/Measure</c> dictionary, so a reader's
    /// measuring tool can read the figure back with its scale. The appearance draws
    /// the shape and a plate with the measured text.
    /// </summary>
    private static PdfDictionary? Measurement(PdfDocument document, PageMap map, SavedMeasure item)
    {
        var closed = item.Kind == MeasureKind.Area;
        if (item.Points.Length < (closed ? 3 : 2)) return null;

        var width = Math.Max(0.25, item.WidthPoints);
        var points = item.Points.Select(p => map.At(p.X, p.Y)).ToArray();
        var label = item.LabelArea;
        var labelCorners = new[] { map.At(label.Left, label.Top), map.At(label.Right, label.Top), map.At(label.Left, label.Bottom), map.At(label.Right, label.Bottom) };
        var all = points.Concat(labelCorners).ToArray();

        // The label plate is part of the annotation, so the rect covers the shape and the label.
        var box = new Box(
            all.Min(p => p.x) - width - 1,
            all.Min(p => p.y) - width - 1,
            all.Max(p => p.x) + width + 1,
            all.Max(p => p.y) + width + 1);

        var (subtype, intent) = item.Kind switch
        {
            MeasureKind.Distance => ("/Line", "/LineDimension"),
            MeasureKind.Perimeter => ("/PolyLine", "/PolyLineDimension"),
            _ => ("/Polygon", "/PolygonDimension"),
        };
        var annotation = NewAnnotation(document, subtype, box);
        annotation.Elements["/IT"] = new PdfName(intent);
        annotation.Elements["/C"] = ColorArray(item.Color);
        annotation.Elements["/BS"] = BorderWidth(width);
        annotation.Elements["/Contents"] = new PdfString(item.Text, PdfStringEncoding.Unicode);
        annotation.Elements["/Measure"] = MeasureDictionary(item.Scale);

        if (item.Kind == MeasureKind.Distance)
        {
            annotation.Elements["/L"] = Reals(points[0].x, points[0].y, points[^1].x, points[^1].y);
            annotation.Elements["/Cap"] = new PdfBoolean(true);
        }
        else
            annotation.Elements["/Vertices"] = Reals(points.SelectMany(p => new[] { p.x, p.y }).ToArray());

        // The shape, then its label painted on a white plate.
        var content = new StringBuilder("q ");
        content.Append($"{N(width)} w 1 J 1 j {Rgb(item.Color)} RG ");
        var outline = new StringBuilder();
        for (var i = 0; i < points.Length; i++)
            outline.Append($"{N(points[i].x)} {N(points[i].y)} {(i == 0 ? "m" : "l")} ");
        // A low-opacity fill, and only for areas.
        if (closed)
            content.Append($"q /AwFill gs {Rgb(item.Color)} rg {outline}h f Q {outline}h S ");
        else
            content.Append($"{outline}S ");

        var origin = new Avalonia.Point(label.Left, label.Bottom);
        var place = map.Place(origin, new Avalonia.Point(label.Left + 1 / map.DisplayWidth, label.Bottom), new Avalonia.Point(label.Left, label.Bottom - 1 / map.DisplayHeight));
        var labelW = label.Width * map.DisplayWidth;
        var labelH = label.Height * map.DisplayHeight;
        var textWidth = TextWidth(item.Text, MeasureFontSize);
        var textX = Math.Max(1, (labelW - textWidth) / 2);
        var textY = (labelH - MeasureFontSize * 0.72) / 2;

        content.Append($"q {place} cm 1 1 1 rg {Rgb(item.Color)} RG 0.6 w 0 0 {N(labelW)} {N(labelH)} re B ");
        content.Append($"BT /AwHelv {N(MeasureFontSize)} Tf {Rgb(item.Color)} rg {N(textX)} {N(textY)} Td ");
        content.Append($"({WinAnsi(item.Text)}) Tj ET Q Q");

        var font = new PdfDictionary(document);
        font.Elements["/Type"] = new PdfName("/Font");
        font.Elements["/Subtype"] = new PdfName("/Type1");
        font.Elements["/BaseFont"] = new PdfName("/Helvetica");
        font.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");
        var fonts = new PdfDictionary();
        fonts.Elements["/AwHelv"] = font;

        // The fill's state. Without it the fill would be opaque and hide the map.
        var fillState = new PdfDictionary { Elements = { ["/Type"] = new PdfName("/ExtGState"), ["/ca"] = new PdfReal(0.12) } };
        var states = new PdfDictionary { Elements = { ["/AwFill"] = fillState } };
        var resources = new PdfDictionary { Elements = { ["/Font"] = fonts, ["/ExtGState"] = states } };
        SetAppearance(document, annotation, box, content.ToString(), resources);
        return annotation;
    }

    /// <summary>The ISO 32000 <c>/Measure</c> Rectlinear dictionary.</summary>
    private static PdfDictionary MeasureDictionary(MeasureScale scale)
    {
        PdfArray Format(string unit, double factor)
        {
            var format = new PdfDictionary();
            format.Elements["/Type"] = new PdfName("/NumberFormat");
            format.Elements["/U"] = new PdfString(unit);
            format.Elements["/C"] = new PdfReal(factor); // real units per page point
            format.Elements["/D"] = new PdfInteger(100);
            return new PdfArray { Elements = { format } };
        }

        return new PdfDictionary
        {
            Elements =
            {
                ["/Type"] = new PdfName("/Measure"),
                ["/Subtype"] = new PdfName("/RL"),
                ["/R"] = new PdfString(scale.Ratio),
                ["/X"] = Format(scale.RealUnit, scale.Factor),
                ["/D"] = Format(scale.RealUnit, 1),
                ["/A"] = Format("sq " + scale.RealUnit, 1),
            },
        };
    }

    private static string WinAnsi(string text)
    {
        var sb = new StringBuilder();
        foreach (var c in text)
        {
            if (c is '(' or ')' or '\\') sb.Append('\\').Append(c);
            else if (c >= 32 && c <= 126) sb.Append(c);
            else if (c <= 255) sb.Append('\\').Append(Convert.ToString((int)c, 8).PadLeft(3, '0'));
            else sb.Append('?');
        }
        return sb.ToString();
    }

    /// <summary>Approximate Helvetica widths, for centring the label text on its plate.</summary>
    private static double TextWidth(string text, double size)
    {
        double units = 0;
        foreach (var c in text)
            units += c is ' ' or '.' or ',' or 'f' or 't' ? 0.278
                : c is 'i' or 'l' ? 0.222
                : c is 'm' ? 0.833
                : c is 's' or 'c' or 'k' or 'y' ? 0.5
                : c is '-' or '²' ? 0.333
                : c is '=' ? 0.584
                : 0.556;
        return units * size;
    }

    /// <summary>
    /// Bounds of one annotation in PDF user space (points) — the numbers
    /// <c>NewAnnotation</c> puts in <c>/Rect</c>.
    /// </summary>
    internal readonly record struct Box(double X1, double Y1, double X2, double Y2);

    internal readonly struct PageMap
    {
        private readonly double _left;
        private readonly double _bottom;
        private readonly double _right;
        private readonly double _top;
        private readonly int _rotation;

        public PageMap(PdfPage page)
        {
            var crop = page.Elements.GetRectangle("/CropBox"); // page.CropBox would add an empty one
            if (Math.Abs(crop.X2 - crop.X1) < 1 || Math.Abs(crop.Y2 - crop.Y1) < 1)
                crop = page.MediaBox;

            _left = Math.Min(crop.X1, crop.X2);
            _right = Math.Max(crop.X1, crop.X2);
            _bottom = Math.Min(crop.Y1, crop.Y2);
            _top = Math.Max(crop.Y1, crop.Y2);
            _rotation = ((page.Rotate % 360) + 360) % 360;
        }

        /// <summary>A map with explicit geometry, for use without a document.</summary>
        public PageMap(double left, double bottom, double right, double top, int rotation)
        {
            _left = left;
            _bottom = bottom;
            _right = right;
            _top = top;
            _rotation = rotation;
        }

        /// <summary>
        /// Maps a point in the rotated display (fraction across, fraction down) to PDF
        /// user space, whose origin is the bottom-left.
        /// </summary>
        public (double x, double y) At(double fx, double fy)
        {
            var width = _right - _left;
            var height = _top - _bottom;

            return _rotation switch
            {
                90 => (_left + fy * width, _bottom + fx * height),
                180 => (_right - fx * width, _bottom + fy * height),
                270 => (_right - fy * width, _top - fx * height),
                _ => (_left + fx * width, _top - fy * height),
            };
        }

        /// <summary>The inverse of <see cref="At"/>: unrotated PDF points to a display fraction.</summary>
        public Avalonia.Point Fraction(double x, double y)
        {
            var width = _right - _left;
            var height = _top - _bottom;

            return _rotation switch
            {
                90 => new Avalonia.Point((y - _bottom) / height, (x - _left) / width),
                180 => new Avalonia.Point((_right - x) / width, (y - _bottom) / height),
                270 => new Avalonia.Point((_top - y) / height, (_right - x) / width),
                _ => new Avalonia.Point((x - _left) / width, (_top - y) / height),
            };
        }

        /// <summary>The displayed page size in points: width, height after <see cref="_rotation"/>.</summary>
        public double DisplayWidth
            => _rotation is 90 or 270 ? _top - _bottom : _right - _left;

        public double DisplayHeight
            => _rotation is 90 or 270 ? _right - _left : _top - _bottom;

        /// <summary>
        /// A matrix that places a unit-scaled box at a fraction-space origin, with the
        /// given right and up points fixing its axes, rotation included. Returns the six
        /// numbers of a <c>cm</c> operator.
        /// </summary>
        public string Place(Avalonia.Point origin, Avalonia.Point right, Avalonia.Point up)
        {
            var (ox, oy) = At(origin.X, origin.Y);
            var (rx, ry) = At(right.X, right.Y);
            var (ux, uy) = At(up.X, up.Y);
            return $"{PdfAnnotationWriter.N(rx - ox)} {PdfAnnotationWriter.N(ry - oy)} " +
                   $"{PdfAnnotationWriter.N(ux - ox)} {PdfAnnotationWriter.N(uy - oy)} " +
                   $"{PdfAnnotationWriter.N(ox)} {PdfAnnotationWriter.N(oy)}";
        }

        /// <summary>
        /// Bounds, in PDF points, of a fraction-space rectangle. Two opposite corners are
        /// mapped through <see cref="At"/> and the result is normalised, because the mapping
        /// may reflect either axis depending on the rotation.
        /// </summary>
        public Box Box(Avalonia.Rect area)
        {
            var (ax, ay) = At(area.Left, area.Top);
            var (bx, by) = At(area.Right, area.Bottom);
            return new Box(Math.Min(ax, bx), Math.Min(ay, by), Math.Max(ax, bx), Math.Max(ay, by));
        }

        /// <summary>
        /// The six numbers of a cm operator mapping the unit square onto a fraction-space
        /// rectangle, taken from the rectangle's own bottom-left, bottom-right and top-left
        /// corners, whatever the rotation.
        /// </summary>
        public string UnitSquare(Avalonia.Rect area)
        {
            var (ox, oy) = At(area.Left, area.Bottom);
            var (rx, ry) = At(area.Right, area.Bottom);
            var (ux, uy) = At(area.Left, area.Top);
            return
                $"{PdfAnnotationWriter.N(rx - ox)} {PdfAnnotationWriter.N(ry - oy)} " +
                $"{PdfAnnotationWriter.N(ux - ox)} {PdfAnnotationWriter.N(uy - oy)} " +
                $"{PdfAnnotationWriter.N(ox)} {PdfAnnotationWriter.N(oy)}";
        }
    }
}
