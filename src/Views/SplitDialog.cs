/*
 * Asks how many pages each output file should hold when a document of pageCount pages is split.
 * The chosen number comes back through PagesPerFile once the dialog closes. A numeric box limited
 * to 1..pageCount drives a summary line that recounts the resulting files on every change. Split
 * stores the value and closes. Cancel or closing the window leaves PagesPerFile at 0, so 0 means
 * nothing was chosen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using PdfApp.Localization;

namespace PdfApp.Views;

sealed class SplitDialog : Window
{
    public int PagesPerFile { get; private set; }

    public SplitDialog(int pageCount, FlowDirection flowDirection)
    {
        Title = Loc.T("Split.Title");
        Width = 340;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        FontSize = 12;
        FlowDirection = flowDirection;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Max(1, pageCount) keeps the range valid (1..1) even for a document with no pages.
        var count = new NumericUpDown
        {
            Minimum = 1,
            Maximum = System.Math.Max(1, pageCount),
            Value = 1,
            Increment = 1,
            FormatString = "0",
            Width = 110,
            Height = 26,
            MinHeight = 26,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var summary = new TextBlock { FontSize = 11.5, Opacity = 0.75, TextWrapping = TextWrapping.Wrap };
        void UpdateSummary()
        {
            // Value is null when the box is cleared, so 1 is used instead, which also prevents a
            // division by zero below.
            int n = (int)(count.Value ?? 1);
            // The file count rounds up: 10 pages at 3 per file gives (10 + 3 - 1) / 3 = 4 files,
            // the last holding one page.
            summary.Text = Loc.F("Split.Summary", (pageCount + n - 1) / n, pageCount);
        }
        count.ValueChanged += (_, _) => UpdateSummary();
        UpdateSummary();

        var split = Button(Loc.T("Cmd.Split"));
        split.Classes.Add("accent");
        // Enter triggers Split and Escape triggers Cancel.
        split.IsDefault = true;
        split.Click += (_, _) =>
        {
            // The cast drops any fraction, and Max keeps the result at least 1 even when the box
            // was cleared.
            PagesPerFile = System.Math.Max(1, (int)(count.Value ?? 1));
            Close();
        };
        var cancel = Button(Loc.T("Dlg.Cancel"));
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close();

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0),
        };
        buttons.Children.Add(split);
        buttons.Children.Add(cancel);

        var panel = new StackPanel { Margin = new Thickness(16, 14), Spacing = 6 };
        panel.Children.Add(new TextBlock { Text = Loc.T("Split.PagesPerFile"), FontWeight = FontWeight.SemiBold });
        panel.Children.Add(count);
        panel.Children.Add(summary);
        panel.Children.Add(buttons);
        Content = panel;
    }

    /// <summary>
    /// Gives both dialog buttons the same size, padding and centred content.
    /// </summary>
    static Button Button(string text) => new()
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
