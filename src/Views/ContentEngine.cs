using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Media;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using static PdfApp.Views.PdfiumDocument;

namespace PdfApp.Views;

/// <summary>
/// The content editor's engine: reads the text runs and pictures of a page, and applies one
/// <see cref="ContentEdit"/> to a document. PDFium reads the page (where each object is drawn, its text and
/// font); the edit is written into the page's content stream by hand, around the operators that draw the
/// item, so that everything else on the page keeps its bytes (PDFium's own content writer would redraw the
/// whole page, losing kerning and spacing).
/// </summary>
internal static class ContentEngine
{
    static readonly Encoding WinAnsi =
        CodePagesEncodingProvider.Instance.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)!;

    public static List<ContentItem> Read(byte[] pdf, int page) => Items(Objects(pdf, page));

    static List<ContentObject> Objects(byte[] pdf, int page)
    {
        lock (PdfiumDocument.Gate)
        {
            using var document = new PdfiumDocument(pdf);
            return document.ContentObjects(page);
        }
    }

    /// <summary>Pictures one by one; visible text joined into runs: objects drawn one after another in the
    /// same font, size and colour, along one baseline, less than a font size apart.</summary>
    static List<ContentItem> Items(List<ContentObject> objects)
    {
        var items = new List<ContentItem>();
        var runs = new List<List<int>>();
        for (var i = 0; i < objects.Count; i++)
        {
            var o = objects[i];
            if (o.Kind == PageObjectKind.Image)
                items.Add(new ContentItem(i, ContentKind.Image, o.Box, string.Empty, 0, 0, string.Empty, false, false));
            if (o.Kind != PageObjectKind.Text || o.Mode == 3)
                continue;
            if (runs.Count > 0 && runs[^1][^1] == i - 1 && Gap(objects[i - 1], o) is { } gap && gap <= o.FontSize)
                runs[^1].Add(i);
            else if (o.Text.Trim().Length > 0)
                runs.Add([i]);
        }
        foreach (var run in runs)
        {
            var first = objects[run[0]];
            var text = new StringBuilder(first.Text);
            for (var k = 1; k < run.Count; k++)
            {
                var next = objects[run[k]].Text;
                if (Gap(objects[run[k - 1]], objects[run[k]]) > 0.15 * first.FontSize
                    && next.Length > 0 && !char.IsWhiteSpace(text[^1]) && !char.IsWhiteSpace(next[0]))
                    text.Append(' ');
                text.Append(next);
            }
            var name = Regex.Replace(first.FontName, "^[A-Z]{6}\\+", string.Empty);
            items.Add(new ContentItem(run[0], ContentKind.Text, run.Select(i => objects[i].Box).Aggregate((a, b) => a.Union(b)),
                text.ToString(), first.FontSize, first.Color, name,
                first.Weight >= 700 || name.Contains("Bold", StringComparison.OrdinalIgnoreCase),
                first.ItalicAngle != 0 || name.Contains("Italic", StringComparison.OrdinalIgnoreCase) || name.Contains("Oblique", StringComparison.OrdinalIgnoreCase))
            { Members = run });
        }
        return items.OrderBy(i => i.Index).ToList();
    }

    /// <summary>How far after the end of <paramref name="a"/> text <paramref name="b"/> starts, along a's
    /// baseline; null when b is not in the same style on that baseline, after a's start.</summary>
    static double? Gap(ContentObject a, ContentObject b)
    {
        var (m, n) = (a.Matrix, b.Matrix);
        if (a.FontName != b.FontName || a.Color != b.Color || Math.Abs(a.FontSize - b.FontSize) > 0.01 * a.FontSize
            || Math.Abs(m.M11 - n.M11) + Math.Abs(m.M12 - n.M12) + Math.Abs(m.M21 - n.M21) + Math.Abs(m.M22 - n.M22) > 0.001 * a.FontSize)
            return null;
        var length = Math.Sqrt(m.M11 * m.M11 + m.M12 * m.M12);
        double Along(double x, double y) => ((x - m.M31) * m.M11 + (y - m.M32) * m.M12) / length;
        var (dx, dy) = (n.M31 - m.M31, n.M32 - m.M32);
        var start = Along(n.M31, n.M32);
        if (start < 0 || Math.Abs(dy * m.M11 - dx * m.M12) / length > 0.2 * a.FontSize)
            return null;
        var r = a.Bounds;
        return start - new[] { Along(r.Left, r.Top), Along(r.Right, r.Top), Along(r.Left, r.Bottom), Along(r.Right, r.Bottom) }.Max();
    }

    /// <summary>
    /// Applies one edit and returns the new document. The item the edit names must still be on the page
    /// where the user saw it; what cannot be done faithfully is refused with a <see cref="ContentEditException"/>.
    /// </summary>
    public static byte[] Apply(byte[] pdf, ContentEdit edit)
    {
        var objects = Objects(pdf, edit.Page);
        var adds = edit.Action is ContentAction.AddText or ContentAction.AddImage;
        if (!adds && (Items(objects).Find(i => i.Index == edit.Index) is not { } item
            || item.Kind != edit.Kind || !item.Members.SequenceEqual(edit.Members) || !Near(item.Box, edit.Expected)))
            throw new ContentEditException("Edit.Stale");
        if (edit.Action is ContentAction.SetText or ContentAction.AddText && TextRecognizer.IsRightToLeft(edit.Text))
            throw new ContentEditException("Edit.RightToLeft");

        var retyped = string.Empty;
        if (edit.Action == ContentAction.SetText)
        {
            if (Codes(pdf, edit, edit.Text) is { } codes)
                retyped = $"<{codes}> Tj";
            else if (edit.Text.Contains(' ') && Codes(pdf, edit, edit.Text.Replace(" ", string.Empty)) is { } joined)
            {
                // A font without a space (as TeX's are): the words are set apart as TeX does, by a third of the size.
                var (per, at, words) = (joined.Length / edit.Text.Count(c => c != ' '), 0, new List<string>());
                foreach (var word in edit.Text.Split(' '))
                {
                    words.Add($"<{joined.Substring(at, word.Length * per)}>");
                    at += word.Length * per;
                }
                retyped = $"[{string.Join(" -333 ", words)}] TJ";
            }
            else
                throw new ContentEditException("Edit.FontLacks");
        }

        using var document = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
        var page = document.Pages[edit.Page];
        var map = new PdfAnnotationWriter.PageMap(page);
        var content = Content(page);
        content = edit.Action switch
        {
            ContentAction.AddText => $"q\n{content}\nQ\n{AddedText(document, page, map, edit)}",
            ContentAction.AddImage => $"q\n{content}\nQ\nq {map.UnitSquare(edit.Target)} cm {Picture(document, page, edit.Picture!)} Do Q\n",
            _ => Rewrite(document, page, content, objects, edit, Transform(map, edit), retyped),
        };
        SetContent(page, content);
        using var saved = new MemoryStream();
        document.Save(saved, closeStream: false);
        return saved.ToArray();
    }

    /// <summary>Takes the objects at <paramref name="members"/> of PDFium's <paramref name="objects"/> of a page,
    /// of any kind, out of the page's content, as a deletion takes out an item; refused as an edit is.</summary>
    internal static void Remove(PdfDocument document, PdfPage page, List<ContentObject> objects, List<int> members) =>
        SetContent(page, Rewrite(document, page, Content(page), objects, new ContentEdit
        {
            Members = members,
            Kind = members.Any(m => objects[m].Kind == PageObjectKind.Text) ? ContentKind.Text : ContentKind.Image,
        }, null, string.Empty));

    internal static void SetContent(PdfPage page, string content)
    {
        page.Contents.Elements.Clear();
        var stream = page.Contents.AppendContent();
        stream.CreateStream(PdfAnnotationWriter.Deflate(Encoding.Latin1.GetBytes(content)));
        stream.Elements["/Filter"] = new PdfName("/FlateDecode");
    }

    /// <summary>The character codes, in hex, that the font of the item's first object draws a text with; null when
    /// it cannot draw all of it. PDFium retypes that object alone on its page and writes the page out.</summary>
    static string? Codes(byte[] pdf, ContentEdit edit, string text)
    {
        byte[]? retyped;
        lock (PdfiumDocument.Gate)
        {
            using var scratch = new PdfiumDocument(pdf);
            retyped = scratch.Retyped(edit.Page, edit.Members[0], text);
        }
        if (retyped is null)
            return null;
        using var alone = PdfReader.Open(new MemoryStream(retyped), PdfDocumentOpenMode.Import);
        var content = Content(alone.Pages[edit.Page]);
        var shown = Parse(content).First(o => o.Name == "Tj" && o.Operands.Count > 0 && o.Operands[0].Text).Operands[0];
        return content[(shown.Start + 1)..(shown.End - 1)];
    }

    static bool Near(Rect a, Rect b) =>
        Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y) + Math.Abs(a.Width - b.Width) + Math.Abs(a.Height - b.Height) < 1e-4;

    /// <summary>Where a move or resize takes the item, as a matrix of page space.</summary>
    static Matrix? Transform(PdfAnnotationWriter.PageMap map, ContentEdit edit)
    {
        var box = edit.Expected;
        if (edit.Action == ContentAction.Move)
        {
            var (x0, y0) = map.At(box.X, box.Y);
            var (x1, y1) = map.At(box.X + edit.Shift.X, box.Y + edit.Shift.Y);
            return Matrix.CreateTranslation(x1 - x0, y1 - y0);
        }
        if (edit.Action != ContentAction.Resize)
            return null;
        var (from, to) = (map.Box(box), map.Box(edit.Target));
        var (sx, sy) = ((to.X2 - to.X1) / (from.X2 - from.X1), (to.Y2 - to.Y1) / (from.Y2 - from.Y1));
        return new Matrix(sx, 0, 0, sy, to.X1 - sx * from.X1, to.Y1 - sy * from.Y1);
    }

    /// <summary>A page's content streams joined, one character per byte.</summary>
    internal static string Content(PdfPage page) => string.Join("\n", Enumerable.Range(0, page.Contents.Elements.Count)
        .Select(i => Encoding.Latin1.GetString(page.Contents.Elements.GetDictionary(i)?.Stream?.UnfilteredValue ?? [])));

    /// <summary>What the graphics state holds at an operator: the CTM and the text state the editor needs.</summary>
    sealed record State(Matrix Ctm, double Size, double Scale, double Rise, double Leading, Matrix Line);

    /// <summary>
    /// Rewrites the operators that draw the item's members. Each object PDFium found is matched to the operator
    /// that drew it, and the kinds must agree all along. A text operator is taken out of its text object
    /// (<c>ET … BT</c>) and drawn on its own from its own pen position; after it the line matrix is set back, and
    /// the pen too when more text follows on that line, so that the rest of the text stays where it was.
    /// </summary>
    static string Rewrite(PdfDocument document, PdfPage page, string s, List<ContentObject> objects, ContentEdit edit, Matrix? transform, string retyped)
    {
        var ops = Parse(s);
        var xobjects = page.Resources.Elements.GetDictionary("/XObject");
        var drawn = new List<(PageObjectKind Kind, int Op, State State)>();
        var stack = new Stack<State>();
        var state = new State(Matrix.Identity, 0, 1, 0, 0, Matrix.Identity);
        var path = false;
        for (var i = 0; i < ops.Count; i++)
        {
            var (name, a) = (ops[i].Name, ops[i].Operands.Select(t => Number(s, t)).ToArray());
            switch (name)
            {
                case "q": stack.Push(state); break;
                case "Q": state = stack.Count > 0 ? stack.Pop() with { Line = state.Line } : state; break;
                case "cm" when a.Length == 6: state = state with { Ctm = Of(a) * state.Ctm }; break;
                case "BT": state = state with { Line = Matrix.Identity }; break;
                case "Tf" when a.Length == 2: state = state with { Size = a[1] }; break;
                case "Tz" when a.Length == 1: state = state with { Scale = a[0] / 100 }; break;
                case "Ts" when a.Length == 1: state = state with { Rise = a[0] }; break;
                case "TL" when a.Length == 1: state = state with { Leading = a[0] }; break;
                case "Tm" when a.Length == 6: state = state with { Line = Of(a) }; break;
                case "Td" or "TD" when a.Length == 2:
                    state = state with { Line = Matrix.CreateTranslation(a[0], a[1]) * state.Line, Leading = name == "TD" ? -a[1] : state.Leading };
                    break;
                case "T*" or "'" or "\"":
                    state = state with { Line = Matrix.CreateTranslation(0, -state.Leading) * state.Line };
                    if (name != "T*" && ops[i].Operands.Count > 0 && ops[i].Operands[^1].Text)
                        drawn.Add((PageObjectKind.Text, i, state));
                    break;
                case "Tj" or "TJ" when ops[i].Operands.Count > 0 && ops[i].Operands[^1].Text:
                    drawn.Add((PageObjectKind.Text, i, state));
                    break;
                case "m" or "l" or "c" or "v" or "y" or "re": path = true; break;
                case "n": path = false; break;
                case "S" or "s" or "f" or "F" or "f*" or "B" or "B*" or "b" or "b*":
                    if (path) drawn.Add((PageObjectKind.Path, i, state));
                    path = false;
                    break;
                case "sh": drawn.Add((PageObjectKind.Shading, i, state)); break;
                case "BI": drawn.Add((PageObjectKind.Image, i, state)); break;
                case "Do" when ops[i].Operands.Count > 0:
                    var subtype = xobjects?.Elements.GetDictionary(s[ops[i].Operands[0].Start..ops[i].Operands[0].End])?.Elements.GetName("/Subtype");
                    if (subtype is "/Image" or "/Form")
                        drawn.Add((subtype == "/Image" ? PageObjectKind.Image : PageObjectKind.Form, i, state));
                    break;
            }
        }
        if (!drawn.Select(d => d.Kind).SequenceEqual(objects.Select(o => o.Kind))
            || edit.Kind == ContentKind.Text && objects.Any(o => o.Kind == PageObjectKind.Text && o.Mode >= 4))
            throw new ContentEditException("Edit.Unsupported");

        // The pen where PDFium found a text object, as a text matrix under the CTM that drew it.
        Matrix Pen(int member) => new Matrix(1 / drawn[member].State.Scale, 0, 0, 1, 0, -drawn[member].State.Rise)
            * objects[member].Matrix * drawn[member].State.Ctm.Invert();

        var splices = new List<(int Start, int End, string Text)>();
        for (var k = 0; k < edit.Members.Count; k++)
        {
            var member = edit.Members[k];
            var (kind, at, st) = drawn[member];
            var op = ops[at];
            var raw = s[op.Start..op.End];
            var moved = transform is { } t ? $"{Of(st.Ctm * t * st.Ctm.Invert())} cm " : string.Empty;
            if (kind != PageObjectKind.Text)
            {
                splices.Add((op.Start, op.End, edit.Action switch
                {
                    // A path's construction is ended without painting.
                    ContentAction.Delete => kind == PageObjectKind.Path ? "n" : string.Empty,
                    ContentAction.ReplaceImage => $"q {Of(Fit(st.Ctm, edit.Picture!))} cm {Picture(document, page, edit.Picture!)} Do Q",
                    _ => $"q {moved}{raw} Q",
                }));
                continue;
            }
            string Operand(int n) => s[op.Operands[n].Start..op.Operands[n].End];
            var spacing = op.Name == "\"" ? $"{Operand(0)} Tw {Operand(1)} Tc " : string.Empty;
            var show = edit.Action switch
            {
                ContentAction.Delete => null,
                ContentAction.SetText => k == 0 ? retyped : null,
                _ => op.Name is "Tj" or "TJ" ? raw : $"{Operand(op.Operands.Count - 1)} Tj",
            };
            var restore = $"{Of(st.Line)} Tm{Continuation(s, ops, drawn, member, Pen)}";
            splices.Add((op.Start, op.End, show is null
                ? spacing + restore
                : $"{spacing}ET q {moved}BT {Of(Pen(member))} Tm {show} ET Q BT {restore}"));
        }
        var result = new StringBuilder();
        var from = 0;
        foreach (var (start, end, text) in splices.OrderBy(x => x.Start))
        {
            result.Append(s, from, start - from).Append(' ').Append(text).Append(' ');
            from = end;
        }
        return result.Append(s, from, s.Length - from).ToString();
    }

    /// <summary>When the text after a member goes on from the member's end without moving to a line of its own,
    /// a <c>TJ</c> shift that takes the pen from the line's start to where that text begins.</summary>
    static string Continuation(string s, List<Op> ops, List<(PageObjectKind Kind, int Op, State State)> drawn, int member, Func<int, Matrix> pen)
    {
        var state = drawn[member].State;
        for (var j = drawn[member].Op + 1; j < ops.Count; j++)
        {
            if (ops[j].Name is "Td" or "TD" or "Tm" or "T*" or "'" or "\"" or "BT" or "ET")
                return string.Empty;
            if (ops[j].Name is not ("Tj" or "TJ"))
                continue;
            if (member + 1 >= drawn.Count || drawn[member + 1].Op != j || state.Size * state.Scale == 0)
                throw new ContentEditException("Edit.Unsupported");
            var shift = pen(member + 1) * state.Line.Invert();
            if (Math.Abs(shift.M11 - 1) + Math.Abs(shift.M12) + Math.Abs(shift.M21) + Math.Abs(shift.M22 - 1) > 1e-3
                || Math.Abs(shift.M32) > 0.01 * Math.Abs(state.Size))
                throw new ContentEditException("Edit.Unsupported");
            return $" [{F(-shift.M31 * 1000 / (state.Size * state.Scale))}] TJ";
        }
        return string.Empty;
    }

    /// <summary>A matrix that fits a picture into the unit square its CTM fills, keeping its proportions, centred.</summary>
    static Matrix Fit(Matrix ctm, RasterImage picture)
    {
        var box = Math.Sqrt(ctm.M11 * ctm.M11 + ctm.M12 * ctm.M12) / Math.Sqrt(ctm.M21 * ctm.M21 + ctm.M22 * ctm.M22);
        var k = (double)picture.Width / picture.Height / box;
        return k > 1 ? new Matrix(1, 0, 0, 1 / k, 0, (1 - 1 / k) / 2) : new Matrix(k, 0, 0, 1, (1 - k) / 2, 0);
    }

    /// <summary>New text in Helvetica, its first baseline a little below the top of the target, one line per line.</summary>
    static string AddedText(PdfDocument document, PdfPage page, PdfAnnotationWriter.PageMap map, ContentEdit edit)
    {
        var font = new PdfDictionary(document);
        font.Elements["/Type"] = new PdfName("/Font");
        font.Elements["/Subtype"] = new PdfName("/Type1");
        font.Elements["/BaseFont"] = new PdfName("/Helvetica");
        font.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");
        document.Internals.AddObject(font);
        var size = edit.FontSize;
        var origin = new Point(edit.Target.Left, edit.Target.Top + 0.8 * size / map.DisplayHeight);
        var place = map.Place(origin, origin + new Point(1 / map.DisplayWidth, 0), origin - new Point(0, 1 / map.DisplayHeight));
        var lines = edit.Text.Replace("\r", string.Empty).Split('\n').Select(line =>
        {
            try { return $"<{Convert.ToHexString(WinAnsi.GetBytes(line))}> Tj"; }
            catch (EncoderFallbackException) { throw new ContentEditException("Edit.FontLacks"); }
        });
        return $"q {place} cm BT {Resource(document, page, "/Font", "AwF", font)} {F(size)} Tf {PdfAnnotationWriter.Rgb(Color.FromUInt32(edit.Color))} rg "
            + $"{F(1.2 * size)} TL {string.Join(" T* ", lines)} ET Q\n";
    }

    static string Picture(PdfDocument document, PdfPage page, RasterImage picture) =>
        Resource(document, page, "/XObject", "AwIm", PdfAnnotationWriter.ImageObject(document, picture));

    /// <summary>Adds an object to the page's resources under a new name, and returns the name.</summary>
    static string Resource(PdfDocument document, PdfPage page, string kind, string prefix, PdfDictionary value)
    {
        var names = page.Resources.Elements.GetDictionary(kind);
        if (names is null)
            page.Resources.Elements[kind] = names = new PdfDictionary(document);
        var name = Enumerable.Range(1, int.MaxValue).Select(n => $"/{prefix}{n}").First(n => !names.Elements.ContainsKey(n));
        names.Elements[name] = value.Reference;
        return name;
    }

    static Matrix Of(double[] a) => new(a[0], a[1], a[2], a[3], a[4], a[5]);

    static string Of(Matrix m) => $"{F(m.M11)} {F(m.M12)} {F(m.M21)} {F(m.M22)} {F(m.M31)} {F(m.M32)}";

    static string F(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

    static double Number(string s, Token t) =>
        double.TryParse(s.AsSpan(t.Start, t.End - t.Start), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

    // -------------------------------------------------- Reading a content stream

    /// <summary>One operand: where it is, and whether it is (or holds) a string with something in it.</summary>
    internal readonly record struct Token(int Start, int End, bool Text);

    /// <summary>One operator with its operands, from its first operand to its end. An inline image is one
    /// operator, <c>BI</c>, from <c>BI</c> to <c>EI</c>.</summary>
    internal sealed record Op(string Name, List<Token> Operands, int Start, int End);

    internal static List<Op> Parse(string s)
    {
        var ops = new List<Op>();
        var operands = new List<Token>();
        var at = 0;
        while (Next(s, ref at) is { } token)
        {
            var word = s[token.Start..token.End];
            if (!Regular(s[token.Start]) || word is "true" or "false" or "null" || char.IsDigit(word[0]) || word[0] is '+' or '-' or '.')
            {
                operands.Add(token);
                continue;
            }
            if (word == "BI")
            {
                while (Next(s, ref at) is { } key && s[key.Start..key.End] != "ID") { }
                var end = at + 1;
                while (end < s.Length && !(s[end] == 'E' && end + 1 < s.Length && s[end + 1] == 'I' && IsWhite(s[end - 1])
                                           && (end + 2 == s.Length || IsWhite(s[end + 2]) || !Regular(s[end + 2]))))
                    end++;
                at = Math.Min(s.Length, end + 2);
            }
            ops.Add(new Op(word, operands, operands.Count > 0 ? operands[0].Start : token.Start, at));
            operands = [];
        }
        return ops;
    }

    static Token? Next(string s, ref int at)
    {
        while (at < s.Length && (IsWhite(s[at]) || s[at] == '%'))
            if (s[at++] == '%')
                while (at < s.Length && s[at] is not ('\r' or '\n'))
                    at++;
        if (at >= s.Length)
            return null;
        var start = at;
        var text = false;
        switch (s[at])
        {
            case '(':
                for (var depth = 0; at < s.Length; at++)
                {
                    if (s[at] == '\\') at++;
                    else if (s[at] == '(') depth++;
                    else if (s[at] == ')' && --depth == 0) break;
                }
                at = Math.Min(s.Length, at + 1);
                text = at - start > 2;
                break;
            case '<' when at + 1 < s.Length && s[at + 1] == '<':
                at += 2;
                while (Next(s, ref at) is { } inner && s[inner.Start..inner.End] != ">>") { }
                break;
            case '<':
                var close = s.IndexOf('>', at);
                at = close < 0 ? s.Length : close + 1;
                text = s[start..at].Any(char.IsAsciiHexDigit);
                break;
            case '[':
                at++;
                while (Next(s, ref at) is { } inner && s[inner.Start] != ']')
                    text |= inner.Text;
                break;
            case '>':
                at += at + 1 < s.Length && s[at + 1] == '>' ? 2 : 1;
                break;
            case '/':
                at++;
                while (at < s.Length && !IsWhite(s[at]) && Regular(s[at])) at++;
                break;
            default:
                if (!Regular(s[at])) { at++; break; }
                while (at < s.Length && !IsWhite(s[at]) && Regular(s[at])) at++;
                break;
        }
        return new Token(start, at, text);
    }

    static bool IsWhite(char c) => c is ' ' or '\n' or '\r' or '\t' or '\f' or '\0';

    static bool Regular(char c) => c is not ('(' or ')' or '<' or '>' or '[' or ']' or '{' or '}' or '/' or '%');
}
