/*
 * Builds a modal window with a two-column grid of labelled controls, a hidden problem line and
 * OK/Cancel buttons. Callers build controls with the static factories, add them as rows with Add,
 * AddCheck or AddNote, and keep the returned controls. They can set Validate, then await ShowAsync
 * and read those controls afterwards. OK runs Validate first: a message keeps the window open and
 * shows that message, while null marks the dialog accepted and closes it. Any other way of closing
 * leaves ShowAsync returning false.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using PdfApp.Localization;

namespace PdfApp.Views;

/// <summary>A small modal with labelled fields.</summary>
internal sealed class FormDialog : Window
{
    /// <summary>
    /// Column 0 sizes to the widest label and column 1 takes the remaining width. Each Add or
    /// AddNote call appends one Auto-height row.
    /// </summary>
    private readonly Grid _fields = new()
    {
        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
        RowSpacing = 8,
        ColumnSpacing = 12,
    };

    private readonly StackPanel _panel = new() { Margin = new Thickness(16, 14), Spacing = 10 };
    /// <summary>
    /// Only a passing OK click sets this. Cancel, Escape or the title-bar close button leave it
    /// false.
    /// </summary>
    private bool _accepted;

    /// <summary>
    /// Should return null when the inputs are acceptable, or the text to show under the fields.
    /// When it is unset, OK always accepts.
    /// </summary>
    public Func<string?>? Validate { get; set; }

    public FormDialog(string title, string okText, FlowDirection flowDirection, double width = 400)
    {
        Title = title;
        Width = width;
        // The width stays fixed and the height follows the content, so each added row makes the
        // window taller.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        FontSize = 12;
        FlowDirection = flowDirection;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Stays hidden until a validation failure. A later failure replaces its text.
        var problem = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C)),
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap,
        };

        var ok = DialogButton(okText);
        ok.Classes.Add("accent");
        // IsDefault lets Enter trigger OK, so pressing Enter also goes through Validate.
        ok.IsDefault = true;
        ok.Click += (_, _) =>
        {
            var message = Validate?.Invoke();
            if (message != null)
            {
                problem.Text = message;
                problem.IsVisible = true;
                return;
            }

            // Set before Close so that ShowAsync reads true once ShowDialog completes.
            _accepted = true;
            Close();
        };

        var cancel = DialogButton(Loc.T("Dlg.Cancel"));
        // IsCancel makes Escape click this button, which closes without accepting.
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close();

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 4, 0, 0),
        };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);

        _panel.Children.Add(_fields);
        _panel.Children.Add(problem);
        _panel.Children.Add(buttons);
        Content = _panel;
    }

    /// <summary>Shows the dialog and resolves true when accepted.</summary>
    public async Task<bool> ShowAsync(Window owner)
    {
        // ShowDialog completes when the window closes by any path, so _accepted already holds the
        // outcome here.
        await ShowDialog(owner);
        return _accepted;
    }

    /// <summary>Adds a labelled row. Returns the control so the caller can read it.</summary>
    public T Add<T>(string label, T control) where T : Control
    {
        // The new row's index is the count before adding. For example, with two rows present, the
        // third field goes in row 2.
        var row = _fields.RowDefinitions.Count;
        _fields.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(text, row);
        Grid.SetRow(control, row);
        // The label keeps the default column 0, and the control goes beside it in column 1.
        Grid.SetColumn(control, 1);
        _fields.Children.Add(text);
        _fields.Children.Add(control);
        return control;
    }

    /// <summary>Adds a check box row under the fields' column. Returns it so the caller can read it.</summary>
    public CheckBox AddCheck(string text, bool value) =>
        Add(string.Empty, new CheckBox { Content = text, IsChecked = value, FontSize = 12 });

    /// <summary>A helper line under the fields.</summary>
    public void AddNote(string text)
    {
        // Spanning both columns lets long note text wrap across the full dialog width.
        var row = _fields.RowDefinitions.Count;
        _fields.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var note = new TextBlock { Text = text, Opacity = 0.75, TextWrapping = TextWrapping.Wrap, FontSize = 11.5 };
        Grid.SetRow(note, row);
        Grid.SetColumnSpan(note, 2);
        _fields.Children.Add(note);
    }

    /// <summary>
    /// NumericUpDown works in decimal, so the doubles are cast. A NaN or out-of-range double makes
    /// the cast throw. The default format "0" shows whole numbers, so pass something like "0.0"
    /// together with an increment of 0.1 for tenths.
    /// </summary>
    public static NumericUpDown Number(double value, double minimum, double maximum,
        double increment = 1, string format = "0") => new()
    {
        Value = (decimal)value,
        Minimum = (decimal)minimum,
        Maximum = (decimal)maximum,
        Increment = (decimal)increment,
        FormatString = format,
        Width = 120,
        Height = 26,
        MinHeight = 26,
        FontSize = 12,
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    public static TextBox Text(string value = "", string? placeholder = null) => new()
    {
        Text = value,
        PlaceholderText = placeholder,
        MinHeight = 26,
        FontSize = 12,
    };

    /// <summary>
    /// Items are added in the given order, so the selected index refers to that order. An empty
    /// sequence gives a combo with no items.
    /// </summary>
    public static ComboBox Choice(IEnumerable<string> labels, int selected = 0)
    {
        var combo = new ComboBox { MinHeight = 26, FontSize = 12, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        foreach (var label in labels)
            combo.Items.Add(new ComboBoxItem { Content = label });
        combo.SelectedIndex = selected;
        return combo;
    }

    /// <summary>The "whole document / selected pages" choice for page tools.</summary>
    public static ComboBox Scope(string selectedPages, bool selectionFirst) => Choice(
        new[] { Loc.T("Org.AllPages"), Loc.F("Org.SelectedPages", selectedPages) },
        selectionFirst ? 1 : 0);

    /// <summary>A row of swatches over AnnotationColors.Palette; the chosen colour is kept in Tag.</summary>
    public static WrapPanel Colors(Color selected)
    {
        // Tag starts as the given colour even if no palette entry matches it, in which case no
        // swatch is checked. Each click overwrites Tag, so callers read panel.Tag after the dialog
        // closes.
        var panel = new WrapPanel { Tag = selected };
        var swatches = new List<ToggleButton>();
        foreach (var color in AnnotationColors.Palette)
        {
            var swatch = new ToggleButton
            {
                Width = 22,
                Height = 22,
                MinWidth = 0,
                MinHeight = 0,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 4, 4),
                Background = new SolidColorBrush(color),
                BorderBrush = new SolidColorBrush(Color.Parse("#60000000")),
                BorderThickness = new Thickness(1),
                IsChecked = color == selected,
            };
            // A checked ToggleButton turns its own background mid-grey; keep the swatch colour.
            swatch.Resources["ToggleButtonBackgroundChecked"] = swatch.Background;
            // Hovering over the checked swatch would otherwise show the theme's hover colour
            // instead of the swatch colour.
            swatch.Resources["ToggleButtonBackgroundCheckedPointerOver"] = swatch.Background;
            // A black border marks the checked swatch, together with the thicker border set below.
            swatch.Resources["ToggleButtonBorderBrushChecked"] = Brushes.Black;
            swatch.Click += (_, _) =>
            {
                // Exclusivity is enforced by hand: every other swatch is unchecked and the clicked
                // one is checked again. Clicking the already chosen swatch toggles it off first,
                // and this loop re-checks it.
                foreach (var other in swatches)
                {
                    other.IsChecked = other == swatch;
                    other.BorderThickness = new Thickness(other == swatch ? 2.5 : 1);
                }

                panel.Tag = color;
            };
            // Applies the same 2.5 versus 1 border rule as the click handler, so the initial state
            // matches a clicked state.
            swatch.BorderThickness = new Thickness(color == selected ? 2.5 : 1);
            swatches.Add(swatch);
            panel.Children.Add(swatch);
        }

        return panel;
    }

    public static Button DialogButton(string text) => new()
    {
        Content = text,
        FontSize = 12,
        MinWidth = 72,
        MinHeight = 26,
        Padding = new Thickness(12, 3),
        HorizontalContentAlignment = HorizontalAlignment.Center,
        VerticalContentAlignment = VerticalAlignment.Center,
    };
}
