/*
 * Reads and writes interactive PDF form fields, and converts field values to and from XFDF text.
 * Read and Apply both go through Walk, which maps widgets to pages and then descends the /Fields
 * tree with Visit. Visit carries inherited attributes down the tree and produces one FoundField
 * per terminal field, holding that field's visible widgets. Apply writes saved values into the
 * matched dictionaries and then calls AddFields, which runs AcroForm first so the form dictionary,
 * the /Fields array and the /Helv and /ZaDb fonts exist before any new widget refers to them.
 * FormField.Widgets and FoundField.Widgets are filled in the same loop, so entry i in each list
 * describes the same widget.
 */
using Avalonia;
using Avalonia.Media;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace PdfApp.Views;

/// <summary>The PDF's AcroForm widgets as <see cref="FormField"/>s: terminal fields flattened with dotted full names,
/// inherited attributes resolved, radio/check appearance states, widget areas as page fractions.
/// <see cref="Apply"/> writes saved values and newly authored fields back into a document; existing fields match
/// by their full name.</summary>
internal static class FormFields
{
    /// <summary>
    /// XFDF elements are written in this namespace. ReadXfdf matches by local name only, so input
    /// need not use it.
    /// </summary>
    static readonly XNamespace XfdfNamespace = "http://ns.adobe.com/xfdf/";

    /// <summary>
    /// Captures the number before the first "Tf" operator in a default-appearance string; for
    /// example, "/Helv 12 Tf 0 g" gives 12.
    /// </summary>
    static readonly Regex FontSizePattern = new(@"([\d.]+)\s+Tf", RegexOptions.CultureInvariant);

    /// <summary>
    /// These are annotation /F flag values from the PDF standard. Widgets with the hidden (2) or
    /// no-view (32) bit are skipped when reading, and new widgets get the print bit (4).
    /// </summary>
    const int HiddenBits = 2, NoViewBits = 32, Print = 4;

    /// <summary>
    /// Maps a 0..1 colour component to a byte, clamping first. For example, 0.5 gives 127.5, which
    /// Math.Round's default round-to-even turns into 128.
    /// </summary>
    static byte Channel(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);

    /// <summary>
    /// Dictionary is the terminal field that holds /V and /Ff. Widgets holds only the widget
    /// dictionaries that passed Visit's filters, in the same order as Field.Widgets. SetValue
    /// relies on that order when it pairs the two lists by index.
    /// </summary>
    sealed record FoundField(FormField Field, PdfDictionary Dictionary, List<PdfDictionary> Widgets);

    /// <summary>
    /// Holds the attributes a field inherits from its ancestors. Each default means the attribute
    /// is not set anywhere above.
    /// </summary>
    sealed record Inherited(
        string? Type = null, int Flags = 0, PdfItem? Value = null, PdfItem? Default = null,
        string? Appearance = null, int Align = 0, int MaxLength = 0, PdfItem? Options = null);

    /// <summary>
    /// Opening in import mode over a read-only stream leaves the caller's bytes untouched. Fields
    /// with no visible, placeable widget are dropped here, although Apply still sees them.
    /// </summary>
    public static List<FormField> Read(byte[] pdf)
    {
        using var document = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Import);
        return Walk(document).Where(f => f.Widgets.Count > 0).Select(f => f.Field).ToList();
    }

    /// <summary>
    /// Returns an empty list when the catalog has no /AcroForm dictionary, or when that dictionary
    /// has no /Fields array.
    /// </summary>
    static List<FoundField> Walk(PdfDocument document)
    {
        List<FoundField> found = [];
        if (Resolve(document.Internals.Catalog.Elements["/AcroForm"]) is not PdfDictionary acroForm
            || Resolve(acroForm.Elements["/Fields"]) is not PdfArray fields) return found;

        // A page's /Annots is the reverse map from widget to page.
        Dictionary<PdfDictionary, int> pageOf = new(ReferenceEqualityComparer.Instance);
        // If a widget appears in several pages' /Annots arrays, TryAdd keeps the first page. The
        // reference comparer matches the same object, not objects with equal content.
        for (int i = 0; i < document.PageCount; i++)
            if (Resolve(document.Pages[i].Elements["/Annots"]) is PdfArray annots)
                foreach (PdfItem item in annots.Elements)
                    if (Resolve(item) is PdfDictionary widget) pageOf.TryAdd(widget, i);

        // Shared across the whole descent, so a dictionary reachable by two paths, or through a
        // /Kids cycle, is visited only once.
        HashSet<PdfDictionary> seen = new(ReferenceEqualityComparer.Instance);
        foreach (PdfItem item in fields.Elements)
            Visit(document, item, null, new Inherited(), pageOf, seen, found);
        return found;
    }

    static void Visit(
        PdfDocument document, PdfItem item, string? prefix, Inherited inherited,
        Dictionary<PdfDictionary, int> pageOf, HashSet<PdfDictionary> seen, List<FoundField> found)
    {
        // Add returns false for a dictionary already visited. Once more than 20,000 dictionaries
        // have been recorded, nothing further is processed, which bounds the work on very large
        // trees.
        if (Resolve(item) is not PdfDictionary dictionary || !seen.Add(dictionary) || seen.Count > 20_000) return;

        string? name = Text(dictionary.Elements["/T"]);
        // A nameless node passes its parent's name on unchanged; a parent "a" and a kid "b" give
        // "a.b".
        string? full = name is null ? prefix : prefix is null ? name : $"{prefix}.{name}";

        // Null type is not clearing: a kid down here may name its own type.
        Inherited here = inherited with
        {
            Type = dictionary.Elements.GetName("/FT") is { Length: > 0 } type ? type : inherited.Type,
            Flags = dictionary.Elements.ContainsKey("/Ff") ? dictionary.Elements.GetInteger("/Ff") : inherited.Flags,
            Value = dictionary.Elements["/V"] ?? inherited.Value,
            Default = dictionary.Elements["/DV"] ?? inherited.Default,
            Appearance = Text(dictionary.Elements["/DA"]) ?? inherited.Appearance,
            Align = dictionary.Elements.ContainsKey("/Q") ? dictionary.Elements.GetInteger("/Q") : inherited.Align,
            MaxLength = dictionary.Elements.ContainsKey("/MaxLen") ? dictionary.Elements.GetInteger("/MaxLen") : inherited.MaxLength,
            Options = dictionary.Elements["/Opt"] ?? inherited.Options,
        };

        // A dictionary with kids carrying their own /T is an intermediate node even under a named parent, so it
        // descends. Kids carrying only widget data belong to the parent that names it.
        List<PdfDictionary> kids = Resolve(dictionary.Elements["/Kids"]) is PdfArray kidsArray
            ? [.. kidsArray.Elements.Select(Resolve).OfType<PdfDictionary>()] : [];
        // In this case every kid is visited, including kids without /T, which then take this
        // node's full name.
        if (kids.Any(k => k.Elements.ContainsKey("/T")))
        {
            foreach (PdfDictionary kid in kids)
                Visit(document, kid, full, here, pageOf, seen, found);
            return;
        }

        // A terminal node is not a field if no name exists at or above it, or if no field type is
        // set anywhere on its path.
        if (full is null || here.Type is null) return;

        // Kids without /T are this field's widgets. With no kids, the field dictionary is also its
        // own widget.
        List<PdfDictionary> widgets = kids.Count > 0 ? kids : [dictionary];
        // Align is clamped to 0–2 (left, centre, right). Push button is tested before radio, so
        // the push-button flag wins over the radio flag, and an unknown /FT reads as Button.
        FormField field = new()
        {
            Name = full,
            Flags = here.Flags,
            Align = Math.Clamp(here.Align, 0, 2),
            MaxLength = Math.Max(0, here.MaxLength),
            Signed = here.Type == "/Sig" && Resolve(here.Value) is PdfDictionary,
            Kind = (here.Type, here.Flags) switch
            {
                ("/Tx", _) => FieldKind.Text,
                ("/Ch", var f) when (f & FormField.ComboFlag) != 0 => FieldKind.ComboBox,
                ("/Ch", _) => FieldKind.ListBox,
                ("/Sig", _) => FieldKind.Signature,
                ("/Btn", var f) when (f & FormField.PushButtonFlag) != 0 => FieldKind.Button,
                ("/Btn", var f) when (f & FormField.RadioFlag) != 0 => FieldKind.Radio,
                ("/Btn", _) => FieldKind.CheckBox,
                _ => FieldKind.Button,
            },
        };

        // A /DA without a parsable size leaves FontSize unchanged. A size that does parse is
        // clamped to 0–200.
        if (here.Appearance is { } appearance && FontSizePattern.Match(appearance) is { Success: true } size
            && double.TryParse(size.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double rendered))
            field.FontSize = Math.Clamp(rendered, 0, 200);

        // /Opt can be inherited, so a list set on a parent applies to each kid below it.
        if (Resolve(here.Options) is PdfArray options)
            foreach (PdfItem? option in options.Elements.Select(Resolve))
            {
                // Entries are either [export display] pairs or a single text used for both.
                if (option is PdfArray pair && pair.Elements.Count >= 2)
                    field.Options.Add(new(Text(pair.Elements[0]) ?? "", Text(pair.Elements[1]) ?? ""));
                else if (Text(option) is { } value) field.Options.Add(new(value, value));
            }

        // When no value is set, check boxes and radios read "Off" and other kinds get an empty
        // array.
        field.Value = Values(here.Value, field);
        field.Default = Values(here.Default, field);

        // Filled in step with field.Widgets so the two lists stay aligned by index.
        List<PdfDictionary> owners = [];
        foreach (PdfDictionary widget in widgets)
        {
            // Hidden or no-view widgets are left out of both lists.
            if ((widget.Elements.GetInteger("/F") & (HiddenBits | NoViewBits)) != 0) continue;
            // Membership in a page's /Annots is tried first, then the widget's own /P entry.
            if (!pageOf.TryGetValue(widget, out int page) && !TryPageFromP(document, widget, out page)) continue;
            // /Rect must resolve to exactly four numbers. Numbers drops non-numeric entries before
            // this count is checked.
            if (Numbers(widget.Elements["/Rect"]) is not { Length: 4 } rect) continue;

            PdfAnnotationWriter.PageMap map = new(document.Pages[page]);
            // PageMap turns the corners into page fractions, and Normalize lets a /Rect with
            // swapped corners still give a positive width and height.
            Rect area = new Rect(map.Fraction(rect[0], rect[1]), map.Fraction(rect[2], rect[3])).Normalize();
            // Zero-size widgets are skipped.
            if (area.Width <= 0 || area.Height <= 0) continue;

            // The appearance dictionary's first state other than Off names a button's on state.
            PdfDictionary? appearances = Resolve(widget.Elements["/AP"]) as PdfDictionary;
            PdfItem? normal = appearances is null ? null : Resolve(appearances.Elements["/N"]);
            // Only a /N that is a state dictionary (one without a stream of its own) names states;
            // keys /Off and /Yes give "Yes". A single appearance stream gives null here.
            string? onState = normal is PdfDictionary { Stream: null } states
                ? states.Elements.Keys.Select(k => k.TrimStart('/')).FirstOrDefault(k => k != "Off") : null;
            // As a fallback, radios get "Choice1", "Choice2" and so on, numbered by how many
            // widgets were already kept. Check boxes get "Yes".
            onState ??= field.Kind == FieldKind.Radio ? $"Choice{field.Widgets.Count + 1}" : "Yes";

            PdfDictionary? characteristics = Resolve(widget.Elements["/MK"]) as PdfDictionary;
            // The fourth argument records whether the widget has any normal appearance. /BC and
            // /BG supply the border and background colours.
            field.Widgets.Add(new(page, area, onState, normal is not null,
                ColorOf(characteristics?.Elements["/BC"]), ColorOf(characteristics?.Elements["/BG"])));
            owners.Add(widget);
        }

        // A field whose widgets were all filtered out is still recorded, with an empty owner list.
        found.Add(new(field, dictionary, owners));
    }

    /// <summary>Some producers leave a widget out of every page's /Annots and name its page only through /P.</summary>
    static bool TryPageFromP(PdfDocument document, PdfDictionary widget, out int page)
    {
        page = -1;
        if (Resolve(widget.Elements["/P"]) is not PdfDictionary owner) return false;
        for (int i = 0; i < document.PageCount; i++)
            if (ReferenceEquals(document.Pages[i], owner) || document.Pages[i].Reference?.Value == owner) { page = i; return true; }
        return false;
    }

    /// <summary>
    /// For example, /Yes gives ["Yes"], (abc) gives ["abc"], and [(a) /b] gives ["a", "b"]. Array
    /// entries of any other type are dropped.
    /// </summary>
    static string[] Values(PdfItem? item, FormField field)
    {
        switch (Resolve(item))
        {
            case PdfName name: return [name.Value.TrimStart('/')];
            case PdfString text: return [text.Value];
            case PdfArray array: return [.. array.Elements.Select(e => Text(e) ?? (Resolve(e) is PdfName n ? n.Value.TrimStart('/') : null)).OfType<string>()];
            default: return field.Kind is FieldKind.CheckBox or FieldKind.Radio ? ["Off"] : [];
        }
    }

    /// <summary>
    /// The component count selects the colour space: 1 is grey, 3 is RGB, and 4 is CMYK, converted
    /// by (1−c)(1−k). CMYK 0 0 0 0.5 gives 128,128,128. Any other count, including an empty array,
    /// gives null.
    /// </summary>
    static Color? ColorOf(PdfItem? item) => Numbers(item) is { Length: var n } c ? n switch
    {
        1 => Color.FromRgb(Channel(c[0]), Channel(c[0]), Channel(c[0])),
        3 => Color.FromRgb(Channel(c[0]), Channel(c[1]), Channel(c[2])),
        4 => Color.FromRgb(Channel((1 - c[0]) * (1 - c[3])), Channel((1 - c[1]) * (1 - c[3])), Channel((1 - c[2]) * (1 - c[3]))),
        _ => null,
    } : null;

    /// <summary>Write saved values and newly authored fields into <paramref name="document"/>. Fields it does
    /// not know by dotted name, as well as signature and push-button fields, keep their values.</summary>
    public static void Apply(PdfDocument document, IReadOnlyList<SavedAnnotation> items)
    {
        List<SavedFieldValue> values = [.. items.OfType<SavedFieldValue>()];
        // New fields aimed at a page index outside the document are dropped without notice.
        List<SavedNewField> created = items.OfType<SavedNewField>().Where(f => f.Page >= 0 && f.Page < document.PageCount).ToList();
        if (values.Count == 0 && created.Count == 0) return;

        if (values.Count > 0)
        {
            // Last write per name wins, as a form submission would.
            Dictionary<string, SavedFieldValue> byName = values.GroupBy(v => v.Name).ToDictionary(g => g.Key, g => g.Last());
            // Walk runs on the target document itself, so names are matched against its current
            // tree, including fields that have no visible widgets.
            foreach (FoundField found in Walk(document))
                if (byName.TryGetValue(found.Field.Name, out SavedFieldValue? saved))
                    SetValue(document, found, saved);
        }

        if (created.Count > 0) AddFields(document, created);
    }

    static void SetValue(PdfDocument document, FoundField found, SavedFieldValue value)
    {
        FormField field = found.Field;
        PdfDictionary dictionary = found.Dictionary;

        switch (field.Kind)
        {
            // Text fields and combo boxes keep only the first value. A missing value sets the
            // field to an empty string.
            case FieldKind.Text or FieldKind.ComboBox:
                dictionary.Elements["/V"] = PdfText(value.Value.FirstOrDefault() ?? "");
                break;
            case FieldKind.ListBox:
                SetChoice(dictionary, field.Options, value.Value);
                break;
            // Take widgets with on-states "A" and "B" and a saved value "B": /V becomes /B, the
            // first widget's /AS becomes /Off and the second's becomes /B. A value that matches no
            // widget turns every widget off, while /V still names that value.
            case FieldKind.CheckBox or FieldKind.Radio:
                string state = value.Value.FirstOrDefault() ?? "Off";
                dictionary.Elements["/V"] = new PdfName($"/{state}");
                for (int i = 0; i < found.Widgets.Count; i++)
                    found.Widgets[i].Elements["/AS"] = new PdfName($"/{(field.Widgets[i].OnState == state ? state : "Off")}");
                break;
            // Signatures and push buttons return here, before the picture step, so they stay as
            // they were.
            default:
                return;
        }

        // Pictures are paired with widgets by index, up to the length of the shorter list. A null
        // entry keeps that widget's current appearance.
        for (int i = 0; i < found.Widgets.Count && i < value.Pictures.Count; i++)
            if (value.Pictures[i] is { } picture)
                SetPicture(document, found.Widgets[i], field.Widgets[i].Page, field.Widgets[i].Area, picture);
    }

    /// <summary>Set a choice field's value and the matching /I option indices.</summary>
    static void SetChoice(PdfDictionary dictionary, IReadOnlyList<FieldOption> options, string[] chosen)
    {
        // One value is written as a string, no value removes /V, and several values become an
        // array of strings.
        if (chosen.Length == 1) dictionary.Elements["/V"] = PdfText(chosen[0]);
        else if (chosen.Length == 0) dictionary.Elements.Remove("/V");
        else
        {
            PdfArray many = new();
            foreach (string value in chosen) many.Elements.Add(PdfText(value));
            dictionary.Elements["/V"] = many;
        }

        // /I lists indices in option order, not in choice order: options a, b, c with chosen c and
        // a give [0 2]. With no match, /I is removed.
        PdfArray indices = new();
        for (int i = 0; i < options.Count; i++)
            if (chosen.Contains(options[i].Export)) indices.Elements.Add(new PdfInteger(i));
        if (indices.Elements.Count > 0) dictionary.Elements["/I"] = indices;
        else dictionary.Elements.Remove("/I");
    }

    /// <summary>Replace a widget's appearance with a picture stretched over its area.</summary>
    static void SetPicture(PdfDocument document, PdfDictionary widget, int pageIndex, Rect area, RasterImage picture)
    {
        // Box gives the widget area in page coordinates for /BBox. UnitSquare gives the matrix
        // that maps the 0–1 square onto that area, where the image is drawn.
        PdfAnnotationWriter.PageMap map = new(document.Pages[pageIndex]);
        PdfAnnotationWriter.Box box = map.Box(area);
        PdfDictionary image = PdfAnnotationWriter.ImageObject(document, picture);
        PdfDictionary xObjects = new();
        xObjects.Elements["/Im0"] = image.Reference;
        PdfDictionary resources = new();
        resources.Elements["/XObject"] = xObjects;

        // Registered as an indirect object so that /N can refer to it.
        PdfDictionary stream = new(document);
        stream.CreateStream(Encoding.ASCII.GetBytes($"/Tx BMC q {map.UnitSquare(area)} cm /Im0 Do Q EMC"));
        stream.Elements["/Type"] = new PdfName("/XObject");
        stream.Elements["/Subtype"] = new PdfName("/Form");
        stream.Elements["/BBox"] = PdfAnnotationWriter.Reals(box.X1, box.Y1, box.X2, box.Y2);
        stream.Elements["/Resources"] = resources;
        document.Internals.AddObject(stream);

        PdfDictionary appearance = new();
        appearance.Elements["/N"] = stream.Reference;
        widget.Elements["/AP"] = appearance;
        // /N is now a single stream rather than a state dictionary, so no state needs to be
        // selected.
        widget.Elements.Remove("/AS");
    }

    /// <summary>Build complete AcroForm field dictionaries for authored widgets, parenting radios beneath a shared
    /// field.</summary>
    static void AddFields(PdfDocument document, List<SavedNewField> created)
    {
        // AcroForm guarantees a /Fields array, so this cast holds. It also adds the fonts that
        // NewWidget's /DA refers to, which is why it must run first.
        PdfArray fields = (PdfArray)Resolve(AcroForm(document).Elements["/Fields"])!;

        HashSet<string> catalogNames = Walk(document).Select(f => f.Field.Name).ToHashSet(StringComparer.Ordinal);
        // catalogNames holds every existing full name plus each name handed out here. A taken
        // "Name" becomes "Name_2", then "Name_3", and two new fields never share a name.
        string Unique(string name)
        {
            if (catalogNames.Add(name)) return name;
            for (int i = 2; ; i++) if (catalogNames.Add($"{name}_{i}")) return $"{name}_{i}";
        }

        // Radio buttons with the same saved name form one group, which gets a single parent field
        // and a single unique name.
        foreach (IGrouping<string, SavedNewField> run in created.Where(f => f.Kind == FieldKind.Radio).GroupBy(f => f.Name))
        {
            // The group's value is the first one any of its buttons carries; without one every button is off.
            PdfDictionary parent = new(document);
            document.Internals.AddObject(parent);
            parent.Elements["/FT"] = new PdfName("/Btn");
            parent.Elements["/T"] = PdfText(Unique(run.Key));
            SavedNewField first = run.First();
            // The first button's flags apply to the whole group.
            parent.Elements["/Ff"] = new PdfInteger(first.Flags | FormField.RadioFlag | FormField.NoToggleToOffFlag);
            // The carried value is passed through StateName so it can match the buttons' sanitized
            // on-states when /AS is chosen below.
            string value = run.Select(f => f.Value.FirstOrDefault()).FirstOrDefault(v => v is { Length: > 0 } and not "Off") is { } carried
                ? StateName(carried) : "Off";
            parent.Elements["/V"] = new PdfName($"/{value}");

            PdfArray kids = new(document);
            foreach (SavedNewField button in run)
            {
                PdfDictionary widget = NewWidget(document, button);
                widget.Elements["/Parent"] = parent.Reference;
                string state = StateName(button.OnState);
                widget.Elements["/AS"] = new PdfName($"/{(state == value ? state : "Off")}");
                // Radio widgets share /MK settings with other kinds; only the /CA symbol differs.
                widget.Elements["/MK"] = Look(document, button, "l");
                SetStates(document, widget, button, state, round: true);
                kids.Elements.Add(widget.Reference);
            }
            parent.Elements["/Kids"] = kids;
            fields.Elements.Add(parent.Reference);
        }

        // Other kinds are merged field-and-widget dictionaries, so /T and /Ff go on the widget
        // itself.
        foreach (SavedNewField field in created.Where(f => f.Kind != FieldKind.Radio))
        {
            PdfDictionary widget = NewWidget(document, field);
            widget.Elements["/T"] = PdfText(Unique(field.Name));
            widget.Elements["/Ff"] = new PdfInteger(field.Flags);
            widget.Elements["/MK"] = Look(document, field, "4");
            switch (field.Kind)
            {
                case FieldKind.Text:
                    widget.Elements["/FT"] = new PdfName("/Tx");
                    widget.Elements["/V"] = PdfText(field.Value.FirstOrDefault() ?? "");
                    break;
                case FieldKind.ComboBox or FieldKind.ListBox:
                    widget.Elements["/FT"] = new PdfName("/Ch");
                    PdfArray options = new(document);
                    // An option whose export and display text match is written as a single string;
                    // otherwise it is written as an [export display] pair. These are the two
                    // shapes Visit reads back.
                    foreach (FieldOption option in field.Options)
                        if (option.Export == option.Display) options.Elements.Add(PdfText(option.Display));
                        else options.Elements.Add(new PdfArray(document) { Elements = { PdfText(option.Export), PdfText(option.Display) } });
                    widget.Elements["/Opt"] = options;
                    SetChoice(widget, field.Options, field.Value);
                    break;
                case FieldKind.CheckBox:
                    widget.Elements["/FT"] = new PdfName("/Btn");
                    string state = StateName(field.OnState);
                    // Any first value other than "Off", including an empty string, turns the box
                    // on. No value at all leaves it off.
                    bool isOn = field.Value.FirstOrDefault() is { } v && v != "Off";
                    widget.Elements["/V"] = new PdfName($"/{(isOn ? state : "Off")}");
                    widget.Elements["/AS"] = new PdfName($"/{(isOn ? state : "Off")}");
                    SetStates(document, widget, field, state, round: false);
                    break;
                case FieldKind.Signature:
                    widget.Elements["/FT"] = new PdfName("/Sig");
                    break;
            }

            // A picture replaces the generated appearance. Signatures without a picture get a
            // plain frame.
            if (field.Picture is not null) SetPicture(document, widget, field.Page, field.Area, field.Picture);
            else if (field.Kind == FieldKind.Signature) SetFrame(document, widget, field);

            fields.Elements.Add(widget.Reference);
        }
    }

    static PdfDictionary NewWidget(PdfDocument document, SavedNewField item)
    {
        PdfPage page = document.Pages[item.Page];
        PdfAnnotationWriter.Box box = new PdfAnnotationWriter.PageMap(page).Box(item.Area);
        PdfDictionary widget = new(document);
        // Added as an indirect object before its reference is stored in /Annots, /Kids or /Fields.
        document.Internals.AddObject(widget);
        widget.Elements["/Type"] = new PdfName("/Annot");
        widget.Elements["/Subtype"] = new PdfName("/Widget");
        widget.Elements["/Rect"] = PdfAnnotationWriter.Reals(box.X1, box.Y1, box.X2, box.Y2);
        widget.Elements["/F"] = new PdfInteger(Print);
        widget.Elements["/P"] = page.Reference;
        // /ZaDb and /Helv are provisioned up front by AcroForm(document), so both tokens resolve.
        string size = item.FontSize > 0 ? PdfAnnotationWriter.N(item.FontSize) : "0";
        widget.Elements["/DA"] = new PdfString(item.Kind is FieldKind.CheckBox or FieldKind.Radio
            ? $"/ZaDb {size} Tf 0 g" : $"/Helv {size} Tf 0 g");

        // A page without an /Annots array gets a new one.
        if (Resolve(page.Elements["/Annots"]) is not PdfArray annotations)
        {
            annotations = new PdfArray(document);
            page.Elements["/Annots"] = annotations;
        }
        annotations.Elements.Add(widget.Reference);
        return widget;
    }

    static PdfDictionary Look(PdfDocument document, SavedNewField item, string symbol)
    {
        // /BC is a mid-grey border and /BG is white. Check boxes and radios also get the given
        // symbol as /CA.
        PdfDictionary section = new();
        section.Elements["/BC"] = PdfAnnotationWriter.Reals(0.45, 0.45, 0.45);
        section.Elements["/BG"] = PdfAnnotationWriter.Reals(1, 1, 1);
        if (item.Kind is FieldKind.CheckBox or FieldKind.Radio) section.Elements["/CA"] = new PdfString(symbol);
        // Normalizes page rotation into 0–359 so /R matches the page: -90 gives 270, and 450 gives
        // 90.
        int turns = ((document.Pages[item.Page].Rotate % 360) + 360) % 360;
        if (turns != 0) section.Elements["/R"] = new PdfInteger(turns);
        return section;
    }

    static void SetStates(PdfDocument document, PdfDictionary widget, SavedNewField item, string state, bool round)
    {
        // Builds an /N state dictionary with two form XObjects. The on state draws the frame and
        // the mark; /Off draws the frame alone.
        PdfAnnotationWriter.PageMap map = new(document.Pages[item.Page]);
        PdfAnnotationWriter.Box box = map.Box(item.Area);
        string square = map.UnitSquare(item.Area);

        // Each stream draws in the unit square. The cm matrix maps that square onto the widget's
        // page box, which is also given as /BBox.
        PdfReference Stream(string content)
        {
            PdfDictionary stream = new(document);
            stream.CreateStream(Encoding.ASCII.GetBytes($"q {square} cm {content} Q"));
            stream.Elements["/Type"] = new PdfName("/XObject");
            stream.Elements["/Subtype"] = new PdfName("/Form");
            stream.Elements["/BBox"] = PdfAnnotationWriter.Reals(box.X1, box.Y1, box.X2, box.Y2);
            document.Internals.AddObject(stream);
            return stream.Reference;
        }

        // Line widths are in unit-square units, so a width of 0.04 scales with the widget's size.
        string geometry = round
            ? $"q 0.45 0.45 0.45 RG 1 g 0.04 w {Circle(0.5, 0.5, 0.46)} B Q"
            : $"q 0.45 0.45 0.45 RG 1 g 0.04 w 0.02 0.02 0.96 0.96 re B Q";
        // The radio mark is a filled circle of radius 0.22. The check mark is a stroked polyline
        // with round caps and joins.
        string mark = round
            ? $"q 0 g {Circle(0.5, 0.5, 0.22)} f Q"
            : $"q 0 G 0.1 w 1 J 1 j 0.22 0.52 m 0.42 0.3 l 0.8 0.74 l S Q";

        PdfDictionary states = new();
        // The on-state key must equal the /AS and /V the caller writes, or the button never shows
        // as on.
        states.Elements[$"/{state}"] = Stream($"{geometry} {mark}");
        states.Elements["/Off"] = Stream(geometry);
        PdfDictionary appearance = new();
        appearance.Elements["/N"] = states;
        widget.Elements["/AP"] = appearance;
    }

    static void SetFrame(PdfDocument document, PdfDictionary widget, SavedNewField item)
    {
        PdfAnnotationWriter.PageMap map = new(document.Pages[item.Page]);
        PdfAnnotationWriter.Box box = map.Box(item.Area);
        PdfDictionary stream = new(document);
        // The rectangle is inset by half the 1-point line width so the stroke stays inside the
        // box. A box from 100 to 300 gives a rectangle starting at 100.5 and 199 wide.
        stream.CreateStream(Encoding.ASCII.GetBytes(
            $"q {PdfAnnotationWriter.N(box.X1 + 0.5)} {PdfAnnotationWriter.N(box.Y1 + 0.5)} {PdfAnnotationWriter.N(box.X2 - box.X1 - 1)} {PdfAnnotationWriter.N(box.Y2 - box.Y1 - 1)} re 0.45 0.45 0.45 RG 0.97 0.97 1 rg 1 w B Q"));
        stream.Elements["/Type"] = new PdfName("/XObject");
        stream.Elements["/Subtype"] = new PdfName("/Form");
        stream.Elements["/BBox"] = PdfAnnotationWriter.Reals(box.X1, box.Y1, box.X2, box.Y2);
        document.Internals.AddObject(stream);
        PdfDictionary appearance = new();
        appearance.Elements["/N"] = stream.Reference;
        widget.Elements["/AP"] = appearance;
    }

    static string Circle(double cx, double cy, double r)
    {
        // 0.5523 is the usual control-point factor for approximating a quarter circle with one
        // cubic Bézier; r = 0.46 gives k ≈ 0.254.
        double k = r * 0.5523;
        // Four curves run counter-clockwise from the rightmost point through the top, left and
        // bottom, and h closes the path.
        return $"{PdfAnnotationWriter.N(cx + r)} {PdfAnnotationWriter.N(cy)} m {PdfAnnotationWriter.N(cx + r)} {PdfAnnotationWriter.N(cy + k)} {PdfAnnotationWriter.N(cx + k)} {PdfAnnotationWriter.N(cy + r)} {PdfAnnotationWriter.N(cx)} {PdfAnnotationWriter.N(cy + r)} c " +
            $"{PdfAnnotationWriter.N(cx - k)} {PdfAnnotationWriter.N(cy + r)} {PdfAnnotationWriter.N(cx - r)} {PdfAnnotationWriter.N(cy + k)} {PdfAnnotationWriter.N(cx - r)} {PdfAnnotationWriter.N(cy)} c " +
            $"{PdfAnnotationWriter.N(cx - r)} {PdfAnnotationWriter.N(cy - k)} {PdfAnnotationWriter.N(cx - k)} {PdfAnnotationWriter.N(cy - r)} {PdfAnnotationWriter.N(cx)} {PdfAnnotationWriter.N(cy - r)} c " +
            $"{PdfAnnotationWriter.N(cx + k)} {PdfAnnotationWriter.N(cy - r)} {PdfAnnotationWriter.N(cx + r)} {PdfAnnotationWriter.N(cy - k)} {PdfAnnotationWriter.N(cx + r)} {PdfAnnotationWriter.N(cy)} c h";
    }

    static PdfDictionary AcroForm(PdfDocument document)
    {
        PdfCatalog catalog = document.Internals.Catalog;
        // Missing pieces are created; existing /AcroForm, /Fields, /DR and font entries are kept.
        if (Resolve(catalog.Elements["/AcroForm"]) is not PdfDictionary form)
        {
            form = new PdfDictionary(document);
            document.Internals.AddObject(form);
            catalog.Elements["/AcroForm"] = form.Reference;
        }
        if (Resolve(form.Elements["/Fields"]) is not PdfArray) form.Elements["/Fields"] = new PdfArray(document);

        // Default resources: Helvetica for text, ZapfDingbats for the check and radio marks.
        PdfDictionary? resources = Resolve(form.Elements["/DR"]) as PdfDictionary;
        if (resources is null) { resources = new PdfDictionary(); form.Elements["/DR"] = resources; }
        // A /Font entry that is not a dictionary is replaced by a new, empty dictionary below.
        PdfItem? fonts = Resolve(resources.Elements["/Font"]);
        PdfDictionary? fontDictionary = fonts as PdfDictionary;
        // A font already present under the same name is kept. Only missing fonts are added, as
        // Type1 font objects.
        void Font(string name, string baseFont, bool winAnsi)
        {
            if (fontDictionary!.Elements.ContainsKey(name)) return;
            PdfDictionary font = new(document);
            font.Elements["/Type"] = new PdfName("/Font");
            font.Elements["/Subtype"] = new PdfName("/Type1");
            font.Elements["/BaseFont"] = new PdfName(baseFont);
            if (winAnsi) font.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");
            document.Internals.AddObject(font);
            fontDictionary.Elements[name] = font.Reference;
        }
        // Must run before the Font calls, which assume fontDictionary is set.
        if (fontDictionary is null) { fontDictionary = new PdfDictionary(); resources.Elements["/Font"] = fontDictionary; }
        Font("/Helv", "/Helvetica", winAnsi: true);
        Font("/ZaDb", "/ZapfDingbats", winAnsi: false);
        // The form-wide /DA is set only when the form has none of its own.
        if (!form.Elements.ContainsKey("/DA")) form.Elements["/DA"] = new PdfString("/Helv 0 Tf 0 g");
        return form;
    }

    /// <summary>Reduces a button state to letters, digits, '-' and '_', so it is safe as a PDF name;
    /// an empty result or "Off" becomes "On".</summary>
    public static string StateName(string? value)
    {
        // For example, "Yes please!" becomes "Yes_please_" and is then trimmed to "Yes_please".
        // Non-ASCII letters also become '_'.
        StringBuilder sb = new();
        foreach (char c in value ?? "")
            sb.Append(c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_' ? c : '_');
        string name = sb.ToString().Trim('_');
        // "Off" maps to "On" so an on state never collides with the off state.
        return name is "" or "Off" ? "On" : name;
    }

    static PdfString PdfText(string text) =>
        // ASCII is written as it is; anything else as UTF-16BE.
        text.All(c => c < 128) ? new PdfString(text) : new PdfString(text, PdfStringEncoding.Unicode);

    /// <summary>FDF/XFDF export: dotted name path = nested &lt;field&gt;s under the root.</summary>
    public static string ExportXfdf(IEnumerable<(string Name, string[] Value)> values, string fileName)
    {
        XElement root = new(XfdfNamespace + "fields");
        foreach (var (name, value) in values)
        {
            XElement parent = root;
            // Each dotted part reuses an existing child with the same name, so "a.b" and "a.c"
            // share one <field name="a">.
            foreach (string part in name.Split('.'))
            {
                XElement? node = parent.Elements(XfdfNamespace + "field").FirstOrDefault(e => (string?)e.Attribute("name") == part);
                if (node is null) { node = new XElement(XfdfNamespace + "field", new XAttribute("name", part)); parent.Add(node); }
                parent = node;
            }
            // Values go on the innermost node. A repeated name adds further <value> elements to
            // the same node.
            foreach (string v in value) parent.Add(new XElement(XfdfNamespace + "value", v));
        }
        XElement file = new XElement(XfdfNamespace + "xfdf", new XAttribute(XNamespace.Xml + "space", "preserve"),
            root, new XElement(XfdfNamespace + "f", new XAttribute("href", fileName)));
        // XDocument.ToString leaves out the declaration, so it is written by hand in front of the
        // element text.
        return new XDocument(new XDeclaration("1.0", "UTF-8", null), file).Declaration + "\n" + file;
    }

    /// <summary>Full field-name → value lines of an .fdf/.xfdf.</summary>
    public static Dictionary<string, string[]> ReadXfdf(string xml)
    {
        // XDocument.Load defaults to DtdProcessing=Prohibit already; the explicit prohibit plus null
        // XmlResolver closes external-entity retrieval (XXE) for any path an .fdf might reach.
        using XmlReader reader = XmlReader.Create(new StringReader(xml),
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        // A document with no root element raises XmlException.
        return Walk(XDocument.Load(reader, LoadOptions.PreserveWhitespace).Root
                ?? throw new XmlException("Empty document"));

        static Dictionary<string, string[]> Walk(XElement element)
        {
            Dictionary<string, string[]> result = new(StringComparer.Ordinal);
            // Only the first element named "fields" under the root is read. Matching by local name
            // ignores namespaces.
            XElement? fields = element.Elements().FirstOrDefault(e => e.Name.LocalName == "fields");
            if (fields is not null) Descend(fields, null);
            return result;

            void Descend(XElement element, string? prefix)
            {
                foreach (XElement node in element.Elements().Where(e => e.Name.LocalName == "field"))
                {
                    string? name = (string?)node.Attribute("name");
                    // A field without a name is skipped, together with everything nested inside
                    // it.
                    if (name is null) continue;
                    string full = prefix is null ? name : $"{prefix}.{name}";
                    // Rich-text values contribute only their text content, through XElement.Value.
                    string[] values = [.. node.Elements().Where(e => e.Name.LocalName is "value" or "value-richtext").Select(e => e.Value)];
                    // Nodes without values add no entry. A later node with the same full name
                    // overwrites an earlier one.
                    if (values.Length > 0) result[full] = values;
                    Descend(node, full); // kids nest under the parent, which often carries its own /V
                }
            }
        }
    }

    /// <summary>
    /// Follows only one level of indirection.
    /// </summary>
    static PdfItem? Resolve(PdfItem? item) => item is PdfReference { Value: var value } ? value : item;

    /// <summary>
    /// Only strings count here; a PdfName gives null.
    /// </summary>
    static string? Text(PdfItem? item) => Resolve(item) is PdfString { Value: var text } ? text : null;

    /// <summary>
    /// For example, [1 /x 2.5] gives {1, 2.5}. Anything that is not an array gives null.
    /// </summary>
    static double[]? Numbers(PdfItem? item) => Resolve(item) is PdfArray array
        ? [.. array.Elements.Select(Resolve).Select(e => e switch
        {
            PdfInteger v => (double?)v.Value, PdfReal v => v.Value, PdfLongInteger v => v.Value, _ => null,
        }).Where(v => v.HasValue).Select(v => v!.Value)]
        : null;
}
