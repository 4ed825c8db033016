using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using PdfApp.Views;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using static PdfApp.Tests.DocumentViewTests;

namespace PdfApp.Tests;

public class DocumentViewAnnotationTests
{
    /// <summary>The document as the view would hand it on, its first page's annotations read back.</summary>
    static async Task<List<PdfDictionary>> SavedAnnotations(PdfDocumentView view)
    {
        var document = Samples.Open(await view.GetPrintableBytesAsync());
        return document.Pages[0].Elements.GetArray("/Annots") is { } annots
            ? annots.Elements.Select(a => (PdfDictionary)((PdfReference)a).Value).ToList()
            : [];
    }

    static async Task<List<string>> SavedKinds(PdfDocumentView view) =>
        (await SavedAnnotations(view)).Select(a => a.Elements.GetName("/Subtype")).ToList();

    static async Task Click(Window window, PdfDocumentView view, double x, double y) =>
        await Drag(window, view, 0, new Point(x, y));

    [AvaloniaFact]
    public async Task HighlightFollowsTheTextDraggedOver()
    {
        var (window, view) = await ShowAsync(Samples.Pdf("Page one"));
        await view.PageTextAsync(0);
        view.SetTool(AnnotationTool.Highlight);
        await Drag(window, view, 0, new Point(70, 92), new Point(150, 92), new Point(400, 92));
        var highlight = Assert.Single(await SavedAnnotations(view));
        Assert.Equal("/Highlight", highlight.Elements.GetName("/Subtype"));
        // Over the words only: from x = 72 to well short of the drag's end.
        var rect = highlight.Elements.GetRectangle("/Rect");
        Assert.InRange(rect.X1, 65, 75);
        Assert.InRange(rect.X2, 120, 200);
    }

    [AvaloniaFact]
    public async Task ANoteInARightToLeftWindowIsSavedWhereItWasPut()
    {
        var (window, view) = await ShowAsync(Samples.Pdf("Page one"));
        window.FlowDirection = FlowDirection.RightToLeft;
        await Settle();
        view.SetTool(AnnotationTool.Note);
        var image = PageImages(view)[0];
        var point = image.TranslatePoint(new Point(image.Bounds.Width * 0.9, 150), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        await Settle();
        // On the right half of the page, as it shows.
        Assert.InRange(Assert.Single(await SavedAnnotations(view)).Elements.GetRectangle("/Rect").X1, 300, 595);
    }

    [AvaloniaFact]
    public async Task EachDrawingToolSavesItsKind()
    {
        var (window, view) = await ShowAsync(Samples.Pdf("Page one"));
        view.SetTool(AnnotationTool.Draw);
        await Drag(window, view, 0, new Point(100, 150), new Point(150, 170), new Point(200, 210));
        view.SetTool(AnnotationTool.Rectangle);
        await Drag(window, view, 0, new Point(100, 250), new Point(200, 330));
        view.SetTool(AnnotationTool.Arrow);
        await Drag(window, view, 0, new Point(300, 250), new Point(400, 330));
        view.SetTool(AnnotationTool.TextBox);
        await Click(window, view, 100, 380);
        Overlay(view, 0).Children.OfType<TextBox>().Single().Text = "Typed";
        view.BeginStamp(StampKind.Approved);
        await Click(window, view, 300, 380);
        view.SetTool(AnnotationTool.Note);
        await Click(window, view, 450, 150);
        Assert.Equal(["/Ink", "/Square", "/Line", "/FreeText", "/Stamp", "/Text"], await SavedKinds(view));
    }

    [AvaloniaFact]
    public async Task AnAreaMeasuredWithTheDefaultScaleCarriesItsScale()
    {
        var (window, view) = await ShowAsync(Samples.Pdf("Page one"));
        view.SetTool(AnnotationTool.MeasureArea);
        foreach (var (x, y) in new[] { (100.0, 300.0), (300.0, 300.0), (300.0, 400.0) })
            await Click(window, view, x, y);
        view.FinishShape();
        var polygon = Assert.Single(await SavedAnnotations(view));
        Assert.Equal("/Polygon", polygon.Elements.GetName("/Subtype"));
        Assert.NotNull(polygon.Elements.GetDictionary("/Measure"));
        Assert.Equal(MeasureScale.Default, view.Scale);
    }

    [AvaloniaFact]
    public async Task ASelectedAddressBecomesAWebLink()
    {
        var (window, view) = await ShowAsync(Samples.Pdf("www.example.com"));
        await view.PageTextAsync(0);
        view.SetTool(AnnotationTool.SelectText);
        await Drag(window, view, 0, new Point(70, 92), new Point(300, 92), new Point(500, 92));
        view.LinkSelection();
        var link = Assert.Single(await SavedAnnotations(view));
        Assert.Equal("/Link", link.Elements.GetName("/Subtype"));
        Assert.Equal("https://www.example.com", link.Elements.GetDictionary("/A")!.Elements.GetString("/URI"));
    }

    [AvaloniaFact]
    public async Task ARedactionMarkIsCountedInPageFractions()
    {
        var (window, view) = await ShowAsync(Samples.Pdf("Page one"));
        await view.PageTextAsync(0);
        view.SetTool(AnnotationTool.Redact);
        await Drag(window, view, 0, new Point(119, 337), new Point(238, 421));
        var area = Assert.Single(view.RedactionAreas()[0]);
        Assert.Equal(0.2, area.X, 2);
        Assert.Equal(0.4, area.Y, 2);
        Assert.Equal(0.2, area.Width, 2);
        Assert.Equal(0.1, area.Height, 2);
        // A mark is not a comment: nothing is written until the redaction is applied.
        Assert.Empty(await SavedAnnotations(view));
    }

    [AvaloniaFact]
    public async Task AnAttachedFileIsEmbedded()
    {
        var (_, view) = await ShowAsync(Samples.Pdf("Page one"));
        view.AttachFile(0, new Point(200, 200), "notes.txt", [1, 2, 3]);
        var attachment = Assert.Single(await SavedAnnotations(view));
        Assert.Equal("/FileAttachment", attachment.Elements.GetName("/Subtype"));
        var file = attachment.Elements.GetDictionary("/FS")!;
        Assert.Equal("notes.txt", file.Elements.GetString("/F"));
        var stream = file.Elements.GetDictionary("/EF")!.Elements.GetDictionary("/F")!;
        Assert.True(stream.Stream.TryUnfilter());
        Assert.Equal([1, 2, 3], stream.Stream.Value);
    }

    [AvaloniaFact]
    public async Task AShapeIsSelectedMovedDeletedAndUndone()
    {
        var (window, view) = await ShowAsync(Samples.Pdf("Page one"));
        view.SetTool(AnnotationTool.Rectangle);
        await Drag(window, view, 0, new Point(100, 300), new Point(200, 400));
        async Task<double> Middle() => (await SavedAnnotations(view)).Single().Elements.GetRectangle("/Rect") is var r ? (r.X1 + r.X2) / 2 : 0;
        Assert.Equal(150, await Middle(), 0);
        view.SetTool(AnnotationTool.SelectAnnotations);
        await Drag(window, view, 0, new Point(150, 350), new Point(200, 350), new Point(250, 350));
        Assert.True(view.HasSelectedAnnotation);
        Assert.Equal(250, await Middle(), 0);
        Assert.True(view.DeleteSelected());
        Assert.Empty(await SavedAnnotations(view));
        view.Undo();
        Assert.Equal(250, await Middle(), 0);
        view.Undo();
        Assert.Equal(150, await Middle(), 0);
        view.Undo();
        Assert.Empty(await SavedAnnotations(view));
        Assert.False(view.CanUndo);
    }

    [AvaloniaFact]
    public async Task CommentsHideAndADrawingToolShowsThemAgain()
    {
        var (window, view) = await ShowAsync(Samples.Pdf("Page one"));
        view.SetTool(AnnotationTool.Draw);
        await Drag(window, view, 0, new Point(100, 200), new Point(200, 260));
        var ink = Overlay(view, 0).Children.OfType<Avalonia.Controls.Shapes.Polyline>().Single();
        view.SetTool(AnnotationTool.Pan);
        view.SetCommentsVisible(false);
        Assert.False(ink.IsVisible);
        view.SetTool(AnnotationTool.Rectangle);
        Assert.True(view.CommentsVisible);
        Assert.True(ink.IsVisible);
    }

    [AvaloniaFact]
    public async Task CommentsImportedFromXfdfAppearOnThePage()
    {
        var source = Samples.Pdf("Page one");
        var commented = PdfAnnotationWriter.WriteToBytes(source,
        [
            new SavedNote(0, new Rect(0.1, 0.1, 0.05, 0.05), "Look here"),
            new SavedRectangle(0, new Rect(0.2, 0.4, 0.3, 0.2), 2),
        ]);
        var xfdf = PageTools.ExportXfdf(commented, "test.pdf", out _);
        var comments = PageTools.ReadXfdf(source, xfdf, out int skipped);
        Assert.Equal(0, skipped);
        var (_, view) = await ShowAsync(source);
        Assert.Equal(2, view.AddImported(comments));
        Assert.Equal(2, Overlay(view, 0).Children.Count(c => c is Border { Width: 20 } or Avalonia.Controls.Shapes.Rectangle));
        Assert.Equal(["/Text", "/Square"], await SavedKinds(view));
    }

    [AvaloniaFact]
    public async Task AFieldIsCreatedFilledAndReset()
    {
        var (window, view) = await ShowAsync(Samples.Pdf("Page one"));
        view.SetTool(AnnotationTool.FieldText);
        await Drag(window, view, 0, new Point(100, 300), new Point(300, 330));
        var widget = Assert.Single(await SavedAnnotations(view));
        Assert.Equal("/Widget", widget.Elements.GetName("/Subtype"));
        Assert.Equal("/Tx", widget.Elements.GetName("/FT"));

        var (_, filled) = await ShowAsync(await view.GetPrintableBytesAsync());
        await Until(() => filled.HasForm);
        Overlay(filled, 0).Children.OfType<TextBox>().Single().Text = "Alice";
        await Settle();
        Assert.True(filled.FormChanged);
        Assert.Equal(["Alice"], FormFields.Read(await filled.GetPrintableBytesAsync()).Single().Value);
        Assert.Equal(1, filled.ResetForm());
        Assert.Equal("", string.Concat(FormFields.Read(await filled.GetPrintableBytesAsync()).Single().Value));
    }

    [AvaloniaFact]
    public async Task ACheckBoxTurnedOnShowsItsTick()
    {
        var (window, view) = await ShowAsync(PdfAnnotationWriter.WriteToBytes(Samples.Pdf("form"),
            [new SavedNewField(0, new Rect(0.1, 0.3, 0.04, 0.04), FieldKind.CheckBox, "Agree", ["Off"], [], 0, "Yes", 0, null)]));
        await Until(() => view.HasForm);
        await Click(window, view, 0.12 * 595, 0.32 * 842);
        Assert.Equal(["Yes"], FormFields.Read(await view.GetPrintableBytesAsync()).Single().Value);
        var tick = Overlay(view, 0).GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Path>().Single(p => p.IsVisible);
        Assert.True(tick.StrokeThickness > 0);
    }

    [AvaloniaFact]
    public async Task EditContentFramesTheTextAndAMoveRoundTrips()
    {
        var (window, view) = await ShowAsync(Samples.Pdf("Page one"));
        view.SetTool(AnnotationTool.EditContent);
        List<Border> Frames(PdfDocumentView v) => Overlay(v, 0).Children.OfType<Border>().Where(b => b.ZIndex == 5).ToList();
        await Until(() => Frames(view).Count > 0);
        var frame = Assert.Single(Frames(view));
        // The text's own box: 72 points in, its 24-point line 100 points down.
        Assert.InRange(Canvas.GetLeft(frame), 65, 75);
        Assert.InRange(Canvas.GetTop(frame) + frame.Height, 95, 110);

        ContentEdit? asked = null;
        view.ContentEditRequested += (_, edit) => asked = edit;
        double left = Canvas.GetLeft(frame), middle = Canvas.GetTop(frame) + frame.Height / 2;
        await Drag(window, view, 0, new Point(left + 10, middle), new Point(left + 60, middle), new Point(left + 110, middle));
        Assert.Equal(ContentAction.Move, asked!.Action);
        await view.EditContentAsync(asked);
        Assert.Single(view.PageHistory);

        // The window shows the edited document in place of the view, the moved text selected.
        var moved = new PdfDocumentView("test.pdf", view.EditedBytes!, view);
        window.Content = moved;
        await Until(() => moved.Bounds.Height > 0);
        moved.SetTool(AnnotationTool.EditContent);
        await Until(() => Frames(moved).Count > 0);
        Assert.InRange(Canvas.GetLeft(Assert.Single(Frames(moved))), left + 98, left + 102);
        Assert.Contains("Page one", await moved.PageTextAsync(0));
        Assert.True(moved.DeleteSelected());
    }
}
