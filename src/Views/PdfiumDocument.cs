using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Docnet.Core;
using PdfApp.Localization;

namespace PdfApp.Views;

/// <summary>
/// One PDF opened in PDFium, the native library that ships inside Docnet.Core: page sizes, pictures of
/// pages, the outline, comments, links and signatures, and unlocking encrypted files. PDFium is not
/// thread-safe, so every use of it, Docnet's included, runs under <see cref="Gate"/>.
/// </summary>
internal sealed unsafe partial class PdfiumDocument : IDisposable
{
    /// <summary>How an attempt to open an encrypted file went.</summary>
    internal enum LockState { NotEncrypted, NeedsPassword, Unlocked, Broken }

    /// <summary>Serialises all PDFium use in the process.</summary>
    public static readonly object Gate = new();

    const string Lib = "pdfium";
    const int Annot = 0x01, Bgra = 4, HiddenFlag = 2, GoTo = 1, UriAction = 3, RemoveSecurity = 3;
    /// <summary>The device size page points are mapped onto to read them as fractions of the page.</summary>
    const int Unit = 1 << 20;

    GCHandle _pin;
    nint _document, _form, _formInfo;

    public int PageCount { get; }

    static PdfiumDocument()
    {
        // Docnet's DocLib calls FPDF_InitLibrary once for the process; starting PDFium through it keeps that to one call.
        lock (Gate) _ = DocLib.Instance;
    }

    public PdfiumDocument(byte[] pdf, string? password = null)
    {
        _pin = GCHandle.Alloc(pdf, GCHandleType.Pinned);
        _document = FPDF_LoadMemDocument(_pin.AddrOfPinnedObject(), pdf.Length, password);
        if (_document == 0)
        {
            var error = FPDF_GetLastError().Value;
            _pin.Free();
            throw error switch
            {
                4 => new UnauthorizedAccessException(Loc.T(password is null ? "Prot.NeedsOpenPassword" : "Prot.WrongPassword")),
                5 => new NotSupportedException(Loc.T("Prot.CannotDecrypt")),
                _ => new InvalidDataException(Loc.T("Err.NotPdf")),
            };
        }
        PageCount = FPDF_GetPageCount(_document);
    }

    /// <summary>A page's size in points, as shown: its /Rotate applied.</summary>
    public (double Width, double Height) PageSize(int page)
    {
        FPDF_GetPageSizeByIndexF(_document, page, out var size);
        return (size.Width, size.Height);
    }

    /// <summary>A page as top-down BGRA on a transparent background, <paramref name="scale"/> pixels per point.
    /// Without <paramref name="comments"/> the comment annotations are left out; form fields and links stay.</summary>
    public (int Width, int Height, byte[] Pixels) Render(int page, double scale, bool annotations, bool comments)
    {
        var (width, height) = Pixels(page, scale);
        return (width, height, Draw(page, 0, 0, width, height, scale, annotations, comments));
    }

    /// <summary>The <paramref name="width"/> × <paramref name="height"/> pixels at <paramref name="left"/>,
    /// <paramref name="top"/> of the page rendered at <paramref name="scale"/>.</summary>
    public byte[] RenderPart(int page, double scale, int left, int top, int width, int height, bool comments) =>
        Draw(page, left, top, width, height, scale, true, comments);

    (int Width, int Height) Pixels(int page, double scale)
    {
        var (w, h) = PageSize(page);
        return (Math.Max(1, (int)Math.Round(w * scale)), Math.Max(1, (int)Math.Round(h * scale)));
    }

    byte[] Draw(int index, int left, int top, int width, int height, double scale, bool annotations, bool comments)
    {
        var (fullWidth, fullHeight) = Pixels(index, scale);
        var pixels = new byte[width * height * 4];
        var page = LoadPage(index);
        var hidden = new List<(nint Annot, int Flags)>();
        try
        {
            // Comments are hidden by their /F flag for this one drawing, then given their flags back.
            for (int i = 0, count = annotations && !comments ? FPDFPage_GetAnnotCount(page) : 0; i < count; i++)
            {
                var annot = FPDFPage_GetAnnot(page, i);
                if (!IsComment(annot))
                {
                    FPDFPage_CloseAnnot(annot);
                    continue;
                }
                var flags = FPDFAnnot_GetFlags(annot);
                hidden.Add((annot, flags));
                FPDFAnnot_SetFlags(annot, flags | HiddenFlag);
            }
            fixed (byte* buffer = pixels)
            {
                var bitmap = FPDFBitmap_CreateEx(width, height, Bgra, (nint)buffer, width * 4);
                FPDF_RenderPageBitmap(bitmap, page, -left, -top, fullWidth, fullHeight, 0, annotations ? Annot : 0);
                // Form fields are not part of the page's drawing: PDFium's form filler draws them.
                if (annotations)
                    FPDF_FFLDraw(Form(), bitmap, page, -left, -top, fullWidth, fullHeight, 0, Annot);
                FPDFBitmap_Destroy(bitmap);
            }
        }
        finally
        {
            foreach (var (annot, flags) in hidden)
            {
                FPDFAnnot_SetFlags(annot, flags);
                FPDFPage_CloseAnnot(annot);
            }
            FPDF_ClosePage(page);
        }
        return pixels;
    }

    /// <summary>The outline: titles, targets (a page and a place on it, or a web address), open state, children.</summary>
    public List<Bookmark> Bookmarks() => Outline(0, new HashSet<nint>());

    List<Bookmark> Outline(nint parent, HashSet<nint> seen)
    {
        var list = new List<Bookmark>();
        // A damaged outline can loop back on itself; each entry is read once.
        for (var item = FPDFBookmark_GetFirstChild(_document, parent); item != 0 && seen.Add(item);
             item = FPDFBookmark_GetNextSibling(_document, item))
        {
            var (page, dest, uri) = Target(FPDFBookmark_GetDest(_document, item), FPDFBookmark_GetAction(item));
            double? top = null;
            if (page >= 0 && FPDFDest_GetLocationInPage(dest, out _, out var hasY, out _, out var x, out var y, out _) != 0 && hasY != 0)
            {
                var shown = LoadPage(page);
                top = Math.Clamp(Fraction(shown, x, y).Y, 0, 1);
                FPDF_ClosePage(shown);
            }
            list.Add(new Bookmark
            {
                Title = Text(true, (b, n) => FPDFBookmark_GetTitle(item, b, n)),
                Page = page,
                Top = top,
                Uri = uri,
                Open = FPDFBookmark_GetCount(item) > 0,
                Children = Outline(item, seen),
            });
        }
        return list;
    }

    /// <summary>A page's comments: every annotation but links, form fields and pop-ups.
    /// Kind is the /Subtype name; Top is a fraction from the top of the page.</summary>
    public List<PdfComment> Comments(int index)
    {
        var list = new List<PdfComment>();
        var page = LoadPage(index);
        for (int i = 0, count = FPDFPage_GetAnnotCount(page); i < count; i++)
        {
            var annot = FPDFPage_GetAnnot(page, i);
            if (IsComment(annot) && FPDFAnnot_GetRect(annot, out var rect) != 0)
                list.Add(new PdfComment(index, Value(annot, "Subtype"), Value(annot, "Contents"), Value(annot, "T"), Place(page, rect).Y));
            FPDFPage_CloseAnnot(annot);
        }
        FPDF_ClosePage(page);
        return list;
    }

    /// <summary>A page's own links, in fractions of the page from its top left.
    /// A link inside the document has no address; one to the web has no page.</summary>
    public List<PdfLink> Links(int index)
    {
        var list = new List<PdfLink>();
        var page = LoadPage(index);
        var start = 0;
        while (FPDFLink_Enumerate(page, ref start, out var link) != 0)
        {
            var (target, _, uri) = Target(FPDFLink_GetDest(_document, link), FPDFLink_GetAction(link));
            if ((target >= 0 || uri is not null) && FPDFLink_GetAnnotRect(link, out var rect) != 0)
            {
                var (x, y, w, h) = Place(page, rect);
                list.Add(new PdfLink(x, y, w, h, uri, target));
            }
        }
        FPDF_ClosePage(page);
        return list;
    }

    /// <summary>The signatures as the file holds them, in PDFium's order.</summary>
    public List<RawSignature> Signatures()
    {
        var list = new List<RawSignature>();
        for (int i = 0, count = FPDF_GetSignatureCount(_document); i < count; i++)
        {
            var signature = FPDF_GetSignatureObject(_document, i);
            var range = new int[(int)FPDFSignatureObj_GetByteRange(signature, null, default).Value];
            FPDFSignatureObj_GetByteRange(signature, range, new CULong((nuint)range.Length));
            list.Add(new RawSignature(range,
                Bytes((b, n) => FPDFSignatureObj_GetContents(signature, b, n)),
                Text(false, (b, n) => FPDFSignatureObj_GetSubFilter(signature, b, n)),
                Text(true, (b, n) => FPDFSignatureObj_GetReason(signature, b, n)),
                Text(false, (b, n) => FPDFSignatureObj_GetTime(signature, b, n))));
        }
        return list;
    }

    /// <summary>
    /// Opens a file with a password (none tries the empty one). An encrypted file that opens comes back as
    /// <c>Plain</c>, a copy with the encryption removed, with what the password allows (all bits set for the
    /// owner password), what the file allows without the owner password, and the security revision.
    /// </summary>
    public static (LockState State, byte[]? Plain, uint Permissions, uint UserPermissions, int Revision) Unlock(byte[] pdf, string? password)
    {
        try
        {
            using var document = new PdfiumDocument(pdf, password);
            var revision = FPDF_GetSecurityHandlerRevision(document._document);
            var permissions = (uint)FPDF_GetDocPermissions(document._document).Value;
            if (revision < 0)
                return (LockState.NotEncrypted, null, permissions, permissions, revision);
            var plain = document.WithoutSecurity();
            return plain is null
                ? (LockState.Broken, null, 0, 0, revision)
                : (LockState.Unlocked, plain, permissions, EncryptPermissions(pdf) ?? permissions, revision);
        }
        catch (UnauthorizedAccessException)
        {
            return (LockState.NeedsPassword, null, 0, 0, -1);
        }
        catch (Exception)
        {
            return (LockState.Broken, null, 0, 0, -1);
        }
    }

    /// <summary>The /P of the file's encryption dictionary. PDFium only tells the permissions of the password
    /// used, and the dictionary itself is never encrypted nor kept in an object stream.</summary>
    static uint? EncryptPermissions(byte[] pdf)
    {
        var text = Encoding.Latin1.GetString(pdf);
        if (Regex.Matches(text, @"/Encrypt\s*(?:(\d+)\s+(\d+)\s+R|<<)").LastOrDefault() is not { } encrypt)
            return null;
        var at = encrypt.Groups[1].Success
            ? Regex.Matches(text, $@"(?<!\d){encrypt.Groups[1].Value}\s+{encrypt.Groups[2].Value}\s+obj\b").LastOrDefault()?.Index ?? -1
            : encrypt.Index;
        if (at < 0)
            return null;
        var end = text.IndexOf("endobj", at, StringComparison.Ordinal);
        var p = new Regex(@"/P\s*(-?\d+)").Match(text, at, (end < 0 ? text.Length : end) - at);
        return p.Success ? unchecked((uint)long.Parse(p.Groups[1].Value)) : null;
    }

    static MemoryStream? _written;

    byte[]? WithoutSecurity()
    {
        // PDFium writes through a callback; Gate keeps one save at a time, so the stream can be static.
        _written = new MemoryStream();
        var writer = new FileWrite { Version = 1, WriteBlock = &WriteBlock };
        var saved = FPDF_SaveAsCopy(_document, &writer, RemoveSecurity) != 0 ? _written.ToArray() : null;
        _written = null;
        return saved;
    }

    [UnmanagedCallersOnly]
    static int WriteBlock(FileWrite* writer, byte* data, CULong size)
    {
        _written!.Write(new ReadOnlySpan<byte>(data, (int)size.Value));
        return 1;
    }

    public void Dispose()
    {
        if (_document == 0)
            return;
        if (_form != 0)
            FPDFDOC_ExitFormFillEnvironment(_form);
        NativeMemory.Free((void*)_formInfo);
        FPDF_CloseDocument(_document);
        _document = 0;
        _pin.Free();
    }

    /// <summary>The form filler, made on first use: a version 1 FPDF_FORMFILLINFO with no callbacks,
    /// which PDFium keeps for the handle's life.</summary>
    nint Form()
    {
        if (_form == 0)
        {
            _formInfo = (nint)NativeMemory.AllocZeroed(64, (nuint)sizeof(nint));
            *(int*)_formInfo = 1;
            _form = FPDFDOC_InitFormFillEnvironment(_document, _formInfo);
        }
        return _form;
    }

    nint LoadPage(int index)
    {
        var page = FPDF_LoadPage(_document, index);
        return page != 0 ? page : throw new ArgumentOutOfRangeException(nameof(index));
    }

    /// <summary>Comments are all annotations but links (2), pop-ups (16) and form fields (20).</summary>
    static bool IsComment(nint annot) => FPDFAnnot_GetSubtype(annot) is not (2 or 16 or 20);

    /// <summary>The page a destination or action leads to, the destination, and the web address of a URI action.</summary>
    (int Page, nint Dest, string? Uri) Target(nint dest, nint action)
    {
        if (dest == 0 && action != 0)
        {
            var type = FPDFAction_GetType(action).Value;
            if (type == UriAction)
                return (-1, 0, Text(false, (b, n) => FPDFAction_GetURIPath(_document, action, b, n)));
            if (type == GoTo)
                dest = FPDFAction_GetDest(_document, action);
        }
        return (dest == 0 ? -1 : FPDFDest_GetDestPageIndex(_document, dest), dest, null);
    }

    /// <summary>A point of page space as fractions of the page as shown, from its top left.</summary>
    static (double X, double Y) Fraction(nint page, double x, double y)
    {
        FPDF_PageToDevice(page, 0, 0, Unit, Unit, 0, x, y, out var dx, out var dy);
        return ((double)dx / Unit, (double)dy / Unit);
    }

    static (double X, double Y, double W, double H) Place(nint page, Rectangle r)
    {
        var (x1, y1) = Fraction(page, r.Left, r.Top);
        var (x2, y2) = Fraction(page, r.Right, r.Bottom);
        return (Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
    }

    static string Value(nint annot, string key) => Text(true, (b, n) => FPDFAnnot_GetStringValue(annot, key, b, n));

    delegate CULong Getter(byte[]? buffer, CULong length);

    /// <summary>Asks PDFium for the length, then for the bytes.</summary>
    static byte[] Bytes(Getter get)
    {
        var buffer = new byte[(int)get(null, default).Value];
        if (buffer.Length > 0)
            get(buffer, new CULong((nuint)buffer.Length));
        return buffer;
    }

    /// <summary>A zero-ended string, UTF-16LE when <paramref name="wide"/>, else 7-bit.</summary>
    static string Text(bool wide, Getter get) =>
        (wide ? Encoding.Unicode : Encoding.UTF8).GetString(Bytes(get)).TrimEnd('\0');

    [StructLayout(LayoutKind.Sequential)]
    struct Size { public float Width, Height; }

    [StructLayout(LayoutKind.Sequential)]
    struct Rectangle { public float Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    struct FileWrite
    {
        public int Version;
        public delegate* unmanaged<FileWrite*, byte*, CULong, int> WriteBlock;
    }

    [DllImport(Lib)] static extern nint FPDF_LoadMemDocument(nint data, int size, [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);
    [DllImport(Lib)] static extern CULong FPDF_GetLastError();
    [DllImport(Lib)] static extern void FPDF_CloseDocument(nint document);
    [DllImport(Lib)] static extern int FPDF_GetPageCount(nint document);
    [DllImport(Lib)] static extern int FPDF_GetPageSizeByIndexF(nint document, int index, out Size size);
    [DllImport(Lib)] static extern nint FPDF_LoadPage(nint document, int index);
    [DllImport(Lib)] static extern void FPDF_ClosePage(nint page);
    [DllImport(Lib)] static extern int FPDF_PageToDevice(nint page, int startX, int startY, int sizeX, int sizeY, int rotate, double pageX, double pageY, out int deviceX, out int deviceY);
    [DllImport(Lib)] static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint firstScan, int stride);
    [DllImport(Lib)] static extern void FPDFBitmap_Destroy(nint bitmap);
    [DllImport(Lib)] static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    [DllImport(Lib)] static extern int FPDFPage_GetAnnotCount(nint page);
    [DllImport(Lib)] static extern nint FPDFPage_GetAnnot(nint page, int index);
    [DllImport(Lib)] static extern void FPDFPage_CloseAnnot(nint annot);
    [DllImport(Lib)] static extern int FPDFAnnot_GetSubtype(nint annot);
    [DllImport(Lib)] static extern int FPDFAnnot_GetFlags(nint annot);
    [DllImport(Lib)] static extern int FPDFAnnot_SetFlags(nint annot, int flags);
    [DllImport(Lib)] static extern int FPDFAnnot_GetRect(nint annot, out Rectangle rect);
    [DllImport(Lib)] static extern CULong FPDFAnnot_GetStringValue(nint annot, string key, byte[]? buffer, CULong length);
    [DllImport(Lib)] static extern nint FPDFBookmark_GetFirstChild(nint document, nint bookmark);
    [DllImport(Lib)] static extern nint FPDFBookmark_GetNextSibling(nint document, nint bookmark);
    [DllImport(Lib)] static extern CULong FPDFBookmark_GetTitle(nint bookmark, byte[]? buffer, CULong length);
    [DllImport(Lib)] static extern int FPDFBookmark_GetCount(nint bookmark);
    [DllImport(Lib)] static extern nint FPDFBookmark_GetDest(nint document, nint bookmark);
    [DllImport(Lib)] static extern nint FPDFBookmark_GetAction(nint bookmark);
    [DllImport(Lib)] static extern CULong FPDFAction_GetType(nint action);
    [DllImport(Lib)] static extern nint FPDFAction_GetDest(nint document, nint action);
    [DllImport(Lib)] static extern CULong FPDFAction_GetURIPath(nint document, nint action, byte[]? buffer, CULong length);
    [DllImport(Lib)] static extern int FPDFDest_GetDestPageIndex(nint document, nint dest);
    [DllImport(Lib)] static extern int FPDFDest_GetLocationInPage(nint dest, out int hasX, out int hasY, out int hasZoom, out float x, out float y, out float zoom);
    [DllImport(Lib)] static extern int FPDFLink_Enumerate(nint page, ref int start, out nint link);
    [DllImport(Lib)] static extern int FPDFLink_GetAnnotRect(nint link, out Rectangle rect);
    [DllImport(Lib)] static extern nint FPDFLink_GetDest(nint document, nint link);
    [DllImport(Lib)] static extern nint FPDFLink_GetAction(nint link);
    [DllImport(Lib)] static extern int FPDF_GetSignatureCount(nint document);
    [DllImport(Lib)] static extern nint FPDF_GetSignatureObject(nint document, int index);
    [DllImport(Lib)] static extern CULong FPDFSignatureObj_GetContents(nint signature, byte[]? buffer, CULong length);
    [DllImport(Lib)] static extern CULong FPDFSignatureObj_GetByteRange(nint signature, int[]? buffer, CULong length);
    [DllImport(Lib)] static extern CULong FPDFSignatureObj_GetSubFilter(nint signature, byte[]? buffer, CULong length);
    [DllImport(Lib)] static extern CULong FPDFSignatureObj_GetReason(nint signature, byte[]? buffer, CULong length);
    [DllImport(Lib)] static extern CULong FPDFSignatureObj_GetTime(nint signature, byte[]? buffer, CULong length);
    [DllImport(Lib)] static extern int FPDF_GetSecurityHandlerRevision(nint document);
    [DllImport(Lib)] static extern CULong FPDF_GetDocPermissions(nint document);
    [DllImport(Lib)] static extern nint FPDFDOC_InitFormFillEnvironment(nint document, nint formInfo);
    [DllImport(Lib)] static extern void FPDFDOC_ExitFormFillEnvironment(nint form);
    [DllImport(Lib)] static extern void FPDF_FFLDraw(nint form, nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    [DllImport(Lib)] static extern int FPDF_SaveAsCopy(nint document, FileWrite* writer, uint flags);
}
