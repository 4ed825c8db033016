/*
 * Handles form fields and links on the document view. Form values are reset, imported and saved
 * over the live field states, which are the file's own fields plus fields the user has drawn; text
 * and choice fields also get a rendered appearance picture when saved. Drawn fields get generated
 * unique names, and drawn radio buttons share one state with the group last drawn. The file's own
 * hyperlink visuals are sized from page fractions and only take clicks under the pan tool, while
 * app-drawn links can be removed as one undo step. Page sizes in points come from `_widthPoints`
 * and `_heightPoints`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using PdfApp.Localization;

namespace PdfApp.Views;

public sealed partial class PdfDocumentView : UserControl, IDisposable
{
    /// <summary>Every field appearance currently on screen.</summary>
    IEnumerable<FieldState> LiveStates() =>
        _fieldStates.Values.Where(s => s.InFile)
            .Concat(_annotations.OfType<FieldAnnotation>().Select(f => f.State))
            .Distinct();

    /// <summary>Restore every field to its default, returns the number affected.</summary>
    public int ResetForm()
    {
        int n = 0;
        // The live states are copied to a list first, so the loop works over a fixed set while
        // values are being set.
        foreach (var state in LiveStates().ToList())
        {
            // Signature fields are never reset or counted.
            if (state.Field.Kind == FieldKind.Signature) continue;
            // A field from the file that has a default returns to its normalized default. Drawn
            // fields and fields without a default get the empty value for their kind.
            var wanted = state.InFile && state.Field.Default.Length > 0
                ? Normalized(state.Field.Kind, state.Field.Default)
                : EmptyValue(state.Field.Kind);
            // Only fields whose value really changes are counted, so with three fields of which
            // one already holds its default, the result is 2.
            if (FormField.Same(state.Value, wanted)) continue;
            SetFieldValue(state, wanted);
            n++;
        }
        return n;
    }

    /// <summary>Apply imported values by name, returns (applied, unknown).</summary>
    public (int Applied, int Unknown) ImportFormValues(
        IReadOnlyDictionary<string, string[]> values)
    {
        // Names are compared ordinally, so "Name" and "name" are different fields.
        var byName = LiveStates().ToDictionary(s => s.Field.Name, StringComparer.Ordinal);
        int applied = 0, unknown = 0;
        foreach (var v in values)
        {
            // A name with no live field, or one naming a signature, counts as unknown. For
            // incoming names A, Sig and Zz, where only A is an ordinary field and Sig is a
            // signature, the result is (1, 2).
            if (!byName.TryGetValue(v.Key, out var state)
                || state.Field.Kind == FieldKind.Signature) { unknown++; continue; }
            SetFieldValue(state, v.Value);
            applied++;
        }
        return (applied, unknown);
    }

    /// <summary>Field values and new fields to save with the document.</summary>
    void AddFormSnapshot(List<SavedAnnotation> items)
    {
        // Only fields from the file are handled here; drawn fields are saved by the second loop.
        foreach (var state in _fieldStates.Values.Where(s => s.InFile))
        {
            // A field needs a new appearance when one of its widgets has none and it holds a value
            // that is neither empty nor "Off".
            bool needsAppearance = state.Controls.Any(c => !c.HasAppearance)
                && state.Value.Any(v => v.Length > 0 && v != "Off");
            // Unchanged fields whose widgets all have appearances are left out of the save.
            if (!state.Changed && !needsAppearance) continue;
            // One picture per control, in control order. Only text and choice widgets get one,
            // rendered without the app's default border and white background; other controls get
            // null.
            var pictures = state.Controls.Select(c =>
                state.Field.Kind is FieldKind.Text or FieldKind.ComboBox or FieldKind.ListBox
                && c.Widget != null
                    ? RenderFieldPicture(state.Field, c.Size, state.Value,
                        c.Border, c.Background, false)
                    : null).ToList();
            items.Add(new SavedFieldValue(state.Field.Name, state.Value, pictures));
        }
        foreach (var fa in _annotations.OfType<FieldAnnotation>())
        {
            // The area is stored as fractions of the page, so a field at x = 306 on a
            // 612-point-wide page saves X = 0.5.
            double pw = _widthPoints[fa.Page], ph = _heightPoints[fa.Page];
            var area = new Rect(fa.Area.X / pw, fa.Area.Y / ph,
                fa.Area.Width / pw, fa.Area.Height / ph);
            var spec = fa.Spec;
            // Drawn fields render with app set, giving them the app's border and a white
            // background.
            var pic = spec.Kind is FieldKind.Text or FieldKind.ComboBox or FieldKind.ListBox
                ? RenderFieldPicture(spec, fa.Area.Size, fa.State.Value, null, null, true)
                : null;
            // The control's on state is saved with the field, so each drawn check box or radio
            // button keeps its own on value.
            items.Add(new SavedNewField(fa.Page, area, spec.Kind,
                spec.Name, fa.State.Value, spec.Options, spec.Flags,
                fa.Control.OnState, spec.FontSize, pic));
        }
    }

    /// <summary>Paint a field's current appearance like the PDF viewer renders it.</summary>
    static RasterImage RenderFieldPicture(FormField field, Size size, string[] value,
        Color? border, Color? background, bool app)
    {
        // Both sides are raised to at least 1, so layout and the bitmap always get a positive
        // size.
        size = new Size(Math.Max(1, size.Width), Math.Max(1, size.Height));
        double fontSize = FieldFontSize(field, size);
        Control content;
        if (field.Kind == FieldKind.ListBox)
        {
            var stack = new StackPanel();
            // Each option becomes a row, highlighted with ChoiceColor when its export value is
            // among the selected values.
            foreach (var o in field.Options)
                stack.Children.Add(new Border
                {
                    Background = value.Contains(o.Export)
                        ? new SolidColorBrush(ChoiceColor) : null,
                    Child = new TextBlock
                    {
                        Text = o.Display, FontSize = fontSize,
                        Margin = new Thickness(2, 0), Foreground = Brushes.Black
                    }
                });
            content = stack;
        }
        else
        {
            // An empty value array shows as empty text.
            string text = value.FirstOrDefault() ?? "";
            // A combo box shows the display label for its export value, and a password field shows
            // one bullet per character.
            if (field.Kind == FieldKind.ComboBox) text = field.Display(text);
            else if (field.Password) text = new string('•', text.Length);
            content = new TextBlock
            {
                Text = text, FontSize = fontSize, Foreground = Brushes.Black,
                Margin = new Thickness(2, field.Multiline ? 1 : 0),
                TextWrapping = field.Multiline
                    ? TextWrapping.Wrap : TextWrapping.NoWrap,
                TextAlignment = field.Align switch
                {
                    1 => TextAlignment.Center,
                    2 => TextAlignment.Right,
                    _ => TextAlignment.Left
                },
                VerticalAlignment = field.Multiline
                    ? VerticalAlignment.Top : VerticalAlignment.Center,
                FlowDirection = LooksRightToLeft(text)
                    ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
            };
        }
        // Drawn fields get FieldLine as their border when none is given, while file fields keep
        // only their own border.
        border ??= app ? FieldLine : null;
        var holder = new Border
        {
            Width = size.Width, Height = size.Height,
            Background = background is { } bg ? new SolidColorBrush(bg, 1)
                : app ? Brushes.White : null,
            BorderBrush = border is { } b ? new SolidColorBrush(b, 1) : null,
            BorderThickness = new Thickness(border != null ? 1 : 0),
            ClipToBounds = true,
            Child = content
        };
        TextOptions.SetTextRenderingMode(holder, TextRenderingMode.Antialias);
        RenderOptions.SetEdgeMode(holder, EdgeMode.Antialias);
        // The holder is not in a visual tree, so it is measured and arranged here to have a size
        // before rendering.
        holder.Measure(size);
        holder.Arrange(new Rect(size));
        // Pixels and DPI are both scaled by TextRasterScale. At a scale of 2, a 160 by 20 field
        // renders to 320 by 40 pixels at 192 DPI, keeping its layout size.
        var bitmap = new RenderTargetBitmap(
            new PixelSize(Math.Max(1, (int)Math.Ceiling(size.Width * TextRasterScale)),
                Math.Max(1, (int)Math.Ceiling(size.Height * TextRasterScale))),
            new Vector(96 * TextRasterScale, 96 * TextRasterScale));
        // The bitmap is disposed once it has been converted, even if rendering throws.
        try
        {
            bitmap.Render(holder);
            return ToRaster(bitmap);
        }
        finally { bitmap.Dispose(); }
    }

    /// <summary>Right-to-left text wants a right-to-left layout.</summary>
    static bool LooksRightToLeft(string text)
    {
        // Only the first letter decides. Text without letters yields '\0' and counts as
        // left-to-right.
        char c = text.FirstOrDefault(char.IsLetter);
        // These ranges cover the Hebrew and Arabic blocks, the right-to-left scripts between them,
        // and their presentation forms.
        return c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFEFC';
    }

    /// <summary>
    /// Tools that do not draw a field map to null.
    /// </summary>
    public static FieldKind? FieldKindOf(AnnotationTool tool) => tool switch
    {
        AnnotationTool.FieldText => FieldKind.Text,
        AnnotationTool.FieldCheckBox => FieldKind.CheckBox,
        AnnotationTool.FieldRadio => FieldKind.Radio,
        AnnotationTool.FieldComboBox => FieldKind.ComboBox,
        AnnotationTool.FieldListBox => FieldKind.ListBox,
        AnnotationTool.FieldSignature => FieldKind.Signature,
        _ => null
    };

    /// <summary>
    /// Returns the first free number from 1, so with Text1 and Text2 taken it returns Text3. File
    /// fields and drawn fields both count.
    /// </summary>
    string NextFieldName(string prefix)
    {
        var used = AllFieldNames();
        for (int i = 1; ; i++)
            if (!used.Contains(prefix + i)) return prefix + i;
    }

    /// <summary>Every field name in the file and being drawn.</summary>
    HashSet<string> AllFieldNames() =>
        _fieldStates.Values.Where(s => s.InFile).Select(s => s.Field.Name)
            .Concat(_annotations.OfType<FieldAnnotation>().Select(f => f.Spec.Name))
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>A new field where it is drawn, edited once it is placed.</summary>
    FieldAnnotation NewField(int page, Rect area, FieldKind kind)
    {
        // Signature and any other kind fall to the "Signature" prefix.
        var form = new FormField { Kind = kind, Name = NextFieldName(
            kind switch
            {
                FieldKind.Text => "Text",
                FieldKind.CheckBox => "Check",
                FieldKind.Radio => "Group",
                FieldKind.ComboBox => "Dropdown",
                FieldKind.ListBox => "List",
                _ => "Signature"
            }) };
        // Choice fields start with three placeholder options, each using its label as both display
        // and export value.
        if (kind is FieldKind.ComboBox or FieldKind.ListBox)
            for (int i = 1; i <= 3; i++)
            {
                string label = Loc.F("Form.DefaultOption", i);
                form.Options.Add(new FieldOption(label, label));
            }
        var state = new FieldState { Field = form, Value = EmptyValue(kind) };
        // "Yes" is the on state for every kind except radio buttons, which get a ChoiceN value
        // below.
        string choice = "Yes";
        if (kind == FieldKind.Radio)
        {
            // Later buttons join the group of the last one drawn.
            var last = _lastRadioGroup == null ? null : _annotations.OfType<FieldAnnotation>()
                .FirstOrDefault(f => f.Spec.Kind == FieldKind.Radio
                                     && f.Spec.Name == _lastRadioGroup);
            // If the last group's radio buttons have all been removed, no match is found and this
            // button starts a new group.
            if (last != null)
            {
                // Buttons in a group share one FieldState, so choosing one changes the value of
                // all.
                state = last.State;
                var used = _annotations.OfType<FieldAnnotation>()
                    .Where(f => f.State == state)
                    .Select(f => f.Control.OnState).ToHashSet();
                // The group picks the first unused ChoiceN, so with Choice1 and Choice2 taken the
                // new button gets Choice3.
                choice = Enumerable.Range(1, 1000).Select(i => $"Choice{i}")
                    .First(n => !used.Contains(n));
            }
            else
            {
                // The first button of a new group names the group after its own field.
                _lastRadioGroup = form.Name;
                choice = "Choice1";
            }
        }
        var control = BuildFieldControl(state, choice);
        var annotation = new FieldAnnotation { Page = page, Area = area, Control = control };
        // The control's visual must stay at index 0, because ReplaceInner swaps that child.
        var visual = new Panel { Background = Brushes.Transparent };
        visual.Children.Add(control.Visual);
        visual.Children.Add(annotation.Frame);
        Canvas.SetLeft(annotation.Label, 0);
        // Places the name label just above the field's top edge.
        Canvas.SetTop(annotation.Label, -8);
        annotation.LabelHolder.Children.Add(annotation.Label);
        visual.Children.Add(annotation.LabelHolder);
        annotation.Visual = visual;
        Add(annotation, record: true);
        UpdateFormMode();
        return annotation;
    }

    /// <summary>An area of a sensible size near the drop point.</summary>
    Rect DefaultFieldArea(FieldAnnotation field, Point corner)
    {
        // Default sizes are in page points and depend on the field kind.
        var size = field.Spec.Kind switch
        {
            FieldKind.CheckBox or FieldKind.Radio => new Size(14, 14),
            FieldKind.ListBox => new Size(120, 60),
            FieldKind.Signature => new Size(180, 50),
            _ => new Size(160, 20)
        };
        // Clamping keeps the field on the page. On a 612-point page, a 160-point field starts no
        // further right than 452; if the page is smaller than the field, the limit becomes 0.
        double x = Math.Clamp(corner.X, 0, Math.Max(0, _widthPoints[field.Page] - size.Width));
        double y = Math.Clamp(corner.Y, 0, Math.Max(0, _heightPoints[field.Page] - size.Height));
        return new Rect(new Point(x, y), size);
    }

    void FinishNewField(FieldAnnotation field)
    {
        // A drag under 6 points in either direction counts as a click, and the field gets a
        // default size at the drag start.
        if (field.Area.Width < 6 || field.Area.Height < 6)
            field.Area = DefaultFieldArea(field, _dragStart);
        field.UpdateVisual();
        SetTool(AnnotationTool.SelectFields);
        SelectAnnotation(field);
        MarkChanged();
        // Choice fields open their property editor afterwards. It is posted at Background
        // priority, so it runs after the current work.
        if (field.Spec.Kind is FieldKind.ComboBox or FieldKind.ListBox)
            Dispatcher.UIThread.Post(() => _ = EditFieldPropertiesAsync(field),
                DispatcherPriority.Background);
    }

    /// <summary>The trimmed, distinct, non-empty lines of a text.</summary>
    static List<string> Lines(string? text) =>
        (text ?? "").Replace("\r\n", "\n").Split('\n')
            .Select(l => l.Trim()).Where(l => l.Length > 0).Distinct().ToList();

    /// <summary>
    /// The copy takes a new name and its own list of options, but not the field's value or default.
    /// </summary>
    static FormField CopySpec(FormField spec, string name) => new()
    {
        Name = name, Kind = spec.Kind,
        Flags = spec.Flags, FontSize = spec.FontSize,
        Options = spec.Options.ToList()
    };

    /// <summary>
    /// Detaches the control from its old state, builds a new one on the target that keeps the same
    /// on state, and swaps the visual in.
    /// </summary>
    void MoveToState(FieldAnnotation field, FieldState target)
    {
        field.State.Controls.Remove(field.Control);
        field.Control = BuildFieldControl(target, field.Control.OnState);
        ReplaceInner(field);
    }

    /// <summary>
    /// Every annotation sharing this state, such as all buttons in a radio group, is rebuilt so
    /// they stay consistent.
    /// </summary>
    void RebuildFieldControl(FieldAnnotation field)
    {
        foreach (var other in _annotations.OfType<FieldAnnotation>()
                     .Where(f => f.State == field.State).ToList())
        {
            other.State.Controls.Remove(other.Control);
            other.Control = BuildFieldControl(other.State, other.Control.OnState);
            ReplaceInner(other);
        }
    }

    static void ReplaceInner(FieldAnnotation field)
    {
        // Does nothing if the visual is not a Panel; otherwise it relies on the control's visual
        // being child 0.
        if (field.Visual is not Panel panel) return;
        panel.Children.RemoveAt(0);
        panel.Children.Insert(0, field.Control.Visual);
    }

    void PlaceFileLinks(int page)
    {
        // Link rectangles are page fractions scaled to points, so X = 0.1 on a 612-point page sits
        // at 61.2. Either the list or the page's entry may be null.
        var links = _fileLinks?[page];
        if (links == null) return;
        double w = _widthPoints[page], h = _heightPoints[page];
        foreach (var link in links)
        {
            var (r, visual) = link;
            Canvas.SetLeft(visual, r.X * w);
            Canvas.SetTop(visual, r.Y * h);
            visual.Width = r.Width * w;
            visual.Height = r.Height * h;
        }
    }

    /// <summary>File links readable, annotation links clickable.</summary>
    void UpdateLinkHitTesting()
    {
        if (_fileLinks == null) return;
        // Off the pan tool, the page's own hyperlinks must not steal
        // clicks from the annotation tools drawing over them.
        bool hit = Tool == AnnotationTool.Pan;
        foreach (var list in _fileLinks)
            if (list != null)
                foreach (var (_, visual) in list)
                    visual.IsHitTestVisible = hit;
    }

    /// <summary>The file's own hyperlink visual a click or tip belongs to.</summary>
    FileLink? FindFileLink(Visual? source, int page)
    {
        var links = _fileLinks?[page];
        // Matches by the exact visual that was hit, not by position.
        return links == null ? null : links.FirstOrDefault(link => link.Visual == source);
    }

    /// <summary>A file link's tip: its address or its target page.</summary>
    static string Describe(string? uri, int targetPage) =>
        uri ?? Loc.F("Link.ToPage", targetPage + 1);

    /// <summary>Follow one of the file's own hyperlinks.</summary>
    void FollowLink(string? uri, int targetPage)
    {
        // An internal link only navigates when its target page exists; otherwise it does nothing.
        if (uri == null)
        {
            if (targetPage >= 0 && targetPage < PageCount) GoToPage(targetPage);
            return;
        }
        // Addresses that LinkAddress does not accept are reported and not opened.
        var address = LinkAddress.Openable(uri);
        if (address == null)
        {
            Message?.Invoke(this, Loc.F("Msg.LinkBlocked", uri));
            return;
        }
        Message?.Invoke(this, Loc.F("Msg.OpeningLink", address.OriginalString));
        // The launch is not awaited, and nothing happens when the view has no top level.
        TopLevel.GetTopLevel(this)?.Launcher.LaunchUriAsync(address);
    }

    /// <summary>
    /// With webOnly set, only links that have a Uri are included.
    /// </summary>
    IEnumerable<LinkAnnotation> AppLinks(IReadOnlyCollection<int> pages, bool webOnly) =>
        _annotations.OfType<LinkAnnotation>().Where(
            l => pages.Contains(l.Page) && (!webOnly || l.Uri != null));

    /// <summary>How many app links a page set would lose.</summary>
    public int AppLinkCount(IReadOnlyCollection<int> pages, bool webOnly) =>
        AppLinks(pages, webOnly).Count();

    /// <summary>Remove the app's links from some pages, as one undoable step.</summary>
    public int RemoveAppLinks(IReadOnlyCollection<int> pages, bool webOnly)
    {
        // The list is built before removing, so the query over `_annotations` is not enumerated
        // while it changes.
        var items = AppLinks(pages, webOnly).Cast<PageAnnotation>().ToList();
        if (items.Count == 0) return 0;
        // The selection is cleared before any selected link is removed.
        ClearSelection();
        foreach (var item in items) Remove(item);
        // All removed links share one undo step, so a single undo restores them together.
        _undo.Add(new UndoStep(items, false, null));
        return items.Count;
    }

    static Control LinkVisual()
    {
        return new Avalonia.Controls.Shapes.Rectangle
        {
            Stroke = LinkLine, StrokeThickness = 0.8,
            StrokeDashArray = [3, 2],
            Fill = LinkFill,
        };
    }

    LinkAnnotation NewLink(int page, Rect area, object? group = null)
    {
        // Group is optional and stored as given.
        var link = new LinkAnnotation { Page = page, Area = area, Group = group, Visual = LinkVisual() };
        Add(link, record: true);
        return link;
    }

    /// <summary>
    /// Links without a target have their tip cleared.
    /// </summary>
    void UpdateLinkTip(LinkAnnotation link) =>
        ToolTip.SetTip(link.Visual, link.HasTarget
            ? Describe(link.Uri, link.TargetPage) : null);
}
