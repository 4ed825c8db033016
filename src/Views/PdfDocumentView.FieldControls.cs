/*
 * Builds and drives the on-screen controls that stand in for a PDF's form field widgets, and
 * renders the file's fields into the pages shown. BuildFieldControl picks a builder by field kind.
 * Each builder sets the control's Visual and a Refresh closure that restyles it from its shared
 * FieldState. Every edit goes through SetFieldValue, which normalizes the value, stores it,
 * refreshes every control on that state, marks the form dirty and raises StateChanged.
 * PlaceFormFields sets each control's Size before calling Refresh, because the font-size rules
 * read that size. UpdateFormMode decides which widgets take the pointer for the current tool.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using PdfApp.Localization;
using PdfApp.ViewModels;

namespace PdfApp.Views;

public sealed partial class PdfDocumentView : UserControl, IDisposable
{
    // The file's fields, drawn into the pages the screen shows.
    // The file itself is never touched: this copy is only ever drawn from.
    private async Task DrawFieldsForScreenAsync()
    {
        byte[] bytes;
        try
        {
            // The bytes are read before the await, so the background drawing works on the array as
            // it was at the start.
            var source = _fileBytes;
            bytes = await Task.Run(() => PageTools.WithFieldsDrawn(source));
        }
        catch
        {
            // If drawing fails for any reason, the current render bytes and renderer stay as they
            // are.
            return;
        }
        // This is a reference comparison. When the drawing hands back the very array it was given,
        // there is nothing new to render.
        if (_disposed || bytes == _fileBytes) return;
        lock (PdfiumGate)
        {
            // _disposed is checked again under the gate, because the view may have been disposed
            // between the first check and taking the lock.
            if (_disposed) return;
            _renderBytes = bytes;
            // The renderer built from the earlier bytes is disposed and cleared together with the
            // swap, all inside the gate.
            _renderer?.Dispose();
            _renderer = null;
        }
        // The redraw happens after the gate is released.
        RedrawAllPages();
    }

    // Widgets go where their /Rect says, on the page's size in points.
    private void PlaceFormFields(int page)
    {
        // Area holds fractions of the page, scaled here by its size in points. For example, X 0.1
        // on a 612-point-wide page gives a left of 61.2.
        var pageWidth = _widthPoints[page];
        var pageHeight = _heightPoints[page];
        foreach (var fc in _fileFieldControls)
        {
            // Controls without a widget, or whose widget is on another page, are skipped.
            if (fc.Widget is not { } widget || widget.Page != page) continue;
            Canvas.SetLeft(fc.Visual, widget.Area.X * pageWidth);
            Canvas.SetTop(fc.Visual, widget.Area.Y * pageHeight);
            // Size is stored on the control before Refresh, which reads it for the font size.
            fc.Size = new Size(widget.Area.Width * pageWidth, widget.Area.Height * pageHeight);
            fc.Visual.Width = fc.Size.Width;
            fc.Visual.Height = fc.Size.Height;
            // Refresh runs last, so the styling uses the size just set.
            fc.Refresh();
        }
    }

    // A field keeps one value at most unless it is a list.
    private static string[] Normalized(FieldKind kind, string[] value) => kind switch
    {
        FieldKind.Text or FieldKind.ComboBox =>
            value.Length == 0 || value.All(v => v.Length == 0)
                ? []
                : value[0..1],
        // A button without a value is off.
        FieldKind.CheckBox or FieldKind.Radio =>
            value.Length == 0 || value[0].Length == 0 ? ["Off"] : value[0..1],
        _ => value
    };

    // What an untouched widget holds.
    private static string[] EmptyValue(FieldKind kind) =>
        kind is FieldKind.CheckBox or FieldKind.Radio ? ["Off"] : [];

    // Widgets take the pointer while a pointer tool is active; the frames and
    // labels of placed fields show while a form tool is.
    private void UpdateFormMode()
    {
        // Pan and SelectAnnotations count as pointer tools. Any tool that FieldKindOf maps to a
        // kind counts as a form tool, as does SelectFields.
        var pointer = Tool is AnnotationTool.Pan or AnnotationTool.SelectAnnotations;
        var form = Tool == AnnotationTool.SelectFields || FieldKindOf(Tool).HasValue;
        foreach (var control in _fileFieldControls)
            control.Visual.IsHitTestVisible =
                pointer && (!control.State.Field.ReadOnly || control.State.Field.Kind == FieldKind.Signature);
        foreach (var annotation in _annotations.OfType<FieldAnnotation>())
        {
            // Placed field annotations follow their own spec's ReadOnly, with no signature
            // exception.
            annotation.Control.Visual.IsHitTestVisible = pointer && !annotation.Spec.ReadOnly;
            annotation.Frame.IsVisible = form;
            annotation.LabelHolder.IsVisible = form;
        }
    }

    // Every widget draws again what its field holds.
    public void RefreshFieldLook()
    {
        foreach (var state in _fieldStates.Values)
            foreach (var fc in state.Controls)
                fc.Refresh();
    }

    /// <summary>
    /// from is the control that caused the change. When the value turns out unchanged, only that
    /// control is refreshed, so it shows the stored value again.
    /// </summary>
    private void SetFieldValue(FieldState state, string[] value, FieldControl? from = null)
    {
        // For example, a text value of ["a","b"] becomes ["a"], and an empty checkbox value
        // becomes ["Off"], before the comparison.
        value = Normalized(state.Field.Kind, value);
        if (FormField.Same(state.Value, value))
        {
            from?.Refresh();
            return;
        }
        state.Value = value;
        // All controls on the state refresh, so several widgets of one field stay in step.
        foreach (var control in state.Controls) control.Refresh();
        // The dirty flag and StateChanged are set only on a real change.
        _formDirty = true;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    // A widget is drawn opaque unless the file's own appearance for an
    // unchanged, unfocused field shows through.
    private static bool Opaque(FieldControl control)
    {
        // The only transparent case is a file field with its own appearance that is unchanged and
        // unfocused.
        return !control.State.InFile || !control.HasAppearance || control.State.Changed || control.Focused;
    }

    // A highlighted field wears the marker's tint over its paper.
    private static IBrush PaperBrush(FieldControl control, bool opaque)
    {
        // A transparent base blended with the tint gives the tint alone. Read-only fields are
        // never tinted.
        var color = opaque ? control.Background ?? Colors.White : Colors.Transparent;
        if (HighlightFields && !control.State.Field.ReadOnly) color = Blend(color, FieldTint);
        return new SolidColorBrush(color);
    }

    /// <summary>
    /// The checks run in order. Highlighted required fields get RequiredColor even when
    /// transparent. Any other transparent widget gets no line. An opaque one uses its own border
    /// colour, else nothing if it is in the file, else FieldLine.
    /// </summary>
    private static IBrush? LineBrush(FieldControl control, bool opaque)
    {
        if (HighlightFields && control.State.Field.Required) return new SolidColorBrush(RequiredColor);
        if (!opaque) return null;
        return control.Border is { } drawn ? new SolidColorBrush(drawn) :
            control.State.InFile ? null : new SolidColorBrush(FieldLine);
    }

    /// <summary>
    /// Source-over blending with straight alpha. With opaque white under a half-alpha tint, outA is
    /// 1 and each channel is about half tint and half white.
    /// </summary>
    private static Color Blend(Color under, Color over)
    {
        var a = over.A / 255.0;
        var ua = under.A / 255.0;
        // outA is zero only when both alphas are zero. The check below runs before C is ever
        // called, so C never divides by zero.
        var outA = a + ua * (1 - a);
        byte C(byte u, byte o) =>
            (byte)Math.Round((o * a + u * ua * (1 - a)) / outA);
        if (outA <= 0) return Colors.Transparent;
        return Color.FromArgb((byte)Math.Round(outA * 255),
            C(under.R, over.R), C(under.G, over.G), C(under.B, over.B));
    }

    // A field without a font size of its own gets one that fits its box.
    private static double FieldFontSize(FormField field, Size size)
    {
        // A font size set on the field wins; zero or less means none is set.
        if (field.FontSize > 0) return field.FontSize;
        if (field.Kind == FieldKind.ListBox)
            return Math.Clamp(Math.Min(10, size.Height / Math.Max(1, field.Options.Count) / 1.25), 4, 10);
        if (!field.Multiline)
            return Math.Clamp((size.Height - 2) * 0.7, 4, 14);
        // Multiline boxes use 80% of their height, kept between 4 and 10.
        return Math.Clamp(Math.Min(10, size.Height * 0.8), 4, 10);
    }

    /// <summary>
    /// Each builder sets Visual and Refresh. The control is added to its state's Controls before
    /// returning, so later SetFieldValue calls refresh it.
    /// </summary>
    private FieldControl BuildFieldControl(
        FieldState state, string? onState, Color? border = null, Color? background = null, bool hasAppearance = false)
    {
        var control = new FieldControl
        {
            State = state,
            OnState = onState,
            Border = border,
            Background = background,
            HasAppearance = hasAppearance
        };
        switch (state.Field.Kind)
        {
            case FieldKind.Text:
                BuildTextField(control);
                break;
            case FieldKind.CheckBox or FieldKind.Radio:
                BuildButtonField(control);
                break;
            case FieldKind.ComboBox:
                BuildComboField(control);
                break;
            case FieldKind.ListBox:
                BuildListField(control);
                break;
            // The default case takes Signature and any other kind not listed.
            default:
                BuildSignatureField(control);
                break;
        }
        state.Controls.Add(control);
        return control;
    }

    // A text field is a box in the file's own colours.
    private void BuildTextField(FieldControl control)
    {
        var field = control.State.Field;
        var box = new TextBox
        {
            MinHeight = 0,
            MinWidth = 0,
            Padding = new Thickness(2, 0),
            CornerRadius = new CornerRadius(0),
            AcceptsReturn = field.Multiline,
            TextWrapping = field.Multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MaxLength = field.MaxLength,
            PasswordChar = field.Password ? '•' : '\0',
            TextAlignment = field.Align switch
            {
                1 => Avalonia.Media.TextAlignment.Center,
                2 => Avalonia.Media.TextAlignment.Right,
                _ => Avalonia.Media.TextAlignment.Left
            },
            VerticalContentAlignment = field.Multiline ? VerticalAlignment.Top : VerticalAlignment.Center,
            CaretBrush = Brushes.Black,
            Text = control.State.Value.FirstOrDefault() ?? ""
        };
        if (field.Required)
            ToolTip.SetTip(box, Loc.T("Form.RequiredTip"));
        // Refresh assigns box.Text itself, which raises TextChanged. The _fieldUpdating flag stops
        // that assignment being written back as an edit.
        box.TextChanged += (_, _) =>
        {
            if (!_fieldUpdating) SetFieldValue(control.State, [box.Text ?? ""], control);
        };

        // A box being typed into is drawn opaque.
        box.GotFocus += (_, _) =>
        {
            control.Focused = true;
            control.Refresh();
        };
        box.LostFocus += (_, _) =>
        {
            control.Focused = false;
            control.Refresh();
        };

        control.Visual = box;
        control.Refresh = () =>
        {
            var value = control.State.Value.FirstOrDefault() ?? "";
            // The text is assigned only when it differs from the stored value.
            if (box.Text != value)
            {
                _fieldUpdating = true;
                box.Text = value;
                _fieldUpdating = false;
            }
            var opaque = Opaque(control);
            var paper = PaperBrush(control, opaque);
            var line = LineBrush(control, opaque);

            // The text is hidden while transparent, leaving the page's own appearance to be seen.
            var marker = opaque ? (IBrush)Brushes.Black : Brushes.Transparent;
            box.Background = paper;
            box.Foreground = marker;

            // The TextBox's own focus and pointer-over colours would win over
            // the ones set here, so they are overridden too.
            box.BorderBrush = line ?? Brushes.Transparent;
            // With no line, the border thickness drops to zero.
            box.BorderThickness = new Thickness(line is null ? 0 : 1);
            box.Resources["TextControlBackgroundFocused"] = paper;
            box.Resources["TextControlBackgroundPointerOver"] = paper;
            box.Resources["TextControlBorderBrushFocused"] = line ?? Brushes.Transparent;
            box.Resources["TextControlBorderBrushPointerOver"] = line ?? Brushes.Transparent;
            box.Resources["TextControlForegroundFocused"] = marker;
            box.Resources["TextControlForegroundPointerOver"] = marker;

            box.FontSize = FieldFontSize(field, control.Size);
        };
    }

    // A button: a checkbox or a radio, drawing a check or a dot in black.
    private void BuildButtonField(FieldControl control)
    {
        var field = control.State.Field;
        var radio = field.Kind == FieldKind.Radio;
        // Radios draw a filled ellipse; checkboxes draw CheckGeometry stretched uniformly.
        var mark = radio ? (Avalonia.Controls.Shapes.Shape)new Avalonia.Controls.Shapes.Ellipse
        {
            Fill = Brushes.Black
        } : new Avalonia.Controls.Shapes.Path
        {
            Data = CheckGeometry,
            Stroke = Brushes.Black,
            StrokeThickness = 2,
            Stretch = Avalonia.Media.Stretch.Uniform,
            StrokeLineCap = Avalonia.Media.PenLineCap.Round,
            StrokeJoin = Avalonia.Media.PenLineJoin.Round
        };
        var border = new Border
        {
            Child = mark,
            Focusable = true,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        control.Visual = border;
        // Clicks and Space/Enter both go through TogglePressed. The key path passes null, which
        // skips the left-button check.
        border.PointerPressed += TogglePressed;
        border.KeyDown += (_, e) =>
        {
            if (e.Key is Key.Space or Key.Enter)
            {
                e.Handled = true;
                TogglePressed(null, null);
            }
        };

        void TogglePressed(object? _, Avalonia.Input.PointerPressedEventArgs? e)
        {
            if (e is not null && !e.GetCurrentPoint(border).Properties.IsLeftButtonPressed)
                return;
            if (e is not null) e.Handled = true;
            border.Focus();
            if (radio)
            {
                // Choosing one bullet means everything it groups with goes
                // back to Off — including itself, when it was already on.
                var wasOn = control.State.Value.Contains(control.OnState);
                // Every live radio state with this name gets the same value, this one included. If
                // this bullet was on, all become Off; otherwise all take this OnState. For
                // example, clicking "B" while "A" is on sets every state to ["B"], so the widget
                // whose OnState is "A" shows off.
                foreach (var other in LiveStates().Where(s => s.Field.Kind == FieldKind.Radio && s.Field.Name == field.Name))
                    SetFieldValue(other, [wasOn ? "Off" : control.OnState!], other == control.State ? control : null);
                return;
            }
            // A checkbox flips between its OnState and Off.
            SetFieldValue(control.State, control.State.Value.Contains(control.OnState)
                ? ["Off"]
                : [control.OnState!], control);
        }

        control.Refresh = () =>
        {
            var opaque = Opaque(control);
            var line = LineBrush(control, opaque);

            var on = control.State.Value.Contains(control.OnState);
            // The mark shows only when the field is on and the widget is opaque.
            mark.IsVisible = on && opaque;
            mark.Opacity = 1;
            border.Background = PaperBrush(control, opaque);
            border.BorderBrush = line;
            border.BorderThickness = new Thickness(line is null ? 0 : 1);
        };
    }

    // A dropdown: the file's own box, with a flyout of its choices.
    private void BuildComboField(FieldControl control)
    {
        var field = control.State.Field;
        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var arrow = new TextBlock
        {
            Text = "▾",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 2, 0),
            Foreground = Brushes.Gray
        };
        // The text fills the first column; the arrow takes its natural width on the right.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(arrow, 1);
        layout.Children.Add(text);
        layout.Children.Add(arrow);
        var border = new Border
        {
            Child = layout,
            Focusable = true,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        border.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(border).Properties.IsLeftButtonPressed) return;
            e.Handled = true;
            border.Focus();
            OpenChoices(control, border);
        };
        border.KeyDown += (_, e) =>
        {
            if (e.Key is Key.Down or Key.Space or Key.Enter)
            {
                e.Handled = true;
                OpenChoices(control, border);
            }
        };
        control.Visual = border;
        control.Refresh = () =>
        {
            var opaque = Opaque(control);
            var line = LineBrush(control, opaque);
            border.Background = PaperBrush(control, opaque);
            border.BorderBrush = line;
            border.BorderThickness = new Thickness(line is null ? 0 : 1);
            // The stored export value is shown through field.Display. An empty value shows
            // nothing.
            text.Text = control.State.Value.FirstOrDefault() is { } v ? field.Display(v) : "";
            text.Foreground = opaque ? Brushes.Black : Brushes.Transparent;
            text.FontSize = FieldFontSize(field, control.Size);
            arrow.FontSize = text.FontSize;
        };
    }

    private void OpenChoices(FieldControl control, Control anchor)
    {
        var field = control.State.Field;
        // The list is at least 120 wide, or as wide as the anchor if that is wider.
        var list = new ListBox { MaxHeight = 260, MinWidth = Math.Max(120, anchor.Bounds.Width) };
        foreach (var option in field.Options)
            list.Items.Add(new ListBoxItem { Content = option.Display, Padding = new Thickness(8, 4) });
        var current = control.State.Value.FirstOrDefault();
        // FindIndex gives -1 when there is no value or the value matches no option, such as typed
        // text, so nothing is selected.
        list.SelectedIndex = field.Options.FindIndex(o => o.Export == current);

        var panel = new StackPanel { Spacing = 6 };
        var flyout = new Flyout { Content = panel, Placement = PlacementMode.BottomEdgeAlignedLeft };

        // An editable dropdown also takes typed text, confirmed with Enter.
        if (field.Editable)
        {
            var typed = new TextBox { Text = current is null ? "" : field.Display(current), MinWidth = 160 };
            typed.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                e.Handled = true;
                SetFieldValue(control.State, [typed.Text ?? ""], control);
                flyout.Hide();
            };
            panel.Children.Add(typed);
            // Focus is posted at Input priority once the flyout has opened, so the typed box
            // receives it.
            flyout.Opened += (_, _) => Dispatcher.UIThread.Post(
                () => typed.Focus(), DispatcherPriority.Input);
        }
        panel.Children.Add(list);
        // The handler is attached after SelectedIndex is set, so the initial selection neither
        // writes a value nor closes the flyout.
        list.SelectionChanged += (_, _) =>
        {
            // A cleared selection (-1) is ignored.
            if (list.SelectedIndex < 0 || list.SelectedIndex >= field.Options.Count) return;
            SetFieldValue(control.State, [field.Options[list.SelectedIndex].Export], control);
            flyout.Hide();
        };
        flyout.ShowAt(anchor);
    }

    // A list: the file's own entries to click — several, when the file says
    // it allows them, with a modifying click for the rest.
    private void BuildListField(FieldControl control)
    {
        var field = control.State.Field;
        var rows = new StackPanel();
        var texts = new List<(Border Row, TextBlock Text, string Export)>();
        foreach (var option in field.Options)
        {
            var text = new TextBlock
            {
                Text = option.Display,
                Margin = new Thickness(2, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            var row = new Border { Child = text, Background = Brushes.Transparent };
            var export = option.Export;
            row.PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed) return;
                e.Handled = true;
                // Works on a copy of the current value.
                var picked = control.State.Value.ToList();
                if (field.MultiSelect && e.KeyModifiers.HasFlag(KeyModifiers.Control))
                {
                    // A Control-click toggles the entry, and the result is put back into option
                    // order. For example, with options a, b, c and [c] picked, Control-clicking a
                    // gives [c, a], then [a, c].
                    if (!picked.Remove(export)) picked.Add(export);
                    picked = field.Options.Select(o => o.Export).Where(picked.Contains).ToList();
                }
                else
                    picked = [export];
                SetFieldValue(control.State, picked.ToArray(), control);
            };
            texts.Add((row, text, export));
            rows.Children.Add(row);
        }
        // The box clips what will not fit, the way a list's own box does.
        var border = new Border { Child = rows, ClipToBounds = true };
        control.Visual = border;
        control.Refresh = () =>
        {
            var opaque = Opaque(control);
            var line = LineBrush(control, opaque);
            border.Background = PaperBrush(control, opaque);
            border.BorderBrush = line;
            border.BorderThickness = new Thickness(line is null ? 0 : 1);
            var fontSize = FieldFontSize(field, control.Size);
            foreach (var (row, text, export) in texts)
            {
                var selected = control.State.Value.Contains(export);
                // Selected rows are tinted only while the widget is opaque.
                row.Background = opaque && selected
                    ? new SolidColorBrush(ChoiceColor)
                    : Brushes.Transparent;
                text.Foreground = opaque ? Brushes.Black : Brushes.Transparent;
                text.FontSize = fontSize;
            }
        };
    }

    // A signature field: a signed one opens the signatures pane when
    // clicked; an unsigned one is a box.
    private void BuildSignatureField(FieldControl control)
    {
        var signed = control.State.Field.Signed;
        var border = new Border();
        ToolTip.SetTip(border, Loc.T(signed ? "Form.SignatureSigned" : "Form.SignatureEmpty"));
        control.Visual = border;
        if (signed)
        {
            // The transparent background gives the border a surface that receives pointer presses.
            border.Background = Brushes.Transparent;
            border.Cursor = new Cursor(StandardCursorType.Hand);
            border.PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(border).Properties.IsLeftButtonPressed) return;
                ShowPane(SidePane.Signatures);
                e.Handled = true;
            };
            // A signed field is never restyled.
            control.Refresh = () => { };
            return;
        }

        control.Refresh = () =>
        {
            // An unsigned field's opacity depends only on whether it comes from the file, not on
            // Opaque.
            var opaque = !control.State.InFile;
            var line = LineBrush(control, opaque);
            border.Background = PaperBrush(control, opaque);
            border.BorderBrush = line;
            border.BorderThickness = new Thickness(line is null ? 0 : 1);
        };
    }

    // Every field's value under its name, signatures left out.
    public List<(string Name, string[] Value)> FormValues() =>
        LiveStates().Where(s => s.Field.Kind != FieldKind.Signature)
            .Select(s => (s.Field.Name, s.Value)).ToList();
}
