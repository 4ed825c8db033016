/*
 * Defines two control templates in code for the main window, plus two small enums for its file
 * pages and signature looks. The ribbon tab template builds a rounded border, open at the bottom,
 * around a panel. Inside the panel, a thin accent strip sits over a header presenter, and the
 * strip starts hidden. The centered template places the owner's content in the middle of a border.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace PdfApp.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The template is built once and shared; each control it is applied to gets a fresh tree from
    /// BuildRibbonTab.
    /// </summary>
    private static readonly FuncControlTemplate<HeaderedContentControl> RibbonTabTemplate = new(BuildRibbonTab);

    private static readonly FuncControlTemplate<ContentControl> CenteredContentTemplate = new(BuildCenteredContent);

    private static Control BuildRibbonTab(HeaderedContentControl owner, INameScope scope)
    {
        Border accent = new()
        {
            Name = "Accent",
            Height = 2,
            VerticalAlignment = VerticalAlignment.Top,
            IsVisible = false,
            CornerRadius = new CornerRadius(5, 5, 0, 0),
        };
        // The brush comes from the "RibbonAccentBrush" resource through an observable, so it
        // follows that resource if it changes.
        accent.Bind(Border.BackgroundProperty, accent.GetResourceObservable("RibbonAccentBrush"));
        // Registered under the same name so lookups in the templated control's name scope can find
        // the strip and show it.
        scope.Register("Accent", accent);

        ContentPresenter header = new()
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        header.Bind(ContentPresenter.ContentProperty, new TemplateBinding(HeaderedContentControl.HeaderProperty));
        // The owner's Padding becomes the header's margin, because no other element in this tree
        // applies it.
        header.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

        Panel panel = new();
        panel.Children.Add(accent);
        panel.Children.Add(header);

        // The bottom edge has zero thickness and square corners, so the tab joins whatever sits
        // below it.
        Border border = new()
        {
            BorderThickness = new Thickness(1, 1, 1, 0),
            CornerRadius = new CornerRadius(6, 6, 0, 0),
            Child = panel,
        };
        border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        return border;
    }

    /// <summary>
    /// Content is centered both ways, and the border takes the owner's background and corner
    /// radius.
    /// </summary>
    private static Control BuildCenteredContent(ContentControl owner, INameScope scope)
    {
        ContentPresenter content = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        content.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));

        Border border = new()
        {
            Child = content,
        };
        border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
        return border;
    }

    private enum FilePage
    {
        Info,
        Open,
    }

    internal enum SignatureLook
    {
        NameAndDetails,
        DetailsOnly,
        NameOnly,
    }
}
