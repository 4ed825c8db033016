/*
 * Paints a signature's page mark into a bitmap and builds the start page shown when no document
 * tab is open. RenderSignature lays out the name, the details or both in an untethered control
 * tree, sizes the text through the SignatureParts helpers and FitSize, then measures, arranges and
 * renders that tree itself. FitSize and WidestWord measure trial text blocks, and Exact turns off
 * layout rounding so those measurements match the final render. On the start page, BuildStartPage
 * creates _startRecentList before FillStartRecent fills it, and _startFilter keeps the search text
 * across rebuilds.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.VisualTree;
using PdfApp.Localization;
namespace PdfApp.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The state shared by the pieces that lay out a signature's text.
    /// </summary>
    private sealed partial class SignatureParts
    {
        public string Name;
        public SolidColorBrush Ink;
        public SolidColorBrush Teal;
        /// <summary>
        /// Space left for text after the one-unit outer margin, the frame and the padding on each
        /// side, never below 4 by 4.
        /// </summary>
        public Size Room;
        /// <summary>
        /// The date line first, then a reason line and a place line only when those strings are
        /// non-empty.
        /// </summary>
        public List<string> Facts;
        /// <summary>
        /// The signed-by phrase and every fact joined by single spaces.
        /// </summary>
        public string DetailWords;
    }

    /// <summary>
    /// Paints the signature's page mark: the signer's name, the details, or both,
    /// inside an optional frame and beside an optional logo.
    /// </summary>
    private static RenderTargetBitmap RenderSignature(string name, string reason, string place, SignatureLook look, bool frame, bool logo, Size points, double scale)
    {
        var parts = new SignatureParts { Name = name };
        // Sizes are clamped so a tiny or huge request still gives a drawable mark, at least 24 by
        // 12 and at most 2000 per side.
        double width = Math.Clamp(points.Width, 24, 2000);
        double height = Math.Clamp(points.Height, 12, 2000);
        parts.Ink = new SolidColorBrush(Color.FromRgb(17, 24, 28), 1);
        Color teal = Color.FromRgb(15, 118, 110);
        parts.Teal = new SolidColorBrush(teal, 1);
        double border = frame ? 0.75 : 0;
        // Padding scales with the shorter side, clamped to 1..5. For 200 by 60 it is 60/14 ≈ 4.29,
        // so with a frame the room is 200−2−1.5−8.57 ≈ 187.9 by 60−2−1.5−8.57 ≈ 47.9.
        double padding = Math.Clamp(Math.Min(width, height) / 14, 1, 5);
        parts.Room = new Size(Math.Max(4, width - 2 - 2 * border - 2 * padding), Math.Max(4, height - 2 - 2 * border - 2 * padding));
        string date = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm zzz", CultureInfo.InvariantCulture);

        // The Unicode isolate marks around the date keep it left-to-right inside right-to-left
        // text.
        parts.Facts = new List<string> { Loc.F("Sig.ApDate", "\u2066" + date + "\u2069") };
        if (reason.Length > 0)
        {
            parts.Facts.Add(Loc.F("Sig.ApReason", reason));
        }
        if (place.Length > 0)
        {
            parts.Facts.Add(Loc.F("Sig.ApPlace", place));
        }
        parts.DetailWords = Loc.F("Sig.ApSignedByName", parts.Name) + " " + string.Join(" ", parts.Facts);

        Control content;
        if (look == SignatureLook.NameOnly)
        {
            content = parts.NameText(TextAlignment.Center)(parts.NameSize(parts.Room));
        }
        else if (look == SignatureLook.DetailsOnly)
        {
            content = parts.DetailsText(true)(parts.DetailsSize(parts.Room, true));
        }
        else
        {
            // Name and details sit side by side when the room is at least 1.3 times as wide as it
            // is tall, and stacked otherwise. The 187.9 by 47.9 room above is side by side, with a
            // gap of 5.79 and a length of about 182.1.
            bool beside = parts.Room.Width >= parts.Room.Height * 1.3;
            double gap = beside ? padding + 1.5 : padding * 0.5;
            double length = (beside ? parts.Room.Width : parts.Room.Height) - gap;
            // These are fallbacks used only if no share in the loop scores above −1.
            double split = Math.Floor(length * 0.45);
            double nameSize = 2;
            double detailsSize = 2;
            double best = -1;
            // Tries seven name shares: 0.32 to 0.62 side by side, or 0.24 to 0.54 stacked, in
            // steps of 0.05.
            for (double share = beside ? 0.32 : 0.24; share <= (beside ? 0.625 : 0.565); share += 0.05)
            {
                double extent = Math.Floor(length * share);
                double nameFit = parts.NameSize(parts.Slot(extent, beside));
                double detailsFit = parts.DetailsSize(parts.Slot(length - extent, beside), false);
                // The score favours the smaller of the two fits, allowing the name to be 1.5 times
                // the details size, and breaks ties by total size. For example, nameFit 12 and
                // detailsFit 6 give min(8, 6) + 18/1000 = 6.018.
                double score = Math.Min(nameFit / 1.5, detailsFit) + (nameFit + detailsFit) / 1000;
                if (score > best)
                {
                    best = score;
                    split = extent;
                    // Caps each size against the other, so the name is at most 2.2 times the
                    // details and the details are never larger than the name.
                    nameSize = Math.Min(nameFit, detailsFit * 2.2);
                    detailsSize = Math.Min(detailsFit, nameFit);
                }
            }

            Grid grid;
            // The grid has three fixed tracks (name, gap, details), built as invariant-culture
            // strings so a comma decimal separator cannot break the definition text.
            if (!beside)
            {
                grid = new Grid();
                grid.RowDefinitions = new RowDefinitions($"{Invariant(split)},{Invariant(gap)},{Invariant(length - split)}");
            }
            else
            {
                grid = new Grid();
                grid.ColumnDefinitions = new ColumnDefinitions($"{Invariant(split)},{Invariant(gap)},{Invariant(length - split)}");
            }

            // The name block stays in the first row or column by default. Only the details block
            // is moved to the third track.
            Control nameBlock = parts.NameText(TextAlignment.Start)(nameSize);
            Control detailsBlock = parts.DetailsText(false)(detailsSize);
            if (beside)
            {
                Grid.SetColumn(detailsBlock, 2);
            }
            else
            {
                Grid.SetRow(detailsBlock, 2);
            }
            grid.Children.Add(nameBlock);
            grid.Children.Add(detailsBlock);
            content = grid;
        }

        var layers = new Panel();
        if (logo)
        {
            // The logo is sized to 92% of the inner height inside the frame. It is added before
            // the text, so it draws beneath it.
            layers.Children.Add(LeafMark((height - 2 - 2 * border) * 0.92, teal));
        }
        layers.Children.Add(new Border
        {
            Padding = new Thickness(padding),
            Child = content,
        });

        // The 1-unit margin on every side brings the border back up to the full clamped width and
        // height.
        var mark = new Border
        {
            Width = width - 2,
            Height = height - 2,
            Margin = new Thickness(1),
            Background = Brushes.White,
            BorderBrush = parts.Teal,
            BorderThickness = new Thickness(border),
            CornerRadius = new CornerRadius(2),
            ClipToBounds = true,
            Child = layers,
        };
        mark.FlowDirection = Loc.FlowDirection;
        // The tree is never attached to a window, so rounding, antialiasing, measure and arrange
        // are all set up here by hand before Render can draw anything.
        Exact(mark);
        TextOptions.SetTextRenderingMode(mark, TextRenderingMode.Antialias);
        RenderOptions.SetEdgeMode(mark, EdgeMode.Antialias);
        mark.Measure(new Size(width, height));
        mark.Arrange(new Rect(0, 0, width, height));

        // Pixel size is the point size times scale, rounded up, and the DPI is 96 times scale, so
        // each layout unit maps to scale pixels. For example, 200 by 60 at scale 2 gives 400 by
        // 120 pixels at 192 DPI.
        var bitmap = new RenderTargetBitmap(
            new PixelSize((int)Math.Ceiling(width * scale), (int)Math.Ceiling(height * scale)),
            new Vector(96 * scale, 96 * scale));
        bitmap.Render(mark);
        return bitmap;
    }

    /// <summary>
    /// The largest font size at which the control built by <paramref name="make"/>
    /// fits the space, capped so the widest word still fits the width, found by
    /// bisection and kept a little under the limit.
    /// </summary>
    private static double FitSize(Size space, double largest, Func<double, Control> make, string words)
    {
        // A size fits when the control, wrapped to the space's width with unlimited height, is no
        // taller than the space.
        bool Fits(double size)
        {
            Control control = Exact(make(size));
            control.Measure(new Size(space.Width, double.PositiveInfinity));
            return control.DesiredSize.Height <= space.Height;
        }

        // The widest word is measured at 10 and divided by 10 to get a width per point. A 50-wide
        // word gives 5, so a width of 100 caps the size at 100 × 0.98 / 5 = 19.6. Text with no
        // words returns 0 and leaves the cap off.
        double widestPerPoint = WidestWord(words, 10) / 10;
        if (widestPerPoint > 0)
        {
            largest = Math.Min(largest, space.Width * 0.98 / widestPerPoint);
        }
        double high = Math.Max(largest, 2);
        // If the cap itself fits, the search is skipped.
        if (Fits(high))
        {
            return high * 0.97;
        }
        double low = 2;
        // Nine halvings narrow the range between 2 and the cap by a factor of 512. low always
        // holds either 2 or a size that was seen to fit.
        for (int step = 0; step < 9; step++)
        {
            double middle = (low + high) / 2;
            if (Fits(middle))
            {
                low = middle;
            }
            else
            {
                high = middle;
            }
        }
        // The 3% trim leaves headroom against small differences when the text is finally laid out.
        // The result is never below 2.
        return Math.Max(2, low * 0.97);
    }

    /// <summary>
    /// Turns off layout rounding on the control and everything inside it.
    /// </summary>
    private static Control Exact(Control control)
    {
        // Walks the control and all its current visual descendants, so fractional sizes are kept
        // as measured rather than snapped to pixels.
        foreach (Visual visual in control.GetSelfAndVisualDescendants())
        {
            if (visual is Layoutable layoutable)
            {
                layoutable.UseLayoutRounding = false;
            }
        }
        return control;
    }

    private static double WidestWord(string text, double size)
    {
        double widest = 0;
        // Words are split on single spaces with empty entries dropped, and each is measured in
        // semibold. Empty text gives 0.
        foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var block = new TextBlock { Text = word, FontSize = size, FontWeight = FontWeight.SemiBold };
            block.Measure(Size.Infinity);
            widest = Math.Max(widest, block.DesiredSize.Width);
        }
        return widest;
    }

    private void SetUpStartPage()
    {
        // The page is rebuilt on every theme change because its brushes are looked up once and
        // assigned as values, so they would keep the old theme's colours. The backstage is rebuilt
        // only when it is showing.
        BuildStartPage();
        ActualThemeVariantChanged += (_, _) =>
        {
            BuildStartPage();
            if (Backstage.IsVisible)
            {
                BuildBackstage();
            }
        };
        DragDrop.SetAllowDrop(this, true);
        // Both handlers listen for direct and bubbling drag events at the window level.
        AddHandler(DragDrop.DragOverEvent, OnWindowDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnWindowDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private void UpdateStartPage()
    {
        bool empty = Tabs.Items.Count == 0;
        // Rebuilds only when the page is about to appear, so the recent list is fresh without
        // rebuilding on every call while it is already visible.
        if (empty && !StartPage.IsVisible)
        {
            BuildStartPage();
        }
        StartPage.IsVisible = empty;
        Tabs.IsVisible = !empty;
    }

    private void BuildStartPage()
    {
        // LastChildFill is off so the top-docked items stack from the top and the bottom-docked
        // links stay at the bottom, with empty space between them.
        var side = new DockPanel
        {
            Margin = new Thickness(18, 22, 18, 16),
            LastChildFill = false,
        };

        var brand = new StackPanel { Spacing = 10, Margin = new Thickness(4, 0, 4, 22) };
        using Stream logo = AssetLoader.Open(new Uri("avares://AwraqPDF/Assets/awraq-logo.png"));
        brand.Children.Add(new Image
        {
            Source = new Bitmap(logo),
            Width = 52,
            Height = 52,
            HorizontalAlignment = HorizontalAlignment.Left,
        });
        brand.Children.Add(new TextBlock { Text = Loc.T("App.Name"), FontSize = 19, FontWeight = FontWeight.SemiBold });
        DockPanel.SetDock(brand, Dock.Top);
        side.Children.Add(brand);

        Button open = StartButton("IconOpen", Loc.T("Start.Open"), true);
        ToolTip.SetTip(open, Loc.T("Tip.Open"));
        open.Click += OnOpenClick;
        Button blank = StartButton("IconBlank", Loc.T("Start.Blank"), false);
        blank.Click += OnCreateBlankClick;
        Button fromFiles = StartButton("IconCreateFromFiles", Loc.T("Start.FromFiles"), false);
        fromFiles.Click += OnCreateFromFilesClick;
        foreach (Button button in new[] { open, blank, fromFiles })
        {
            DockPanel.SetDock(button, Dock.Top);
            side.Children.Add(button);
        }

        var dropHint = new TextBlock
        {
            Text = Loc.T("Start.DropHint"),
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, 10, 4, 0),
            Foreground = this.Resource<IBrush>("RibbonMutedBrush"),
        };
        DockPanel.SetDock(dropHint, Dock.Top);
        side.Children.Add(dropHint);

        var links = new StackPanel { Spacing = 2 };
        Button settings = SideLink("IconSettings", Loc.T("Cmd.Settings"));
        settings.Click += OnSettingsClick;
        Button shortcuts = SideLink("IconShortcuts", Loc.T("Cmd.Shortcuts"));
        shortcuts.Click += OnShortcutsClick;
        Button about = SideLink("IconAbout", Loc.T("Cmd.About"));
        about.Click += OnAboutClick;
        links.Children.Add(settings);
        links.Children.Add(shortcuts);
        links.Children.Add(about);
        DockPanel.SetDock(links, Dock.Bottom);
        side.Children.Add(links);

        var sidebar = new Border
        {
            Width = 236,
            Background = this.Resource<IBrush>("RibbonStripBrush"),
            BorderBrush = this.Resource<IBrush>("RibbonBorderBrush"),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = side,
        };

        var main = new StackPanel
        {
            MaxWidth = 980,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        main.Children.Add(new TextBlock
        {
            Text = Loc.T("Start.Welcome"),
            FontSize = 26,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 20),
        });

        var tools = new UniformGrid { Columns = 4 };
        AddStartTool(tools, "IconCreateFromFiles", "Start.Combine", "Start.CombineTip", StartCombine);
        AddStartTool(tools, "IconSplit", "Start.Split", "Start.SplitTip", StartSplit);
        AddStartTool(tools, "IconReduceSize", "Start.Reduce", "Start.ReduceTip", StartReduce);
        AddStartTool(tools, "IconToImages", "Start.ToPictures", "Start.ToPicturesTip", StartToPictures);
        AddStartTool(tools, "IconToText", "Start.ToText", "Start.ToTextTip", StartToText);
        AddStartTool(tools, "IconLock", "Start.Password", "Start.PasswordTip", StartPassword);
        AddStartTool(tools, "IconSanitize", "Start.Clean", "Start.CleanTip", StartClean);
        AddStartTool(tools, "IconPrint", "Start.Print", "Start.PrintTip", StartPrint);
        main.Children.Add(Section(Loc.T("Start.QuickTools"), tools));

        List<string> recent = RecentFiles.Load();
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // The clear button and the search box appear only when there are recent files. Docked
        // right in this order, the clear button sits at the far edge with search to its left, and
        // the title fills the rest.
        if (recent.Count > 0)
        {
            var clear = new Button
            {
                Content = Loc.T("File.ClearRecent"),
                FontSize = 12,
                Padding = new Thickness(10, 4),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            clear.Click += OnClearRecentClick;
            DockPanel.SetDock(clear, Dock.Right);
            header.Children.Add(clear);

            var search = new TextBox
            {
                Width = 240,
                Height = 30,
                MinHeight = 0,
                FontSize = 12.5,
                Padding = new Thickness(8, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                PlaceholderText = Loc.T("Start.Search"),
                Text = _startFilter,
                InnerLeftContent = new PathIcon
                {
                    Data = this.Resource<Geometry>("IconFind"),
                    Width = 13,
                    Height = 13,
                    Margin = new Thickness(8, 0, 0, 0),
                    Foreground = this.Resource<IBrush>("RibbonMutedBrush"),
                },
            };
            search.TextChanged += OnStartSearchChanged;
            DockPanel.SetDock(search, Dock.Right);
            header.Children.Add(search);
        }
        header.Children.Add(new TextBlock
        {
            Text = Loc.T("File.Recent"),
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });

        // A new list replaces the old one on each build, and it must exist before FillStartRecent
        // runs or that call does nothing.
        _startRecentList = new StackPanel();
        var recentPanel = new StackPanel();
        recentPanel.Children.Add(header);
        recentPanel.Children.Add(_startRecentList);
        main.Children.Add(Card(recentPanel));
        FillStartRecent();

        var scroller = new ScrollViewer
        {
            Content = new Border
            {
                Padding = new Thickness(40, 28, 40, 28),
                Child = main,
            },
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };

        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        layout.Children.Add(sidebar);
        Grid.SetColumn(scroller, 1);
        layout.Children.Add(scroller);
        StartPage.Child = layout;
        StartPage.Background = this.Resource<IBrush>("RibbonPanelBrush");
    }

    private void FillStartRecent()
    {
        // Returns early when the page has not been built yet.
        if (_startRecentList == null)
        {
            return;
        }
        _startRecentList.Children.Clear();
        // Reloads the list on each call rather than reusing the copy read in BuildStartPage.
        List<string> recent = RecentFiles.Load();
        if (recent.Count == 0)
        {
            _startRecentList.Children.Add(MutedText(Loc.T("File.NoRecent")));
            return;
        }

        string filter = _startFilter.Trim();
        // Matches the trimmed filter against the file name only, ignoring case under the current
        // culture. An empty filter keeps every file.
        List<string> matches = recent
            .Where(p => filter.Length == 0 || Path.GetFileName(p).Contains(filter, StringComparison.CurrentCultureIgnoreCase))
            .ToList();
        if (matches.Count == 0)
        {
            _startRecentList.Children.Add(MutedText(Loc.T("Start.NoMatch")));
            return;
        }

        foreach (string file in matches)
        {
            // Each row receives this method as a callback.
            _startRecentList.Children.Add(RecentRow(file, FillStartRecent, () => { }, true));
        }
        // The note follows the rows only when at least one file matched.
        TextBlock note = MutedText(Loc.T("File.RecentNote"));
        note.Margin = new Thickness(10, 10, 0, 0);
        note.FontSize = 11.5;
        _startRecentList.Children.Add(note);
    }

    private TextBlock MutedText(string text)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 4, 0, 4),
        };
        block.Foreground = this.Resource<IBrush>("RibbonMutedBrush");
        return block;
    }

    private Border Card(Control child)
    {
        return new Border
        {
            Child = child,
            Padding = new Thickness(18, 16),
            Margin = new Thickness(0, 0, 0, 22),
            CornerRadius = new CornerRadius(8),
            Background = this.Resource<IBrush>("RibbonStripBrush"),
            BorderBrush = this.Resource<IBrush>("RibbonBorderBrush"),
            BorderThickness = new Thickness(1),
        };
    }

    /// <summary>
    /// Puts a semibold title above the content and wraps both in a Card.
    /// </summary>
    private Border Section(string title, Control content)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 12),
        });
        panel.Children.Add(content);
        return Card(panel);
    }
}
