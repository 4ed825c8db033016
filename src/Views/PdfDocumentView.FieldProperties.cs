/*
 * Edits a form field's properties in a modal dialog, finishes a rectangle drag-capture for the
 * active tool, and lazily builds a page's clickable file-link overlays. The properties editor
 * reads the field's spec and shared state, checks the entered name against names stored in the
 * file, then applies the rename, on value, options, font size, flags and size. After that it
 * rebuilds the field's control and refreshes the selection frame, form mode and changed mark.
 * Capture removes the drag frame and then zooms, raises a crop or sign request with page-relative
 * fractions, or copies a rendered bitmap to the clipboard. Link loading caches one list per page,
 * so each page is read at most once.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using PdfApp.Localization;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharpPdf = PdfSharp.Pdf;

namespace PdfApp.Views;

public sealed partial class PdfDocumentView : UserControl, IDisposable
{
    private enum DropPlace
    {
        Above,
        Under,
        Below,
    }

    private async Task EditFieldPropertiesAsync(FieldAnnotation field)
    {
        // Stops if there is no owning window or the field is no longer an annotation; the
        // membership test is repeated after the awaited dialog for the same reason.
        if (TopLevel.GetTopLevel(this) is not Window owner || !_annotations.Contains(field))
            return;

        var spec = field.Spec;
        var kind = spec.Kind;
        var dialog = new FormDialog(Loc.T("Form.PropertiesTitle"), Loc.T("Dlg.OK"), owner.FlowDirection, 420);
        dialog.AddNote(Loc.T(kind switch
        {
            FieldKind.Text => "Form.Kind.Text",
            FieldKind.CheckBox => "Form.Kind.CheckBox",
            FieldKind.Radio => "Form.Kind.Radio",
            FieldKind.ComboBox => "Form.Kind.ComboBox",
            FieldKind.ListBox => "Form.Kind.ListBox",
            _ => "Form.Kind.Signature",
        }));

        var name = dialog.Add(Loc.T(kind == FieldKind.Radio ? "Form.Group" : "Form.Name"), FormDialog.Text(spec.Name, null));
        var onValue = kind is FieldKind.CheckBox or FieldKind.Radio
            ? dialog.Add(Loc.T("Form.OnValue"), FormDialog.Text(field.Control.OnState, null))
            : null;
        var options = kind is FieldKind.ComboBox or FieldKind.ListBox
            ? dialog.Add(Loc.T("Form.Options"), new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.NoWrap,
                Height = 110,
                FontSize = 12,
                Text = string.Join(Environment.NewLine, spec.Options.Select(o => o.Display)),
            })
            : null;
        var fontSize = kind is FieldKind.Text or FieldKind.ComboBox or FieldKind.ListBox
            ? dialog.Add(Loc.T("Form.FontSize"), FormDialog.Number(spec.FontSize, 0, 72, 1, "0.#"))
            : null;

        // Width and height are bounded from 6 points up to the size of the field's page in points.
        var width = FormDialog.Number(field.Area.Width, 6, _widthPoints[field.Page], 1, "0.#");
        var height = FormDialog.Number(field.Area.Height, 6, _heightPoints[field.Page], 1, "0.#");
        dialog.Add(Loc.T("Form.Size"), new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { width, height },
        });

        var multiline = kind == FieldKind.Text ? Option("Form.Multiline", spec.Multiline) : null;
        var editable = kind == FieldKind.ComboBox ? Option("Form.Editable", spec.Editable) : null;
        var multiSelect = kind == FieldKind.ListBox ? Option("Form.MultiSelect", spec.MultiSelect) : null;
        var required = kind != FieldKind.Signature ? Option("Form.Required", spec.Required) : null;
        var readOnly = kind != FieldKind.Signature ? Option("Form.ReadOnly", spec.ReadOnly) : null;

        // Names of fields already in the file; a changed name that matches one is rejected, while
        // keeping the current name always passes even though it is in this set.
        var fileNames = _fieldStates.Values
            .Where(s => s.InFile)
            .Select(s => s.Field.Name)
            .ToHashSet(StringComparer.Ordinal);
        dialog.Validate = () =>
        {
            var entered = name.Text?.Trim() ?? string.Empty;
            if (entered.Length == 0)
                return Loc.T("Form.NameRequired");
            return entered != spec.Name && fileNames.Contains(entered) ? Loc.T("Form.NameInUse") : null;
        };

        if (!await dialog.ShowAsync(owner) || !_annotations.Contains(field))
            return;

        var newName = name.Text.Trim();
        if (newName != spec.Name)
        {
            // A renamed radio joins an existing radio group of that name when one exists.
            var group = kind == FieldKind.Radio
                ? _annotations.OfType<FieldAnnotation>().FirstOrDefault(a => a.Spec.Kind == FieldKind.Radio && a.Spec.Name == newName)
                : null;
            // More than one annotation on the same state means the field is shared; renaming it in
            // place would rename the others too, so it gets a fresh state with a copied spec and
            // an empty value instead.
            var shared = _annotations.OfType<FieldAnnotation>().Count(a => a.State == field.State) > 1;
            if (group != null || shared)
            {
                var state = group?.State ?? new FieldState
                {
                    Field = CopySpec(spec, newName),
                    Value = EmptyValue(kind),
                };
                MoveToState(field, state);
                spec = state.Field;
            }
            else
            {
                // Only a field with no matching group and no sharers is renamed in place.
                spec.Name = newName;
            }
        }

        if (kind == FieldKind.Radio)
            _lastRadioGroup = spec.Name;

        if (onValue != null)
        {
            // When the button was on, its stored value is rewritten so it stays on; e.g. value
            // "Yes" with on value "Yes", changed to "On", becomes value "On".
            var wasOn = field.State.Value.FirstOrDefault() == field.Control.OnState;
            field.Control.OnState = onValue.Text.Trim();
            if (wasOn)
                field.State.Value = new[] { field.Control.OnState };
        }

        if (options != null)
        {
            // Each entered line becomes an option whose display and export values are equal.
            spec.Options = Lines(options.Text).Select(o => new FieldOption(o, o)).ToList();
            // Selected values that no longer match any option's display text are dropped.
            field.State.Value = field.State.Value.Where(v => spec.Options.Any(o => o.Display == v)).ToArray();
        }

        // An empty font size box becomes 0.
        if (fontSize != null)
            spec.FontSize = (double)fontSize.Value.GetValueOrDefault();

        // Options that this kind does not show pass null to SetFlag.
        spec.Flags = SetFlag(spec.Flags, FormField.MultilineFlag, multiline?.IsChecked);
        spec.Flags = SetFlag(spec.Flags, FormField.EditFlag, editable?.IsChecked);
        spec.Flags = SetFlag(spec.Flags, FormField.MultiSelectFlag, multiSelect?.IsChecked);
        spec.Flags = SetFlag(spec.Flags, FormField.RequiredFlag, required?.IsChecked);
        spec.Flags = SetFlag(spec.Flags, FormField.ReadOnlyFlag, readOnly?.IsChecked);
        // The combo flag is forced on for combo boxes after the other flags are applied.
        if (kind == FieldKind.ComboBox)
            spec.Flags |= FormField.ComboFlag;

        // The position is kept; an empty width or height box falls back to 20 points.
        field.Area = new Rect(field.Area.Position,
            new Size((double)width.Value.GetValueOrDefault(20m), (double)height.Value.GetValueOrDefault(20m)));
        RebuildFieldControl(field);
        // Every annotation sharing the state is redrawn, since renames, options and values live on
        // that state.
        foreach (var other in _annotations.OfType<FieldAnnotation>().Where(a => a.State == field.State))
            other.UpdateVisual();
        UpdateSelectionFrame();
        UpdateFormMode();
        MarkChanged();

        CheckBox Option(string key, bool value) =>
            dialog.Add(Loc.T(key), new CheckBox { IsChecked = value });
    }

    private async Task FinishCaptureAsync()
    {
        (_captureFrame.Parent as Canvas)?.Children.Remove(_captureFrame);
        var area = _captureArea;
        if (Tool == AnnotationTool.ZoomArea)
        {
            // Zooming runs before the size check, so even a tiny drag zooms.
            ZoomToArea(_capturePage, area);
            return;
        }
        // Drags under 4 points wide or tall are ignored.
        if (area.Width < 4 || area.Height < 4)
            return;

        if (Tool == AnnotationTool.Crop)
        {
            var page = _capturePage;
            // The rectangle is passed as fractions of the page; e.g. X = 150 on a 600-point-wide
            // page gives 0.25.
            CropRequested?.Invoke(this, (page, new Rect(
                area.X / _widthPoints[page], area.Y / _heightPoints[page],
                area.Width / _widthPoints[page], area.Height / _heightPoints[page])));
            return;
        }
        if (Tool == AnnotationTool.SignArea)
        {
            var page = _capturePage;
            // Signing also receives the area's size in points alongside the fractions.
            SignAreaRequested?.Invoke(this, (page, new Rect(
                area.X / _widthPoints[page], area.Y / _heightPoints[page],
                area.Width / _widthPoints[page], area.Height / _heightPoints[page]), area.Size));
            return;
        }
        // Copying the image needs the document's copy right.
        if (RefusedBy(PdfRights.Copy))
            return;

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        var bitmap = RenderArea(_capturePage, area);
        if (clipboard == null || bitmap == null)
        {
            Message?.Invoke(this, Loc.T("Msg.CaptureFailed"));
            return;
        }
        await clipboard.SetBitmapAsync(bitmap);
        Message?.Invoke(this, Loc.F("Msg.Captured", bitmap.PixelSize.Width, bitmap.PixelSize.Height));
    }

    private async Task LoadFileLinksAsync(int page)
    {
        // The per-page cache array is created on first use.
        _fileLinks ??= new List<FileLink>[PageCount];
        if (_fileLinks[page] != null)
            return;
        // An empty list is stored before the await, so a second call for the same page returns
        // early; if reading fails, that empty list stays and the page is not read again.
        _fileLinks[page] = new List<FileLink>();

        List<PdfLink> links;
        try
        {
            links = await Task.Run(() => ReadFileLinks(page));
        }
        catch
        {
            return;
        }
        // The view may have been disposed while links were read off the UI thread.
        if (_disposed)
            return;

        foreach (var link in links)
        {
            // A transparent hand-cursor target under the other overlay content, with a tooltip
            // describing the link.
            var target = new Border
            {
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                ZIndex = -1,
            };
            ToolTip.SetTip(target, Describe(link.Uri, link.TargetPage));
            _fileLinks[page].Add(new FileLink(link, target));
            _overlays[page].Children.Add(target);
        }
        // Targets are positioned and their hit testing updated only after all have been added.
        PlaceFileLinks(page);
        UpdateLinkHitTesting();
    }
}
