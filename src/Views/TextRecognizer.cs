using System.Runtime.InteropServices;
using System.Text;

namespace PdfApp.Views;

/// <summary>One word as the engine read it, in the coordinates of the picture it was handed.</summary>
internal sealed record OcrWord(string Text, int Left, int Top, int Right, int Bottom, bool RightToLeft);

internal sealed record OcrLine(List<OcrWord> Words, double Baseline, double Top);

/// <summary>Lines in reading order, Turn being how far the page was first turned to be read.</summary>
internal sealed record OcrPage(List<OcrLine> Lines, int Width, int Height, int Turn);

internal sealed record OcrReport(int PagesRecognized, int PagesWithText, int Words);

/// <summary>
/// Tesseract behind a plain C interface: the runtime is loaded dynamically at the moment the first
/// image is to be read, so the application starts and runs without it, and every entry point is
/// resolved by name so no import library exists at build time. Text detection, segmentation and
/// recognition all happen inside the engine; what comes out is full UTF-8 text with the box and the
/// confidence of every word, which is all the rebuilding of the page needs.
/// </summary>
internal sealed class TextRecognizer : IDisposable
{
    static readonly object LoadLock = new();

    static nint _library;

    readonly nint _api;
    readonly SetImageFn _setImage;
    readonly SetIntFn _setResolution;
    readonly RecognizeFn _recognize;
    readonly GetFn _getIterator;
    readonly GetFn _pageIterator;
    readonly BoxFn _box;
    readonly TextFn _text;
    readonly HandleFn _deleteText;
    readonly ConfidenceFn _confidence;
    readonly LevelFn _isAtBeginning;
    readonly LevelFn _next;
    readonly BaselineFn _baseline;
    readonly HandleFn _deleteIterator;
    readonly HandleFn _clear;
    readonly HandleFn _end;
    readonly HandleFn _delete;

    /// <summary>The recognition models installed beside the application.</summary>
    internal static string DataFolder =>
        Path.Combine(AppContext.BaseDirectory, "ocr", "tessdata");

    internal static bool HasLanguage(string code) =>
        File.Exists(Path.Combine(DataFolder, code + ".traineddata"));

    TextRecognizer(nint api)
    {
        _api = api;
        _setImage = Export<SetImageFn>("TessBaseAPISetImage");
        _setResolution = Export<SetIntFn>("TessBaseAPISetSourceResolution");
        _recognize = Export<RecognizeFn>("TessBaseAPIRecognize");
        _getIterator = Export<GetFn>("TessBaseAPIGetIterator");
        _pageIterator = Export<GetFn>("TessResultIteratorGetPageIterator");
        _box = Export<BoxFn>("TessPageIteratorBoundingBox");
        _text = Export<TextFn>("TessResultIteratorGetUTF8Text");
        _deleteText = Export<HandleFn>("TessDeleteText");
        _confidence = Export<ConfidenceFn>("TessResultIteratorConfidence");
        _isAtBeginning = Export<LevelFn>("TessPageIteratorIsAtBeginningOf");
        _next = Export<LevelFn>("TessResultIteratorNext");
        _baseline = Export<BaselineFn>("TessPageIteratorBaseline");
        _deleteIterator = Export<HandleFn>("TessResultIteratorDelete");
        _clear = Export<HandleFn>("TessBaseAPIClear");
        _end = Export<HandleFn>("TessBaseAPIEnd");
        _delete = Export<HandleFn>("TessBaseAPIDelete");
    }

    static T Export<T>(string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_library, name));

    /// <summary>
    /// Loads the engine and creates an engine with its language models read from the installation.
    /// The languages are codes joined with '+', each of which needs its model installed.
    /// Returning null with the reason.
    /// </summary>
    public static TextRecognizer? Start(string languages, out OcrProblem problem)
    {
        problem = LoadLibrary();
        if (problem != OcrProblem.None)
            return null;

        if (languages.Split('+').Any(code => !HasLanguage(code)))
        {
            problem = OcrProblem.NoLanguageData;
            return null;
        }

        var api = Export<CreateFn>("TessBaseAPICreate")();
        if (api == nint.Zero)
        {
            problem = OcrProblem.NotInstalled;
            return null;
        }

        var data = NativePath(DataFolder);
        if (Export<Init3Fn>("TessBaseAPIInit3")(api, Utf8(data), Utf8(languages)) != 0)
        {
            Export<HandleFn>("TessBaseAPIDelete")(api);
            problem = OcrProblem.NoLanguageData;
            return null;
        }

        var engine = new TextRecognizer(api);
        Export<SetVariableFn>("TessBaseAPISetVariable")(
            api, Utf8("debug_file"), Utf8(OperatingSystem.IsWindows() ? "NUL" : "/dev/null"));
        return engine;
    }

    static OcrProblem LoadLibrary()
    {
        lock (LoadLock)
        {
            if (_library != nint.Zero)
                return OcrProblem.None;

            if (OperatingSystem.IsWindows())
            {
                var folder = Path.Combine(AppContext.BaseDirectory, "ocr");
                var leptonica = Path.Combine(folder, "leptonica-1.82.0.dll");
                var tesseract = Path.Combine(folder, "tesseract50.dll");
                if (!File.Exists(leptonica) || !File.Exists(tesseract))
                    return OcrProblem.NotInstalled;
                if (!NativeLibrary.TryLoad(leptonica, out _) || !NativeLibrary.TryLoad(tesseract, out _library))
                {
                    var runtime = new[] { "vcruntime140.dll", "vcruntime140_1.dll", "msvcp140.dll" }
                        .All(name => NativeLibrary.TryLoad(name, out _));
                    return runtime ? OcrProblem.NotInstalled : OcrProblem.MissingRuntime;
                }
            }
            else
            {
                var names = OperatingSystem.IsMacOS()
                    ? new[] { "libtesseract.5.dylib", "libtesseract.dylib" }
                    : new[] { "libtesseract.so.5", "libtesseract.so" };
                foreach (var name in names)
                    if (NativeLibrary.TryLoad(name, out _library))
                        break;
                if (_library == nint.Zero)
                    return OcrProblem.NotInstalled;
            }

            // An older runtime on the library path answers a different set of entry points. Checking
            // every one of ours now keeps a partial installation from failing halfway through a book.
            string[] needed =
            [
                "TessBaseAPICreate", "TessBaseAPIInit3", "TessBaseAPISetImage",
                "TessBaseAPISetSourceResolution", "TessBaseAPIRecognize", "TessBaseAPIGetIterator",
                "TessResultIteratorGetPageIterator", "TessPageIteratorBoundingBox",
                "TessResultIteratorGetUTF8Text", "TessDeleteText", "TessResultIteratorConfidence",
                "TessPageIteratorIsAtBeginningOf", "TessResultIteratorNext", "TessPageIteratorBaseline",
                "TessResultIteratorDelete", "TessBaseAPIClear", "TessBaseAPIEnd", "TessBaseAPIDelete",
                "TessBaseAPISetVariable"
            ];
            try
            {
                foreach (var name in needed)
                    NativeLibrary.GetExport(_library, name);
            }
            catch (EntryPointNotFoundException)
            {
                NativeLibrary.Free(_library);
                _library = nint.Zero;
                return OcrProblem.NotInstalled;
            }

            return OcrProblem.None;
        }
    }

    /// <summary>The text lines and words of one image, with full UTF-8 text and the word confidence.</summary>
    public List<OcrLine> Recognize(byte[] grey, int width, int height, int dpi, out double confidence)
    {
        var lines = new List<OcrLine>();
        confidence = 0;

        _setImage(_api, grey, width, height, 1, width);
        _setResolution(_api, dpi);
        if (_recognize(_api, nint.Zero) != 0)
            return lines;

        var iterator = _getIterator(_api);
        if (iterator == nint.Zero)
            return lines;
        double confidenceSum = 0, weight = 0;
        try
        {
            var page = _pageIterator(iterator);
            OcrLine? line = null;
            do
            {
                if (line is null || _isAtBeginning(page, LevelTextLine) != 0)
                {
                    double baseline = double.NaN, top = double.NaN;
                    if (_baseline(page, LevelTextLine, out _, out var by1, out _, out var by2) != 0)
                        baseline = (by1 + by2) / 2.0;
                    if (_box(page, LevelTextLine, out _, out var ltop, out _, out _) != 0)
                        top = ltop;
                    line = new OcrLine([], baseline, top);
                    lines.Add(line);
                }

                if (_box(page, LevelWord, out var left, out var wtop, out var right, out var bottom) == 0)
                    continue;
                var pointer = _text(iterator, LevelWord);
                if (pointer == nint.Zero)
                    continue;
                string text;
                try
                {
                    text = (Marshal.PtrToStringUTF8(pointer) ?? string.Empty).Trim();
                }
                finally
                {
                    _deleteText(pointer);
                }
                if (text.Length == 0)
                    continue;
                var conf = _confidence(iterator, LevelWord);
                confidenceSum += conf * text.Length;
                weight += text.Length;
                // Below this the engine has read a picture of the words: keep the confidence, it is
                // what tells a good recognition from a bad one, but not the words as page text.
                if (conf < 20)
                    continue;
                line.Words.Add(new OcrWord(text, left, wtop, right, bottom, IsRightToLeft(text)));
            } while (_next(iterator, LevelWord) != 0);
        }
        finally
        {
            _deleteIterator(iterator);
            _clear(_api);
        }

        lines.RemoveAll(line => line.Words.Count == 0);
        confidence = weight > 0 ? confidenceSum / weight : 0;
        return lines;
    }

    /// <summary>Whether any letter block a word is written in needs the text set from the right.</summary>
    internal static bool IsRightToLeft(string text) =>
        text.Any(c => c is >= (char)0x0590 and <= (char)0x065F
            or >= (char)0x066A and <= (char)0x06EF or >= (char)0x06FA and <= (char)0x08FF
            or >= (char)0xFB1D and <= (char)0xFDFF or >= (char)0xFE70 and <= (char)0xFEFC);

    static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text + '\0');

    /// <summary>
    /// On Windows a path the engine is given has to be standard ASCII: .traineddata is almost always
    /// read through a C file stream, which does not carry Unicode on that platform, so a profile or
    /// folder holding letters outside of it makes the models impossible to find. Documents are read
    /// from their own path and never pass here, only the place the recognition models were installed.
    /// </summary>
    static string NativePath(string path)
    {
        if (!OperatingSystem.IsWindows() || path.All(c => c < 128))
            return path;
        var buffer = new StringBuilder(1024);
        var length = GetShortPathNameW(path, buffer, buffer.Capacity);
        return length > 0 && length < buffer.Capacity ? buffer.ToString() : path;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern int GetShortPathNameW(string longPath, StringBuilder shortPath, int bufferLength);

    public void Dispose()
    {
        _end(_api);
        _delete(_api);
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate nint CreateFn();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int Init3Fn(nint handle, byte[] dataPath, byte[] language);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void SetImageFn(nint handle, byte[] pixels, int width, int height, int bytesPerPixel, int bytesPerLine);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void SetIntFn(nint handle, int value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int RecognizeFn(nint handle, nint monitor);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate nint GetFn(nint handle);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int BoxFn(nint iterator, int level, out int left, out int top, out int right, out int bottom);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate nint TextFn(nint iterator, int level);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void HandleFn(nint handle);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate float ConfidenceFn(nint iterator, int level);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int LevelFn(nint iterator, int level);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int BaselineFn(nint iterator, int level, out int x1, out int y1, out int x2, out int y2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int SetVariableFn(nint handle, byte[] name, byte[] value);

    const int LevelTextLine = 2;
    const int LevelWord = 3;
}
