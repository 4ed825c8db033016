/*
 * Holds the main window's static lookup tables for dialogs and settings, a few event handlers, and
 * small builders that turn localization keys (through Loc.T) into labels, sections, buttons and
 * radio options. The signature appearance flags are static, so every MainWindow instance shares
 * them for the life of the process. Both AddGridRow overloads append an Auto row at the grid's
 * current row count, so rows appear in the order the calls are made. The zoom slider handler works
 * in percent while the document view's Zoom is a factor, which is why it divides by 100.
 */
namespace PdfApp.Views;

using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PdfApp.Localization;

public partial class MainWindow : Window
{
    /// <summary>
    /// Lowercase wildcard patterns, one per picture extension.
    /// </summary>
    private static readonly string[] PicturePatterns = { "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.gif", "*.webp" };
    /// <summary>
    /// Resolution choices in ascending order.
    /// </summary>
    private static readonly int[] ExportDpis = { 72, 96, 150, 200, 300, 600 };

    /// <summary>Keyboard shortcuts grouped by section (key, action key).</summary>
    private static readonly (string Group, (string Key, string Action)[] Items)[] Shortcuts =
    {
        ("Keys.File", new[]
        {
            ("Ctrl+O", "Keys.Open"), ("Ctrl+W", "Keys.Close"), ("Ctrl+S", "Keys.Save"),
            ("Ctrl+Shift+S", "Keys.SaveAs"), ("Ctrl+P", "Keys.Print"),
        }),
        ("Keys.Edit", new[]
        {
            ("Ctrl+Z", "Keys.Undo"), ("Ctrl+C", "Keys.Copy"), ("Ctrl+V", "Keys.Paste"),
            ("Delete", "Keys.Delete"), ("← → ↑ ↓", "Keys.Nudge"), ("Enter", "Keys.FinishShape"),
            ("Esc", "Keys.Escape"),
        }),
        ("Keys.FindGroup", new[]
        {
            ("Ctrl+B", "Keys.AddBookmark"), ("Ctrl+F", "Keys.Find"),
            ("F3", "Keys.FindNext"), ("Shift+F3", "Keys.FindPrevious"),
        }),
        ("Keys.ViewGroup", new[]
        {
            ("Ctrl++", "Keys.ZoomIn"), ("Ctrl+-", "Keys.ZoomOut"), ("Ctrl+0", "Keys.ActualSize"),
            ("Ctrl+{wheel}", "Keys.WheelZoom"), ("F11", "Keys.FullScreen"),
            ("Alt+←", "Keys.Back"), ("Alt+→", "Keys.Forward"), ("↓ / ↑", "Keys.AutoScrollSpeed"),
        }),
    };

    /// <summary>Paper sizes in millimetres, portrait orientation.</summary>
    private static readonly (string Key, double W, double H)[] PaperSizes =
    {
        ("A3", 297, 420), ("A4", 210, 297), ("A5", 148, 210),
        ("Letter", 215.9, 279.4), ("Legal", 215.9, 355.6),
    };

    /// <summary>
    /// Order is the top row from left to right, then the bottom row from left to right.
    /// </summary>
    private static readonly MarkPosition[] Positions =
    {
        MarkPosition.TopLeft, MarkPosition.TopCenter, MarkPosition.TopRight,
        MarkPosition.BottomLeft, MarkPosition.BottomCenter, MarkPosition.BottomRight,
    };

    /// <summary>
    /// Two named fit modes, followed by numeric strings in ascending order.
    /// </summary>
    private static readonly string[] ZoomChoices = { "width", "page", "0.75", "1", "1.25", "1.5", "2" };
    private static readonly PageLayout[] LayoutChoices =
    {
        PageLayout.Continuous, PageLayout.SinglePage, PageLayout.TwoPagesContinuous, PageLayout.TwoPages,
    };
    private static readonly AnnotationTool[] ToolChoices = { AnnotationTool.Pan, AnnotationTool.SelectText };
    /// <summary>
    /// Defaults for the signature appearance; being static, a change made in one window carries
    /// over to later ones.
    /// </summary>
    private static SignatureLook _signLook = SignatureLook.NameAndDetails;
    private static bool _signFrame = true;
    private static bool _signLogo = true;

    private void FocusFindBox()
    {
        // Selecting all after focusing means the next keystroke replaces the previous search text
        // instead of appending to it.
        FindBox.Focus();
        FindBox.SelectAll();
    }

    private static int UnitIndex(string unit, ref LengthUnits layout)
    {
        // IndexOf returns -1 for a unit that is not in the list, and the clamp turns that into 0,
        // so the first unit is preselected.
        return Math.Max(0, layout.Units.IndexOf(unit));
    }

    private static (NumericUpDown, ComboBox) LengthRow(
        FormDialog form,
        string label,
        double value,
        double maximum,
        string unit,
        ref LengthUnits layout
    )
    {
        // The number box and the unit choice sit side by side under a single label, and both are
        // returned so the caller can read the value together with its unit.
        var box = FormDialog.Number(value, 0.001, maximum, 1, "0.###");
        ComboBox choice = FormDialog.Choice(layout.Units, UnitIndex(unit, ref layout));
        choice.Width = 90;
        choice.HorizontalAlignment = HorizontalAlignment.Left;
        StackPanel panel = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        panel.Children.Add(box);
        panel.Children.Add(choice);
        form.Add<StackPanel>(label, panel);
        return (box, choice);
    }

    internal static Button ActionButton(string key, Action action)
    {
        // A MinWidth of zero lets the button shrink to its text. The click handler ignores sender
        // and args and just runs the action.
        var button = FormDialog.DialogButton(Loc.T(key));
        button.MinWidth = 0.0;
        button.Click += delegate { action(); };
        return button;
    }

    private static void AddGridRow(Control left, Control? right, ref RowLayout layout)
    {
        // The row count before the new row is added becomes the new row's index, so each call
        // lands directly below the previous one.
        int row = layout.Grid.RowDefinitions.Count;
        layout.Grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        Grid.SetRow(left, row);
        layout.Grid.Children.Add(left);
        if (right == null)
        {
            // With no right-hand control, the left one spans both columns.
            Grid.SetColumnSpan(left, 2);
            return;
        }
        Grid.SetRow(right, row);
        Grid.SetColumn(right, 1);
        layout.Grid.Children.Add(right);
    }

    internal static double PointsFromMm(NumericUpDown box)
    {
        // An empty box counts as 0 and gives 0 points. Otherwise the decimal value is converted to
        // double and scaled by PointsPerMm.
        return (double)box.Value.GetValueOrDefault() * PointsPerMm;
    }

    private async void OnSaveCopyClick(object? sender, RoutedEventArgs e)
    {
        // Only a PDF document view can be saved as a copy. Any other view makes the click do
        // nothing.
        if (CurrentView is PdfDocumentView v)
            await SaveCopyAsync(v, null);
    }

    private static void AddFolder(string name, string path, ref DictionaryLists folders)
    {
        // Blank and nonexistent paths are skipped. Duplicates are caught by their full path, so
        // two spellings of one folder are added once, under the path given first.
        if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path) && folders.Seen.Add(Path.GetFullPath(path)))
            folders.Found.Add((name, path));
    }

    internal static TextBlock FieldLabel(string key, double indent = 0.0)
    {
        return new TextBlock
        {
            Text = Loc.T(key),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(indent, 0.0, 0.0, 0.0),
        };
    }

    internal static Border DialogSection(string titleKey, Control content)
    {
        // Puts a semibold title above the content, inside a rounded border drawn in
        // half-transparent grey (alpha 80).
        StackPanel stackPanel = new() { Spacing = 9 };
        stackPanel.Children.Add(new TextBlock { Text = Loc.T(titleKey), FontWeight = FontWeight.SemiBold });
        stackPanel.Children.Add(content);
        return new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromArgb(80, 128, 128, 128), 1.0),
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(5.0),
            Padding = new Thickness(12.0, 9.0, 12.0, 12.0),
            Child = stackPanel,
        };
    }

    internal static Grid TwoColumnGrid()
    {
        // The label column sizes to its widest label and the control column takes the remaining
        // width, which matches the column use in AddGridRow.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowSpacing = 7,
            ColumnSpacing = 12,
        };
    }

    internal static void AddGridRow(Grid grid, Control? label, Control control, bool wide = false)
    {
        int row = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        if (label != null)
        {
            // The label keeps the default column 0.
            Grid.SetRow(label, row);
            grid.Children.Add(label);
        }
        Grid.SetRow(control, row);
        // A wide control starts in column 0 and spans both columns, so it shares that space with
        // any label passed in.
        Grid.SetColumn(control, wide ? 0 : 1);
        if (wide)
            Grid.SetColumnSpan(control, 2);
        grid.Children.Add(control);
    }

    internal static RadioButton DigitalIdOption(string key)
    {
        // The fixed GroupName makes every option built here part of one mutually exclusive group,
        // even across different panels.
        return new RadioButton
        {
            GroupName = "SignDigitalId",
            Content = Loc.T(key),
            FontSize = 12.0,
            MinHeight = 26.0,
            Padding = new Thickness(6.0, 0.0, 0.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
    }

    internal static TextBlock SideNote(string key)
    {
        return new TextBlock
        {
            Text = Loc.T(key),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.75,
            FontSize = 11.5,
        };
    }

    internal static string GroupHex(string hex)
    {
        // (Length + 3) / 4 rounds up, so the last group may be shorter: "ABCDEF" gives "ABCD EF",
        // and an empty string gives "".
        return string.Join(
            " ",
            from i in Enumerable.Range(0, (hex.Length + 3) / 4)
            select hex.Substring(i * 4, Math.Min(4, hex.Length - i * 4))
        );
    }

    private static void AddLine(
        string text,
        double factor,
        IBrush? brush,
        FontWeight weight,
        ref SignatureLines target
    )
    {
        // The font size is relative to the target's base size, e.g. a base of 12 with a factor of
        // 0.75 gives 9.
        target.Lines.Children.Add(
            new TextBlock
            {
                Text = text,
                FontSize = target.FontSize * factor,
                Foreground = brush,
                FontWeight = weight,
                TextWrapping = TextWrapping.Wrap,
            }
        );
    }

    internal static string Invariant(double value)
    {
        // Always uses a dot and at most three decimals without trailing zeros: 2.5 gives "2.5" and
        // 1.23456 gives "1.235".
        return value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void OnZoomSliderChanged(object? _, RangeBaseValueChangedEventArgs e)
    {
        // The flag stops a programmatic slider update from feeding back into the view. The 0.004
        // tolerance ignores tiny moves: a slider value of 150 against a zoom of 1.5 differs by 0,
        // so SetZoom is not called.
        if (!_settingZoomSlider && CurrentView is PdfDocumentView v && Math.Abs(e.NewValue / 100.0 - v.Zoom) > 0.004)
            v.SetZoom(e.NewValue / 100.0);
    }

    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // The reader is disposed only when running on Windows.
        if (OperatingSystem.IsWindows())
            _reader?.Dispose();
    }
}
