using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PdfApp.Views;

namespace PdfApp.Tests;

public class DocumentViewTests
{
    internal static readonly string[] Five = ["Page one", "Page two", "Page three", "Page four", "Page five"];

    /// <summary>The view on a document, hosted in a window of its own and laid out.</summary>
    internal static async Task<(Window Window, PdfDocumentView View)> ShowAsync(byte[] pdf, double width = 900, double height = 700)
    {
        var view = new PdfDocumentView("test.pdf", pdf, null);
        var window = new Window { Width = width, Height = height, Content = view };
        window.Show();
        await Until(() => view.Bounds.Height > 0);
        return (window, view);
    }

    /// <summary>Lets the view's posted and background work run until the condition holds.</summary>
    internal static async Task Until(Func<bool> done, int milliseconds = 10000)
    {
        var stop = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!done() && DateTime.UtcNow < stop)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Assert.True(done());
    }

    internal static async Task Settle()
    {
        for (int i = 0; i < 10; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
    }

    /// <summary>The pictures of the pages, in page order (the thumbnails stretch uniformly).</summary>
    internal static List<Image> PageImages(PdfDocumentView view) =>
        view.GetVisualDescendants().OfType<Image>().Where(i => i.Stretch == Avalonia.Media.Stretch.Fill).ToList();

    /// <summary>The drawing layer over a page, where the tools take the pointer.</summary>
    internal static Canvas Overlay(PdfDocumentView view, int page) =>
        view.GetVisualDescendants().OfType<Canvas>().First(c => c.Tag is int p && p == page);

    /// <summary>A point of a page's overlay, in the window's terms.</summary>
    internal static Point At(Window window, PdfDocumentView view, int page, double x, double y) =>
        Overlay(view, page).TranslatePoint(new Point(x, y), window)!.Value;

    /// <summary>A press, a drag through the given points and a release, in page points.</summary>
    internal static async Task Drag(Window window, PdfDocumentView view, int page, params Point[] points)
    {
        window.MouseDown(At(window, view, page, points[0].X, points[0].Y), MouseButton.Left);
        await Settle();
        foreach (var point in points.Skip(1))
        {
            window.MouseMove(At(window, view, page, point.X, point.Y));
            await Settle();
        }
        window.MouseUp(At(window, view, page, points[^1].X, points[^1].Y), MouseButton.Left);
        await Settle();
    }

    [AvaloniaFact]
    public async Task OpensAndDrawsThePagesInSight()
    {
        var (_, view) = await ShowAsync(Samples.Pdf(Five));
        Assert.Null(view.Error);
        Assert.Equal(5, view.PageCount);
        var images = PageImages(view);
        await Until(() => images[0].Source is not null && images[1].Source is not null);
        // A4 at 100 %: the first page fills the window; the last is too far to be drawn.
        Assert.Equal(793, images[0].Source!.Size.Width);
        Assert.Null(images[4].Source);
        view.LastPage();
        await Until(() => images[4].Source is not null && images[0].Source is null);
    }

    [AvaloniaFact]
    public async Task PageCommandsMoveTheCurrentPage()
    {
        var (_, view) = await ShowAsync(Samples.Pdf(Five));
        view.NextPage();
        await Settle();
        Assert.Equal(1, view.CurrentPage);
        view.LastPage();
        await Settle();
        Assert.Equal(4, view.CurrentPage);
        view.GoToPage(2);
        await Settle();
        Assert.Equal(2, view.CurrentPage);
        view.PreviousPage();
        await Settle();
        Assert.Equal(1, view.CurrentPage);
        // Back returns to where the reader was before each jump, and forward again.
        view.GoBack();
        await Settle();
        Assert.Equal(2, view.CurrentPage);
        view.GoBack();
        await Settle();
        Assert.Equal(4, view.CurrentPage);
        view.GoForward();
        await Settle();
        Assert.Equal(2, view.CurrentPage);
    }

    [AvaloniaFact]
    public async Task ZoomAndFitWidthResizeThePage()
    {
        var (_, view) = await ShowAsync(Samples.Pdf(Five));
        var image = PageImages(view)[0];
        await Until(() => image.Bounds.Width > 0);
        double before = image.Bounds.Width;
        view.ZoomIn();
        await Settle();
        Assert.InRange(image.Bounds.Width, before * 1.25 - 1, before * 1.25 + 1);
        view.FitWidth();
        await Settle();
        var scroll = image.FindAncestorOfType<ScrollViewer>()!;
        // The page fills the width less the margins either side and room for the scroll bar.
        Assert.InRange(image.Bounds.Width, scroll.Bounds.Width - 54, scroll.Bounds.Width - 50);
    }

    [AvaloniaFact]
    public async Task RotatingTheViewTurnsThePage()
    {
        var (_, view) = await ShowAsync(Samples.Pdf(Five));
        var turner = PageImages(view)[0].FindAncestorOfType<LayoutTransformControl>()!;
        Assert.True(turner.Bounds.Height > turner.Bounds.Width);
        view.RotateView(90);
        await Settle();
        Assert.Equal(90, view.ViewRotation);
        Assert.True(turner.Bounds.Width > turner.Bounds.Height);
        view.RotateView(-90);
        await Settle();
        Assert.True(turner.Bounds.Height > turner.Bounds.Width);
    }

    [AvaloniaFact]
    public async Task TwoPageLayoutSetsPagesSideBySide()
    {
        var (window, view) = await ShowAsync(Samples.Pdf(Five), 1400);
        view.SetLayout(PageLayout.TwoPagesContinuous, coverAlone: false);
        await Settle();
        var images = PageImages(view);
        var first = images[0].TranslatePoint(default, window)!.Value;
        var second = images[1].TranslatePoint(default, window)!.Value;
        Assert.Equal(first.Y, second.Y, 1);
        Assert.True(second.X > first.X + images[0].Bounds.Width);
        // With the cover alone, the second page starts the next band.
        view.SetLayout(PageLayout.TwoPagesContinuous, coverAlone: true);
        await Settle();
        Assert.True(images[1].TranslatePoint(default, window)!.Value.Y > first.Y + images[0].Bounds.Height);
    }

    [AvaloniaFact]
    public async Task TheOutlineFillsTheBookmarksPaneAndGoesToItsPage()
    {
        using var document = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(Samples.Pdf(Five)), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        document.Outlines.Add("Chapter", document.Pages[0]).Outlines.Add("Section", document.Pages[3]);
        var (_, view) = await ShowAsync(Samples.Save(document));
        await Until(() => view.BookmarksVisible);
        var tree = view.GetVisualDescendants().OfType<TreeView>().Single();
        var chapter = Assert.IsType<TreeViewItem>(Assert.Single(tree.Items));
        var section = Assert.IsType<TreeViewItem>(Assert.Single(chapter.Items));
        Assert.Equal("Section", ((Bookmark)section.Tag!).Title);
        tree.SelectedItem = section;
        tree.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter, Source = tree });
        await Settle();
        Assert.Equal(3, view.CurrentPage);
    }

    [AvaloniaFact]
    public async Task AnAddedBookmarkStaysAfterALaterSave()
    {
        using var document = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(Samples.Pdf(Five)), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        document.Outlines.Add("Chapter", document.Pages[0]);
        var (window, view) = await ShowAsync(Samples.Save(document));
        await Until(() => view.BookmarksVisible);
        view.AddBookmark(false);
        var path = Path.Combine(Directory.CreateTempSubdirectory("awraq-bookmarks-").FullName, "saved.pdf");
        await view.SaveCopyAsync(path);
        view.SetTool(AnnotationTool.Note);
        await Drag(window, view, 0, new Point(200, 300));
        await view.SaveCopyAsync(path);
        using var saved = Samples.Open(File.ReadAllBytes(path));
        Assert.Equal(2, saved.Outlines.Count);
        Assert.Equal("/Text", Samples.Subtypes(saved, 0).Single());
    }

    [AvaloniaFact]
    public async Task FindSaysFoundWrappedAndNotFound()
    {
        var (_, view) = await ShowAsync(Samples.Pdf(Five));
        Assert.Equal((FindOutcome.Found, 2), await view.FindAsync("three", false));
        Assert.Equal(2, view.CurrentPage);
        Assert.Equal("three", view.SelectedText);
        Assert.Equal((FindOutcome.Wrapped, 2), await view.FindAsync("three", false));
        Assert.Equal((FindOutcome.NotFound, -1), await view.FindAsync("seven", false));
    }

    [AvaloniaFact]
    public async Task FindInTwoPagesShowsTheFoundPagesSpread()
    {
        var (_, view) = await ShowAsync(Samples.Pdf(Five));
        view.SetLayout(PageLayout.TwoPages, coverAlone: false);
        await Settle();
        await view.FindAsync("five", false);
        Assert.Equal(4, view.CurrentPage);
    }

    [AvaloniaFact]
    public async Task DraggedTextIsSelectedAndCopied()
    {
        var (window, view) = await ShowAsync(Samples.Pdf(Five));
        view.SetTool(AnnotationTool.SelectText);
        await view.PageTextAsync(0);
        // The text sits 100 points from the top, 24 points high, from x = 72.
        await Drag(window, view, 0, new Point(70, 92), new Point(150, 92), new Point(400, 92));
        Assert.Equal("Page one", view.SelectedText);
        Assert.True(await view.CopySelectionAsync());
        Assert.Equal("Page one", await window.Clipboard!.TryGetTextAsync());
    }

    [AvaloniaFact]
    public async Task DraggingAThumbnailAsksToMoveThePage()
    {
        var (window, view) = await ShowAsync(Samples.Pdf(Five));
        view.ShowPane(SidePane.Pages);
        await Settle();
        var items = view.GetVisualDescendants().OfType<ListBoxItem>().ToList();
        (IReadOnlyList<int> Pages, int InsertAt)? dropped = null;
        view.PagesDropped += (_, drop) => dropped = drop;
        Point Middle(ListBoxItem item, double down) =>
            item.TranslatePoint(new Point(item.Bounds.Width / 2, item.Bounds.Height * down), window)!.Value;
        window.MouseDown(Middle(items[0], 0.5), MouseButton.Left);
        await Settle();
        window.MouseMove(Middle(items[0], 0.9));
        window.MouseMove(Middle(items[2], 0.8));
        await Settle();
        window.MouseUp(Middle(items[2], 0.8), MouseButton.Left);
        await Settle();
        Assert.NotNull(dropped);
        Assert.Equal([0], dropped.Value.Pages);
        Assert.Equal(3, dropped.Value.InsertAt);
    }

    [AvaloniaFact]
    public async Task DisposeLeavesNoPictureAndNoRender()
    {
        var (window, view) = await ShowAsync(Samples.Pdf(Five));
        var images = PageImages(view);
        await Until(() => images[0].Source is not null);
        view.GoToPage(3);
        view.Dispose();
        await Settle();
        await Task.Delay(200);
        await Settle();
        Assert.All(images, image => Assert.Null(image.Source));
        Assert.All(view.GetVisualDescendants().OfType<Image>(), image => Assert.Null(image.Source));
        window.Close();
    }
}
