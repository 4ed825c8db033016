/*
 * Draws page stamps as bitmaps and keeps a short list of user-made stamps in settings. A
 * ready-made kind takes its text from the string table under "Stamp." plus the kind name, and its
 * colour from ColorOf. A custom stamp picks one of CustomColors by index. Render lays out a
 * bordered control off-screen and rasterizes it at four times the 96 DPI base. Custom stamps are
 * stored as one settings string, newest first, capped at MaxCustom entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PdfApp.Localization;

namespace PdfApp.Views;

// Page stamps: a bordered legend in the kind's own colour, or custom text in
// one of three colours.
static class Stamps
{
    // A user's own stamp: its text, the index of its colour and whether it is dated
    public sealed record Custom(string Text, int Color, bool Date);

    /// <summary>
    /// Indexed by Custom.Color, and LoadCustom drops any stored index outside 0..2.
    /// </summary>
    public static readonly Color[] CustomColors =
    [
        Color.FromRgb(22, 122, 58),   // green
        Color.FromRgb(30, 86, 170),   // blue
        Color.FromRgb(196, 36, 28),   // red
    ];

    const int Scale = 4;    // supersampling for a crisp border and edges

    public static string Key(StampKind kind) => "Stamp." + kind;

    public static (Bitmap Image, string Label) Render(StampKind kind)
    {
        // The second tuple item keeps the translated label as written, with no upper-casing.
        string label = Loc.T(Key(kind));
        // Left-to-right labels are upper-cased with the current culture, while right-to-left
        // labels go through unchanged.
        return (Render(Loc.IsRightToLeft ? label : label.ToUpper(CultureInfo.CurrentCulture),
                       ColorOf(kind), withDate: true), label);
    }

    // `withDate` adds the current date and time under the label
    public static Bitmap Render(string label, Color color, bool withDate)
    {
        var brush = new SolidColorBrush(color);
        var stack = new StackPanel { Spacing = 1, HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 17,
            FontWeight = FontWeight.Bold,
            Foreground = brush,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 360,
            TextWrapping = TextWrapping.Wrap,
        });
        if (withDate)
            stack.Children.Add(new TextBlock
            {
                Text = System.DateTime.Now.ToString("yyyy-MM-dd  HH:mm", CultureInfo.InvariantCulture),
                FontSize = 8.5,
                Foreground = brush,
                HorizontalAlignment = HorizontalAlignment.Center,
            });

        // The fill uses the stamp colour at alpha 22 of 255, so the text sits on a faint tint of
        // its own colour.
        var box = new Border
        {
            BorderBrush = brush,
            BorderThickness = new Thickness(2.2),
            CornerRadius = new CornerRadius(5),
            Background = new SolidColorBrush(Color.FromArgb(22, color.R, color.G, color.B)),
            Padding = new Thickness(12, 4, 12, 5),
            MinWidth = 110,
            Child = stack,
            FlowDirection = Loc.FlowDirection,
        };
        TextOptions.SetTextRenderingMode(box, TextRenderingMode.Antialias);
        RenderOptions.SetEdgeMode(box, EdgeMode.Antialias);

        // Measuring against unbounded space and arranging at the desired size lays the control out
        // without any window, so it can be drawn on its own.
        box.Measure(Size.Infinity);
        var size = box.DesiredSize;
        box.Arrange(new Rect(size));

        // A 100×30 box becomes a 400×120 pixel bitmap at 384 DPI, the same logical size with four
        // times the detail. Max(1, …) stops an empty layout from producing a zero-size bitmap.
        var bitmap = new RenderTargetBitmap(
            new PixelSize(System.Math.Max(1, (int)System.Math.Ceiling(size.Width * Scale)),
                          System.Math.Max(1, (int)System.Math.Ceiling(size.Height * Scale))),
            new Vector(96 * Scale, 96 * Scale));
        bitmap.Render(box);
        return bitmap;
    }

    // The user's own labels, remembered across sessions (most recent first)
    public static List<Custom> LoadCustom()
    {
        var items = new List<Custom>();
        string raw = Settings.Get("customstamps") ?? "";
        foreach (string entry in raw.Split(';', System.StringSplitOptions.RemoveEmptyEntries))
        {
            // Each entry reads colour|dated|text, with the text URI-escaped so a ';' or '|' inside
            // it cannot break the split. Entries with the wrong field count, a bad or out-of-range
            // colour, or empty text are skipped.
            var parts = entry.Split('|');
            if (parts.Length == 3
                && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int color)
                && color >= 0 && color < CustomColors.Length)
            {
                string text = System.Uri.UnescapeDataString(parts[2]);
                if (text.Length > 0)
                    items.Add(new Custom(text, color, parts[1] == "1"));
            }
        }
        // The cap also applies to a hand-edited setting holding more entries.
        return items.Take(MaxCustom).ToList();
    }

    public static void RememberCustom(Custom stamp)
    {
        // Record equality compares text, colour and date, so reusing a stamp moves it to the front
        // rather than duplicating it. With six already saved, the oldest drops off.
        var items = new[] { stamp }.Concat(LoadCustom().Where(c => c != stamp)).Take(MaxCustom);
        Settings.Set("customstamps", string.Join(";", items.Select(c =>
            string.Create(CultureInfo.InvariantCulture, $"{c.Color}|{(c.Date ? 1 : 0)}|{Uri.EscapeDataString(c.Text)}"))));
    }

    /// <summary>
    /// An empty string makes LoadCustom return an empty list.
    /// </summary>
    public static void ClearCustom() => Settings.Set("customstamps", "");

    const int MaxCustom = 6;

    // The palette of the ready made stamps
    static Color ColorOf(StampKind kind) => kind switch
    {
        StampKind.Approved or StampKind.Received or StampKind.Paid
            or StampKind.Completed or StampKind.Final
            => Color.FromRgb(22, 122, 58),
        StampKind.Draft or StampKind.ForComment => Color.FromRgb(30, 86, 170),
        _ => Color.FromRgb(196, 36, 28),
    };
}
