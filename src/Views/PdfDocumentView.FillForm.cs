/*
 * Reads the file's form fields off the UI thread and turns every widget of each non-button field
 * into an overlay control. A read failure leaves the view without file fields. Each field name
 * gets a single FieldState, so a later duplicate and its widgets are skipped.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using PdfApp.Localization;

namespace PdfApp.Views;

public sealed partial class PdfDocumentView
{
    /// <summary>
    /// True when either the file brought fields or field annotations were added.
    /// </summary>
    public bool HasForm => _fileFieldControls.Count > 0 || _annotations.OfType<FieldAnnotation>().Any();

    public bool FormChanged => _formDirty;

    private async Task LoadFormAsync()
    {
        List<FormField> fields;
        try
        {
            // The bytes are taken into a local before the background read.
            var bytes = _fileBytes;
            fields = await Task.Run(() => FormFields.Read(bytes));
        }
        catch { return; }
        if (_disposed || fields.Count == 0) return;
        DrawFieldsForScreenAsync();

        var created = new List<FieldControl>();
        foreach (var field in fields.Where(f => f.Kind != FieldKind.Button))
        {
            var value = Normalized(field.Kind, field.Value);
            var state = new FieldState { Field = field, Value = value, Original = value, InFile = true };
            if (!_fieldStates.TryAdd(field.Name, state)) continue;
            foreach (var widget in field.Widgets)
            {
                var control = BuildFieldControl(state, widget.OnState,
                    widget.Border, widget.Background, widget.HasAppearance);
                control.Widget = widget;
                // A negative ZIndex keeps field controls behind other overlay children.
                control.Visual.ZIndex = -1;
                created.Add(control);
            }
        }
        // Controls are added in reading order. Rounding Y to 3 decimals lets widgets on one line
        // sort by X.
        foreach (var control in created.OrderBy(c => c.Widget.Page)
                     .ThenBy(c => Math.Round(c.Widget.Area.Y, 3)).ThenBy(c => c.Widget.Area.X))
        {
            _fileFieldControls.Add(control);
            _overlays[control.Widget.Page].Children.Add(control.Visual);
        }
        foreach (var page in created.Select(c => c.Widget.Page).Distinct())
            PlaceFormFields(page);
        UpdateFormMode();
        if (_fileFieldControls.Count > 0)
            Message?.Invoke(this, Loc.T("Form.Found"));
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
