/*
 * Reads a PDF held as one byte array without drawing it: it builds a map from object numbers to
 * locations, loads objects on demand, finds pages and can write single values back out in PDF
 * syntax. The constructor follows the chain of cross-reference sections from the offset after the
 * last "startxref" back through each /Prev, and merges entries so that the newest section wins.
 * Load uses that map either to parse an object at a byte offset or to take it from a decoded
 * object stream, which is cached; Resolve follows references through Load. Page walks the page
 * tree and passes inherited boxes and rotation down to the leaf. The nested Parser turns bytes
 * into values (long, Real, bool, null, Name, Str, Ref, List<object>, Dict), and every failure is a
 * NotSupportedException built by Unsupported.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace PdfApp.Views;

/// <summary>
///     A reader of the structure of a PDF: the cross reference, its objects and the
///     page tree. It does not draw, it only reads, and it can write single values back.
/// </summary>
internal sealed class RawPdf
{
    /// <summary>
    /// The whole file. Every offset in the cross reference points into it, and each Parser reads
    /// from this same array.
    /// </summary>
    private readonly byte[] _data;
    /// <summary>
    /// Object number to entry for the whole chain. It is filled newest section first with TryAdd,
    /// so the first section that names a number decides it.
    /// </summary>
    private readonly Dictionary<int, Entry> _entries = new();
    /// <summary>
    /// Decoded object streams keyed by the stream's own object number, filled lazily by StreamOf so
    /// each stream is inflated at most once.
    /// </summary>
    private readonly Dictionary<int, ObjectStream> _streams = new();

    /// <summary>Where the cross-reference for the file begins.</summary>
    public long StartXref { get; }
    /// <summary>True if the cross-reference is itself a stream.</summary>
    public bool UsesXrefStream { get; }
    /// <summary>The number one greater than the largest object.</summary>
    public int Size { get; }
    /// <summary>The root of the document.</summary>
    public Ref Root { get; }
    /// <summary>The document's information dictionary.</summary>
    public Ref Info { get; }
    /// <summary>The two identifiers of the document.</summary>
    public List<object>? Id { get; }

    /// <summary>
    /// The cross reference is read completely here and is never reread, so the data must not change
    /// after construction.
    /// </summary>
    public RawPdf(byte[] data)
    {
        _data = data;
        StartXref = FindStartXref();
        Ref? root = null;
        var size = 0;
        var first = true;
        // The offsets already read. A repeated offset, or a chain longer than 2000 sections, stops
        // the walk.
        var seen = new HashSet<long>();
        var section = (long?)StartXref;
        while (section != null)
        {
            if (!seen.Add(section.Value) || seen.Count > 2000)
                throw Unsupported("the cross-reference sections go in a circle");

            var entries = new Dictionary<int, Entry>();
            // Each section first fills a fresh map, so a hybrid stream can be merged into it
            // before it meets the entries of newer sections.
            var trailer = ReadSection(section.Value, entries, out var isStream);
            // UsesXrefStream describes only the section that startxref points to, the newest one.
            if (first)
            {
                UsesXrefStream = isStream;
                first = false;
            }
            // An /Encrypt key in any trailer of the chain rejects the file.
            if (trailer["Encrypt"] != null)
                throw Unsupported("the file is protected");

            if (!isStream)
            {
                // A hybrid file also names a stream with the newer kind of entries.
                // The stream wins an entry only where the table has none or a free one.
                if (trailer["XRefStm"] is long hybrid && seen.Add(hybrid))
                {
                    // The stream's offset was added to seen above, so a /Prev that leads to the
                    // same offset later counts as a circle.
                    var extra = new Dictionary<int, Entry>();
                    ReadSection(hybrid, extra, out var hybridStream);
                    if (!hybridStream)
                        throw Unsupported("/XRefStm does not lead to a stream");
                    // A table entry that is in use is kept, while the stream fills in numbers that
                    // are missing or marked free, as the comment above says.
                    foreach (var pair in extra)
                        if (!entries.TryGetValue(pair.Key, out var replaced) || replaced.Type == 0)
                            entries[pair.Key] = pair.Value;
                }
            }

            // TryAdd keeps what a newer section already gave. If object 5 appears in the newest
            // section and again in its /Prev, the newest offset is used.
            foreach (var pair in entries) _entries.TryAdd(pair.Key, pair.Value);
            // Root, Info and ID come from the newest trailer that has them, because ??= sets each
            // of them only once.
            root ??= trailer["Root"] as Ref;
            Info ??= trailer["Info"] as Ref;
            Id ??= trailer["ID"] as List<object>;
            // The largest /Size over all trailers is kept. Each one is first clamped to
            // int.MaxValue - 1000 so the cast to int cannot overflow.
            if (trailer["Size"] is long trailerSize) size = (int)Math.Max(size, Math.Min(trailerSize, int.MaxValue - 1000));
            // Only an integer /Prev continues the chain. Any other value ends the walk.
            section = trailer["Prev"] is long prev ? prev : null;
        }

        // Size is also raised to one past the highest known entry number. With entries up to 41
        // and a trailer /Size of 30, Size becomes 42.
        foreach (var number in _entries.Keys)
            size = Math.Max(size, number + 1);
        Root = root ?? throw Unsupported("no /Root");
        Size = size;
    }

    /// <summary>
    /// The exception is returned rather than thrown, so callers can write "throw Unsupported(...)"
    /// and can also use it after ??.
    /// </summary>
    private static NotSupportedException Unsupported(string what)
        => new("This PDF cannot be added to: " + what + ".");

    // --- Objects ------------------------------------------------------------

    /// <summary>Loads an object by its number and gives the generation found in the file.</summary>
    public object? Load(int number, out int generation)
    {
        // Objects that come from object streams, and missing objects, report generation 0.
        generation = 0;
        // Numbers that have no entry and entries marked free both load as null.
        if (!_entries.TryGetValue(number, out var entry) || entry.Type == 0)
            return null;

        // Type 1 entries hold a byte offset in A and the generation in B.
        if (entry.Type == 1)
        {
            generation = entry.B;
            return ReadIndirect(entry.A, number, out _);
        }

        // Type 2 entries name their object stream in A. The object is then looked up by its number
        // in that stream's table, and the index in B is not used.
        var stream = StreamOf((int)entry.A);
        if (!stream.Offsets.TryGetValue(number, out var position))
            throw Unsupported("an object is missing from its object stream");
        // Objects inside an object stream have no "N G obj" header, so the value is parsed
        // directly at its offset.
        return new Parser(stream.Data, position).ReadObject();
    }

    /// <summary>Follows references until a value that is not one.</summary>
    public object? Resolve(object? value)
    {
        // Load returns a Ref only when an object's whole body is another reference. More than 21
        // such hops are treated as a circle.
        var guard = 0;
        while (value is Ref reference)
        {
            if (guard++ > 20) throw Unsupported("references go in a circle");
            value = Load(reference.Number, out _);
        }
        return value;
    }

    /// <summary>
    /// Integers and Reals count as numbers once resolved. Anything else gives null, and a Real
    /// whose text fails to parse gives 0.
    /// </summary>
    public double? Number(object? value) => Resolve(value) switch
    {
        long l => l,
        Real r => r.Value,
        _ => null
    };

    /// <summary>
    /// Expects "N G obj" at the offset, with N equal to the expected number. The generation is read
    /// but not checked. For a dictionary followed by "stream", the stream's raw bytes are returned
    /// as a segment over _data.
    /// </summary>
    private object ReadIndirect(long offset, int expected, out ArraySegment<byte>? stream)
    {
        stream = null;
        if (offset < 0 || offset >= _data.Length)
            throw Unsupported("an object lies outside the file");

        var parser = new Parser(_data, (int)offset);
        var number = parser.ReadLong();
        parser.ReadLong();
        parser.SkipWhite();
        if (number != expected || !parser.Peek("obj"))
            throw Unsupported("an object is not where the cross-reference says");

        // Steps past "obj". Peek has already shown that the next byte does not continue the word.
        parser.Position += 3;
        var value = parser.ReadObject();
        parser.SkipWhite();
        // Only a dictionary that is followed by the keyword "stream" has stream data. Any other
        // value is returned as it is.
        if (value is not Dict dictionary || !parser.Peek("stream")) return value;

        // The data starts after "stream" and then an optional CR and an optional LF, so CRLF, LF
        // or a lone CR are all accepted.
        var start = parser.Position + 6;
        if (start < _data.Length && _data[start] == '\r') start++;
        if (start < _data.Length && _data[start] == '\n') start++;

        // A /Length that leads past the data is ignored, and the end is found instead.
        var length = dictionary["Length"] switch
        {
            long l => l,
            Ref r when r.Number != expected => Resolve(r) as long? ?? -1,
            _ => -1
        };
        // A length is trusted only if "endstream" follows it after white space. A /Length that
        // refers to this same object is not followed, since loading it would read this object
        // again.
        if (length < 0 || start + length > _data.Length || !EndsStream((int)(start + length)))
        {
            // The fallback length runs up to the first "endstream" after the start, so any
            // end-of-line before that keyword is counted as data.
            var end = IndexOf("endstream"u8, start);
            if (end < 0) throw Unsupported("a stream has no end");
            length = end - start;
        }
        stream = new ArraySegment<byte>(_data, start, (int)length);
        return value;
    }

    /// <summary>
    /// True when "endstream" is the next word at the position, after any white space and comments.
    /// </summary>
    private bool EndsStream(int position)
    {
        var parser = new Parser(_data, position);
        parser.SkipWhite();
        return parser.Peek("endstream");
    }

    /// <summary>
    /// Gives an absolute index into _data, or -1 when the word is not found or the start lies past
    /// the end.
    /// </summary>
    private int IndexOf(ReadOnlySpan<byte> word, int from)
    {
        if (from >= _data.Length) return -1;
        var index = _data.AsSpan(from).IndexOf(word);
        return index < 0 ? -1 : from + index;
    }

    /// <summary>
    /// An object stream must itself be a type 1 entry with stream data. A type 2 entry is rejected.
    /// </summary>
    private ObjectStream StreamOf(int number)
    {
        if (_streams.TryGetValue(number, out var cached)) return cached;
        if (!_entries.TryGetValue(number, out var entry) || entry.Type != 1)
            throw Unsupported("an object stream is missing");

        if (ReadIndirect(entry.A, number, out var raw) is not Dict dictionary || raw == null)
            throw Unsupported("an object stream is not a stream");

        var data = Decode(dictionary, raw.Value);
        // A missing /N or /First counts as 0, so an empty stream has an empty table.
        var count = Resolve(dictionary["N"]) as long? ?? 0;
        var first = Resolve(dictionary["First"]) as long? ?? 0;
        if (count < 0 || count > 1_000_000 || first < 0 || first > data.Length)
            throw Unsupported("an object stream is damaged");

        // The table's offsets are relative to the part after the offsets.
        var offsets = new Dictionary<int, int>();
        // The header is a run of pairs, each an object number and an offset relative to /First.
        // With /First 20, the pair "7 15" puts object 7 at byte 35 of the decoded data.
        var parser = new Parser(data, 0);
        for (var i = 0L; i < count; i++)
        {
            var objectNumber = parser.ReadLong();
            var offset = parser.ReadLong() + first;
            if (offset < 0 || offset >= data.Length)
                throw Unsupported("an object stream is damaged");
            // When one object number is listed twice, its first offset is kept.
            offsets.TryAdd((int)objectNumber, (int)offset);
        }
        var result = new ObjectStream(data, offsets);
        // The stream is cached only after its whole table has been read.
        _streams[number] = result;
        return result;
    }

    /// <summary>Decodes a stream, undoing Flate and its prediction.</summary>
    private byte[] Decode(Dict dictionary, ArraySegment<byte> raw)
    {
        var filter = Resolve(dictionary["Filter"]);
        var parms = Resolve(dictionary["DecodeParms"]);
        // An array of filters is accepted only when it holds one filter, and the first entry of a
        // /DecodeParms array goes with it.
        if (filter is List<object> filters)
        {
            if (filters.Count > 1) throw Unsupported("a stream uses several filters");
            filter = filters.Count == 0 ? null : Resolve(filters[0]);
            if (parms is List<object> parmses)
                parms = parmses.Count == 0 ? null : Resolve(parmses[0]);
        }
        if (filter == null) return raw.ToArray();
        // "Fl" is the short name for FlateDecode. ZLibStream expects the data to begin with a zlib
        // header.
        if (filter is not Name { Value: "FlateDecode" or "Fl" })
            throw Unsupported("a stream uses a filter other than Flate");

        byte[] data;
        using (var source = new MemoryStream(raw.Array!, raw.Offset, raw.Count, false))
        using (var inflate = new ZLibStream(source, CompressionMode.Decompress))
        using (var result = new MemoryStream())
        {
            inflate.CopyTo(result);
            data = result.ToArray();
        }

        if (parms is not Dict decode) return data;
        var predictor = Resolve(decode["Predictor"]) as long? ?? 1;
        // Predictor 1 means no prediction. Values from 2 to 9 are rejected, and every value of 10
        // or more is handled as PNG prediction, where each row names its own filter.
        if (predictor == 1) return data;
        if (predictor < 10) throw Unsupported("a stream uses a predictor that is not handled");

        var columns = (int)(Resolve(decode["Columns"]) as long? ?? 1);
        var colors = (int)(Resolve(decode["Colors"]) as long? ?? 1);
        var bits = (int)(Resolve(decode["BitsPerComponent"]) as long? ?? 8);
        if (columns is < 1 or > 100_000 || colors is < 1 or > 32
            || bits is not (1 or 2 or 4 or 8 or 16))
            throw Unsupported("a stream's predictor is damaged");

        // Bytes per row are colors times bits times columns, rounded up to whole bytes. With
        // Columns 5, Colors 1 and 8 bits this gives (40 + 7) >> 3 = 5. Bytes per pixel are never
        // below 1, so 1-bit data steps back by one byte.
        return UndoPng(data, colors * bits * columns + 7 >> 3, Math.Max(1, colors * bits / 8));
    }

    /// <summary>
    /// Each encoded row is one filter byte followed by rowBytes bytes. A trailing partial row is
    /// dropped because the row count rounds down.
    /// </summary>
    private static byte[] UndoPng(byte[] data, int rowBytes, int pixelBytes)
    {
        var rows = data.Length / (rowBytes + 1);
        var result = new byte[rows * rowBytes];
        for (var row = 0; row < rows; row++)
        {
            var source = row * (rowBytes + 1);
            var destination = row * rowBytes;
            var filter = data[source];
            for (var i = 0; i < rowBytes; i++)
            {
                // Left, up and corner come from rows already decoded in result, which is the same
                // input PNG prediction uses. Outside the row or above the first row they are 0.
                var left = i < pixelBytes ? 0 : result[destination + i - pixelBytes];
                var up = row > 0 ? result[destination + i - rowBytes] : 0;
                var corner = row > 0 && i >= pixelBytes ? result[destination + i - rowBytes - pixelBytes] : 0;
                int value = data[source + 1 + i];
                // The sum wraps modulo 256 when it is stored. With the Up filter, a byte of 10
                // under a decoded 250 becomes 260, which is stored as 4.
                value += filter switch
                {
                    0 => 0,
                    1 => left,
                    2 => up,
                    3 => (left + up) / 2,
                    4 => Paeth(left, up, corner),
                    _ => throw Unsupported("a stream's predictor is damaged")
                };
                // The (left + up) / 2 above rounds down, as PNG averaging does.
                result[destination + i] = (byte)value;
            }
        }
        return result;
    }

    /// <summary>
    /// The PNG Paeth choice, which prefers left, then up, on ties. With left 10, up 20 and corner
    /// 15 the guess is 15, the distances are 5, 5 and 0, and the corner is chosen.
    /// </summary>
    private static int Paeth(int left, int up, int corner)
    {
        var guess = left + up - corner;
        var a = Math.Abs(guess - left);
        var b = Math.Abs(guess - up);
        var c = Math.Abs(guess - corner);
        return a <= b && a <= c ? left : b <= c ? up : corner;
    }

    // --- The cross reference -------------------------------------------------

    private long FindStartXref()
    {
        // Only the last 4096 bytes are searched, and the last "startxref" in them is used. In a
        // 10000-byte file the search starts at byte 5904.
        var tail = Math.Max(0, _data.Length - 4096);
        var index = _data.AsSpan(tail).LastIndexOf("startxref"u8);
        if (index < 0) throw Unsupported("no startxref at its end");
        return new Parser(_data, tail + index + "startxref".Length).ReadLong();
    }

    /// <summary>Reads one cross-reference section and returns its trailer dictionary.</summary>
    private Dict ReadSection(long offset, Dictionary<int, Entry> entries, out bool isStream)
    {
        if (offset < 0 || offset >= _data.Length)
            throw Unsupported("a cross-reference section lies outside the file");

        // A section is either a classic table beginning with "xref" or an indirect object holding
        // a cross-reference stream.
        var parser = new Parser(_data, (int)offset);
        parser.SkipWhite();
        if (parser.Peek("xref"))
        {
            isStream = false;
            parser.Position += 4;
            while (true)
            {
                parser.SkipWhite();
                // Subsections are read until the keyword "trailer", which the trailer dictionary
                // follows.
                if (parser.Peek("trailer"))
                {
                    parser.Position += 7;
                    break;
                }
                // Each subsection header is a first object number and a count. Start plus count
                // may not exceed 20,000,000.
                var start = parser.ReadLong();
                var count = parser.ReadLong();
                if (start < 0 || count < 0 || start + count > 20_000_000)
                    throw Unsupported("the cross-reference table is damaged");
                for (var i = 0; i < count; i++)
                {
                    var entryOffset = parser.ReadLong();
                    var generation = parser.ReadLong();
                    parser.SkipWhite();
                    // The kind is the single byte after offset and generation: 'n' is an object in
                    // use, 'f' is a free one.
                    var kind = _data[parser.Position++];
                    if (kind is not ((byte)'n' or (byte)'f')) throw Unsupported("the cross-reference table is damaged");
                    // TryAdd lets the first subsection that names a number win within this table.
                    entries.TryAdd((int)(start + i), kind == 'n' ? new Entry(1, entryOffset, (int)generation) : new Entry(0, 0, 0));
                }
            }
            return parser.ReadObject() as Dict ?? throw Unsupported("the trailer is missing");
        }

        isStream = true;
        // The object number at the offset is read first, so that ReadIndirect's number check
        // passes for whatever number the stream carries.
        var number = new Parser(_data, (int)offset).ReadLong();
        if (ReadIndirect(offset, (int)number, out var raw) is not Dict dictionary || raw == null)
            throw Unsupported("the cross-reference is neither a table nor a stream");

        var data = Decode(dictionary, raw.Value);
        // /W gives the byte widths of the three fields of each record, each from 0 to 8. /W and
        // /Size are read directly, without resolving references.
        if (dictionary["W"] is not List<object> widthsObject || widthsObject.Count != 3)
            throw Unsupported("the cross-reference stream has no /W");

        var widths = new int[3];
        for (var i = 0; i < 3; i++)
        {
            widths[i] = (int)(widthsObject[i] as long? ?? -1);
            if (widths[i] is < 0 or > 8) throw Unsupported("the cross-reference stream is damaged");
        }
        var size = dictionary["Size"] as long? ?? 0;
        // Without /Index the stream covers objects 0 to Size - 1. Pairs in /Index are read two at
        // a time, and an unpaired last value is ignored.
        var index = dictionary["Index"] as List<object> ?? new List<object> { 0L, size };
        var position = 0;
        var record = widths[0] + widths[1] + widths[2];
        for (var sub = 0; sub + 1 < index.Count; sub += 2)
        {
            var start = index[sub] as long? ?? -1;
            var count = index[sub + 1] as long? ?? -1;
            if (start < 0 || count < 0 || start + count > 20_000_000)
                throw Unsupported("the cross-reference stream is damaged");
            // Records stop early when the decoded data runs out, so a short stream gives fewer
            // entries than its counts ask for.
            for (var i = 0; i < count && position + record <= data.Length; i++)
            {
                // A first width of 0 makes every record type 1. With /W [1 2 1] the bytes 01 00 0F
                // 00 become an object at offset 15 with generation 0.
                var kind = widths[0] == 0 ? 1 : Field(data, position, widths[0]);
                var a = Field(data, position + widths[0], widths[1]);
                var b = Field(data, position + widths[0] + widths[1], widths[2]);
                position += record;
                // Type 2 keeps the object stream number and the index. Type 0 and every unknown
                // type become free entries.
                entries.TryAdd((int)(start + i), kind switch
                {
                    1 => new Entry(1, a, (int)b),
                    2 => new Entry(2, a, (int)b),
                    _ => new Entry(0, 0, 0)
                });
            }
        }
        // A cross-reference stream's own dictionary serves as the trailer.
        return dictionary;
    }

    /// <summary>
    /// Reads a big-endian unsigned field. A width of 0 gives 0, and the bytes 01 2C with width 2
    /// give 300.
    /// </summary>
    private static long Field(byte[] data, int at, int width)
    {
        var value = 0L;
        for (var i = 0; i < width; i++) value = value << 8 | data[at + i];
        return value;
    }

    // --- The page tree -------------------------------------------------------

    /// <summary>The page at a zero based position, with its attributes gathered on the way down.</summary>
    public PageEntry Page(int index)
    {
        var root = Load(Root.Number, out _) as Dict ?? throw Unsupported("the catalog is missing");
        // /Pages must be a reference, because Find walks only references.
        if (root["Pages"] is not Ref pages) throw Unsupported("the catalog names no pages");
        var remaining = index;
        // remaining counts down the pages still to pass. A fresh seen set on each call keeps calls
        // independent of each other.
        return Find(pages, null, null, null, ref remaining, new HashSet<int>(), 0)
               ?? throw Unsupported("the page was not found");
    }

    private PageEntry? Find(Ref node, object? media, object? crop, object? rotate, ref int remaining,
        HashSet<int> seen, int depth)
    {
        // Deeper than 64 levels, or a node met twice, is treated as a circle.
        if (depth > 64 || !seen.Add(node.Number))
            throw Unsupported("the page tree goes in a circle");
        // A node that does not load as a dictionary is skipped and is not counted as a page.
        if (Load(node.Number, out var generation) is not Dict dictionary) return null;

        // The node's own MediaBox, CropBox and Rotate replace the inherited ones. They are passed
        // down unresolved and resolved only at the leaf.
        media = dictionary["MediaBox"] ?? media;
        crop = dictionary["CropBox"] ?? crop;
        rotate = dictionary["Rotate"] ?? rotate;

        // A node with /Kids is an inner node, and one without is a page.
        if (Resolve(dictionary["Kids"]) is List<object> kids)
        {
            // Below the root, a subtree whose /Count is at most the pages still to pass is skipped
            // whole. With 7 remaining and a first kid of /Count 5, that kid is skipped and 2
            // remain for the next one.
            if (depth > 0 && Resolve(dictionary["Count"]) is long count && count >= 0
                && count <= remaining)
            {
                remaining -= (int)count;
                return null;
            }
            // Kids that are not references are ignored.
            foreach (var kid in kids)
                if (kid is Ref reference)
                {
                    var found = Find(reference, media, crop, rotate, ref remaining, seen, depth + 1);
                    if (found != null) return found;
                }
            return null;
        }

        // The leaf is the wanted page when the count has reached zero. Otherwise it is passed and
        // the count drops by one.
        if (remaining-- != 0) return null;
        // Rotation is truncated to an integer and brought into 0 to 359, so -90 becomes 270.
        var turn = (int)(Number(rotate) ?? 0);
        return new PageEntry(
            new Ref(node.Number, generation),
            dictionary,
            Box(media),
            Box(crop),
            ((turn % 360) + 360) % 360);
    }

    private double[]? Box(object? value)
    {
        // A box needs exactly four entries that resolve to numbers. Anything else gives null
        // rather than an error.
        if (Resolve(value) is not List<object> list || list.Count != 4) return null;
        var box = new double[4];
        for (var i = 0; i < 4; i++)
        {
            if (Number(list[i]) is not { } number) return null;
            box[i] = number;
        }
        return box;
    }

    // --- Writing -------------------------------------------------------------

    /// <summary>Writes one value in the form it may have in a file.</summary>
    public static void Write(StringBuilder text, object? value)
    {
        switch (value)
        {
            case null: text.Append("null"); break;
            case bool b: text.Append(b ? "true" : "false"); break;
            // Numbers use the invariant culture, so the output does not depend on the machine's
            // locale.
            case long l: text.Append(l.ToString(CultureInfo.InvariantCulture)); break;
            case int i: text.Append(i.ToString(CultureInfo.InvariantCulture)); break;
            // Doubles keep at most four decimals and drop trailing zeros: 1.23456 is written
            // "1.2346" and 2.0 is written "2".
            case double d: text.Append(d.ToString("0.####", CultureInfo.InvariantCulture)); break;
            // A Real is written back with the exact text it was read from.
            case Real r: text.Append(r.Text); break;
            case Ref r:
                text.Append(r.Number.ToString(CultureInfo.InvariantCulture)).Append(' ')
                    .Append(r.Generation.ToString(CultureInfo.InvariantCulture)).Append(" R");
                break;
            case Name n: WriteName(text, n.Value); break;
            // Strings are always written in hex form, so the bytes 'A' and 'B' become <4142>
            // whatever they hold.
            case Str s: text.Append('<').Append(Convert.ToHexString(s.Bytes)).Append('>'); break;
            case List<object> list:
                text.Append('[');
                for (var i = 0; i < list.Count; i++)
                {
                    if (i > 0) text.Append(' ');
                    Write(text, list[i]);
                }
                text.Append(']');
                break;
            // Keys come out in their stored order, with spaces around each pair.
            case Dict dictionary:
                text.Append("<<");
                foreach (var pair in dictionary.Items)
                {
                    text.Append(' ');
                    WriteName(text, pair.Key);
                    text.Append(' ');
                    Write(text, pair.Value);
                }
                text.Append(" >>");
                break;
            // Other types fail with InvalidOperationException, which is not an Unsupported error.
            default: throw new InvalidOperationException("Not a PDF value: " + value.GetType().Name);
        }
    }

    private static void WriteName(StringBuilder text, string name)
    {
        text.Append('/');
        foreach (var c in name)
        {
            // Bytes outside '!' to '~', the delimiters and '#' itself are written as #XX, so a
            // space becomes "#20". c & 255 takes the low byte, the inverse of ReadName, which
            // makes each byte one char.
            if (c is < '!' or > '~' || "#()<>[]{}/%".Contains(c))
                text.Append('#').Append((c & 255).ToString("X2", CultureInfo.InvariantCulture));
            else
                text.Append(c);
        }
    }

    // --- Kinds ---------------------------------------------------------------

    internal sealed record Name(string Value);
    /// <summary>
    /// Equality is by number and generation, as with any record.
    /// </summary>
    internal sealed record Ref(int Number, int Generation);
    internal sealed record Real(string Text)
    {
        /// <summary>
        /// Text that does not parse gives 0 here instead of an error.
        /// </summary>
        public double Value => double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture,
            out var d) ? d : 0;
    }
    internal sealed record Str(byte[] Bytes);

    /// <summary>A dictionary that keeps the order the keys have when read.</summary>
    internal sealed class Dict
    {
        /// <summary>
        /// The parser appends keys in file order and keeps duplicates. The indexer then sees only
        /// the first one.
        /// </summary>
        public List<KeyValuePair<string, object?>> Items { get; } = new();

        /// <summary>
        /// The getter returns null both for a missing key and for a key whose value is null. The
        /// setter replaces a value in place and keeps its position, or appends a new key.
        /// </summary>
        public object? this[string key]
        {
            get
            {
                foreach (var pair in Items) if (pair.Key == key) return pair.Value;
                return null;
            }
            set
            {
                for (var i = 0; i < Items.Count; i++)
                    if (Items[i].Key == key) { Items[i] = new KeyValuePair<string, object?>(key, value); return; }
                Items.Add(new KeyValuePair<string, object?>(key, value));
            }
        }
    }

    /// <summary>A page and what is known about it.</summary>
    internal sealed record PageEntry(Ref Reference, Dict Dictionary, double[]? MediaBox, double[]? CropBox, int Rotate);

    /// <summary>
    /// Type 0 is free. Type 1 has a byte offset in A and a generation in B. Type 2 has an object
    /// stream number in A and an index in B.
    /// </summary>
    private readonly record struct Entry(int Type, long A, int B);
    /// <summary>
    /// Offsets are absolute positions within Data, with /First already added.
    /// </summary>
    private sealed record ObjectStream(byte[] Data, Dictionary<int, int> Offsets);

    /// <summary>Reads the objects of a PDF, value by value.</summary>
    private sealed class Parser
    {
        private readonly byte[] _data;
        /// <summary>
        /// A public field, so callers can step past keywords that Peek has matched.
        /// </summary>
        public int Position;

        public Parser(byte[] data, int position)
        {
            _data = data;
            Position = position;
        }

        /// <summary>
        /// The six PDF white-space bytes.
        /// </summary>
        private static bool IsWhite(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;
        private static bool IsDelimiter(byte b)
            => b is (byte)'%' or (byte)'(' or (byte)')' or (byte)'/' or (byte)'<' or (byte)'>'
                or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}';
        /// <summary>
        /// True only for a byte inside the data that is neither white space nor a delimiter, so the
        /// end of the data also ends a word.
        /// </summary>
        private bool Regular(int at) => at < _data.Length && !IsWhite(_data[at]) && !IsDelimiter(_data[at]);

        /// <summary>
        /// Also skips % comments up to the end of their line. The line end is then consumed as
        /// white space on the next pass.
        /// </summary>
        public void SkipWhite()
        {
            while (Position < _data.Length)
            {
                var b = _data[Position];
                if (IsWhite(b)) { Position++; continue; }
                if (b != '%') break;
                while (Position < _data.Length && _data[Position] is not (10 or 13)) Position++;
            }
        }

        /// <summary>
        /// Matches the keyword without moving. The next byte must not be regular, so "obj" does not
        /// match "objx".
        /// </summary>
        public bool Peek(string word)
        {
            if (Position + word.Length > _data.Length) return false;
            for (var i = 0; i < word.Length; i++)
                if (_data[Position + i] != word[i]) return false;
            return !Regular(Position + word.Length);
        }

        /// <summary>
        /// An optional sign and then digits. With no digits the empty text fails to parse and an
        /// exception is thrown, so "-12" reads as -12 and "x" fails.
        /// </summary>
        public long ReadLong()
        {
            SkipWhite();
            var start = Position;
            if (Position < _data.Length && _data[Position] is (byte)'+' or (byte)'-') Position++;
            while (Position < _data.Length && _data[Position] is >= (byte)'0' and <= (byte)'9') Position++;
            if (!long.TryParse(Encoding.ASCII.GetString(_data, start, Position - start),
                NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value))
                throw Unsupported("a number was expected");
            return value;
        }

        public object? ReadObject() => ReadObject(0);

        /// <summary>
        /// More than 200 levels of nesting are rejected, which bounds the recursion.
        /// </summary>
        private object? ReadObject(int depth)
        {
            if (depth > 200) throw Unsupported("values are nested too deeply");
            SkipWhite();
            if (Position >= _data.Length) throw Unsupported("the file ends inside a value");
            var b = _data[Position];
            switch ((char)b)
            {
                // "<<" starts a dictionary, while a single '<' starts a hex string.
                case '<' when Position + 1 < _data.Length && _data[Position + 1] == '<':
                {
                    Position += 2;
                    var dictionary = new Dict();
                    while (true)
                    {
                        SkipWhite();
                        if (Position + 1 < _data.Length && _data[Position] == '>' && _data[Position + 1] == '>')
                        {
                            Position += 2;
                            return dictionary;
                        }
                        // Every key must be a name. The value after it may be any value, including
                        // another dictionary.
                        if (Position >= _data.Length || _data[Position] != '/')
                            throw Unsupported("a dictionary is damaged");
                        var key = ReadName();
                        dictionary.Items.Add(new KeyValuePair<string, object?>(key, ReadObject(depth + 1)));
                    }
                }
                case '<':
                    return ReadHex();
                case '[':
                {
                    Position++;
                    var list = new List<object?>();
                    while (true)
                    {
                        SkipWhite();
                        if (Position >= _data.Length) throw Unsupported("the file ends inside a list");
                        // The list keeps nulls, so "[null 1]" has two items.
                        if (_data[Position] == ']') { Position++; return list; }
                        list.Add(ReadObject(depth + 1));
                    }
                }
                case '/':
                    return new Name(ReadName());
                case '(':
                    return ReadLiteral();
            }

            // Any other start is read as a bare word, such as a keyword or a number. A stray
            // delimiter like ')' gives an empty word and an error.
            var start = Position;
            while (Regular(Position)) Position++;
            if (Position == start) throw Unsupported("an unexpected sign in a value");
            var word = Encoding.ASCII.GetString(_data, start, Position - start);
            switch (word)
            {
                case "true": return true;
                case "false": return false;
                case "null": return null;
            }
            // A nonnegative integer without '+' may start a reference. The lookahead then needs a
            // second integer of 1 to 5 digits and a standalone 'R', and five digits keep int.Parse
            // in range.
            if (long.TryParse(word, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number))
            {
                // A number may be the beginning of a reference: "5 0 R".
                if (number is >= 0 and <= int.MaxValue && word[0] != '+')
                {
                    var afterWord = Position;
                    SkipWhite();
                    var numberStart = Position;
                    while (Position < _data.Length && _data[Position] is >= (byte)'0' and <= (byte)'9') Position++;
                    if (Position > numberStart && Position - numberStart <= 5 && !Regular(Position))
                    {
                        var second = int.Parse(Encoding.ASCII.GetString(_data, numberStart, Position - numberStart),
                            CultureInfo.InvariantCulture);
                        SkipWhite();
                        if (Position < _data.Length && _data[Position] == 'R' && !Regular(Position + 1))
                        {
                            Position++;
                            return new Ref((int)number, second);
                        }
                    }
                    // Without the 'R', the position returns to just after the first word. "[5 0 R
                    // 7]" thus reads as Ref(5, 0) and 7, while "[1 2]" stays two integers.
                    Position = afterWord;
                }
                return number;
            }
            // Any word that parses as a double is kept as its text, for example ".5" or "-3.25".
            if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var real))
                return new Real(word);
            throw Unsupported("an unknown word in a value");
        }

        /// <summary>
        /// A name ends at the first white space or delimiter. A #XX escape becomes one byte, and
        /// each byte becomes one char, so "/A#20B" reads as "A B".
        /// </summary>
        private string ReadName()
        {
            Position++; // The slash.
            var result = new StringBuilder();
            while (Regular(Position))
            {
                var c = _data[Position++];
                if (c == '#' && Position + 1 < _data.Length && Uri.IsHexDigit((char)_data[Position]) && Uri.IsHexDigit((char)_data[Position + 1]))
                {
                    c = Convert.ToByte(Encoding.ASCII.GetString(_data, Position, 2), 16);
                    Position += 2;
                }
                result.Append((char)c);
            }
            return result.ToString();
        }

        private Str ReadHex()
        {
            Position++;
            var text = new StringBuilder();
            // White space between hex digits is skipped, and any other non-hex byte is an error.
            while (Position < _data.Length && _data[Position] != '>')
            {
                var c = (char)_data[Position++];
                if (Uri.IsHexDigit(c)) text.Append(c);
                else if (!IsWhite((byte)c)) throw Unsupported("a hex string is damaged");
            }
            Position++;
            // An odd number of digits gets a final 0, so <ABC> gives the bytes AB and C0.
            if (text.Length % 2 == 1) text.Append('0');
            return new Str(Convert.FromHexString(text.ToString()));
        }

        /// <summary>
        /// Balanced inner parentheses stay part of the string, and only the ')' that brings the
        /// depth back to zero ends it.
        /// </summary>
        private Str ReadLiteral()
        {
            Position++;
            var result = new List<byte>();
            var depth = 1;
            while (true)
            {
                if (Position >= _data.Length) throw Unsupported("the file ends inside a string");
                var c = _data[Position++];
                switch (c)
                {
                    case (byte)'(':
                        depth++;
                        result.Add(c);
                        break;
                    case (byte)')':
                        if (--depth == 0) return new Str(result.ToArray());
                        result.Add(c);
                        break;
                    case (byte)'\\':
                        if (Position >= _data.Length) break;
                        c = _data[Position++];
                        switch (c)
                        {
                            // A backslash before a line end continues the line and adds nothing.
                            // CRLF counts as one line end.
                            case (byte)'\r':
                                if (Position < _data.Length && _data[Position] == '\n') Position++;
                                break;
                            case (byte)'\n':
                                break;
                            case (byte)'n': result.Add((byte)'\n'); break;
                            case (byte)'r': result.Add((byte)'\r'); break;
                            case (byte)'t': result.Add((byte)'\t'); break;
                            case (byte)'b': result.Add((byte)'\b'); break;
                            case (byte)'f': result.Add((byte)'\f'); break;
                            default:
                                // An octal escape takes up to three digits, and the value is cut
                                // to one byte, so \101 gives 65.
                                if (c is >= (byte)'0' and <= (byte)'7')
                                {
                                    var value = c - '0';
                                    for (var i = 0; i < 2 && Position < _data.Length
                                                    && _data[Position] is >= (byte)'0' and <= (byte)'7'; i++)
                                        value = value * 8 + (_data[Position++] - '0');
                                    result.Add((byte)value);
                                }
                                else
                                    result.Add(c);
                                break;
                        }
                        break;
                    // A bare CR or a CRLF inside the string is stored as a single LF.
                    case (byte)'\r':
                        if (Position < _data.Length && _data[Position] == '\n') Position++;
                        result.Add((byte)'\n');
                        break;
                    default:
                        result.Add(c);
                        break;
                }
            }
        }
    }
}
