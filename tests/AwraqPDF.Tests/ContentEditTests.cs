using Avalonia;
using PdfApp.Views;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PdfApp.Tests;

public class ContentEditTests
{
    /// <summary>An A4 page with "Hello world" in 24-point Helvetica at 72, 742 and a red picture, 100 × 50 points at
    /// 300, 400; then whatever <paramref name="more"/> draws.</summary>
    static byte[] Page(string more = "")
    {
        using var document = PdfReader.Open(new MemoryStream(Samples.Pdf("Hello world")), PdfDocumentOpenMode.Modify);
        var page = document.Pages[0];
        var picture = PdfAnnotationWriter.ImageObject(document, Picture(255, 0, 0, 4, 4));
        page.Resources.Elements["/XObject"] = new PdfDictionary(document) { Elements = { ["/Im1"] = picture.Reference } };
        page.Contents.AppendContent().CreateStream(System.Text.Encoding.Latin1.GetBytes("q 100 0 0 50 300 400 cm /Im1 Do Q " + more));
        return Samples.Save(document);
    }

    static RasterImage Picture(byte r, byte g, byte b, int width, int height) =>
        new(width, height, Enumerable.Range(0, width * height).SelectMany(_ => new[] { r, g, b }).ToArray(), null);

    static ContentEdit Edit(ContentAction action, ContentItem item, Vector shift = default, Rect target = default, string text = "",
        RasterImage? picture = null) => new()
    {
        Action = action, Page = 0, Index = item.Index, Members = item.Members, Kind = item.Kind, Expected = item.Box,
        Shift = shift, Target = target, Text = text, Picture = picture,
    };

    static void Near(Rect expected, Rect actual)
    {
        foreach (var (e, a) in new[] { (expected.X, actual.X), (expected.Y, actual.Y), (expected.Width, actual.Width), (expected.Height, actual.Height) })
            Assert.Equal(e, a, 0.003);
    }

    [Fact]
    public void APageReadsAsATextRunAndAPicture()
    {
        var items = ContentEngine.Read(Page(), 0);
        Assert.Equal([ContentKind.Text, ContentKind.Image], items.Select(i => i.Kind));
        var text = items[0];
        Assert.Equal(("Hello world", 24.0, "Helvetica", false, false, 0xFF000000u), (text.Text, text.FontSize, text.FontName, text.Bold, text.Italic, text.Color));
        Assert.Equal(72 / 595.0, text.Box.X, 0.005);
        Assert.True(text.Box.Y < 100 / 842.0 && text.Box.Bottom > 100 / 842.0);
        Near(new Rect(300 / 595.0, 392 / 842.0, 100 / 595.0, 50 / 842.0), items[1].Box);
    }

    [Fact]
    public void EachActionChangesThePageAsAsked()
    {
        var pdf = Page();
        var items = ContentEngine.Read(pdf, 0);
        var (text, picture) = (items[0], items[1]);
        List<ContentItem> After(ContentEdit edit) => ContentEngine.Read(ContentEngine.Apply(pdf, edit), 0);

        Assert.Equal([ContentKind.Image], After(Edit(ContentAction.Delete, text)).Select(i => i.Kind));
        Assert.Equal([ContentKind.Text], After(Edit(ContentAction.Delete, picture)).Select(i => i.Kind));
        var moved = After(Edit(ContentAction.Move, text, shift: new Vector(0.1, 0.2)))[0];
        Near(text.Box.Translate(new Vector(0.1, 0.2)), moved.Box);
        Assert.Equal("Hello world", moved.Text);
        var target = new Rect(0.1, 0.6, 0.3, 0.1);
        Near(target, After(Edit(ContentAction.Resize, picture, target: target))[1].Box);
        var retyped = After(Edit(ContentAction.SetText, text, text: "Goodbye"))[0];
        Assert.Equal(("Goodbye", 24.0, "Helvetica"), (retyped.Text, retyped.FontSize, retyped.FontName));
        Assert.Equal(text.Box.X, retyped.Box.X, 0.003);

        // A square blue picture in the 2:1 box is fitted to its height, in the middle.
        var replaced = ContentEngine.Apply(pdf, Edit(ContentAction.ReplaceImage, picture, picture: Picture(0, 0, 255, 4, 4)));
        Near(new Rect(325 / 595.0, 392 / 842.0, 50 / 595.0, 50 / 842.0), ContentEngine.Read(replaced, 0)[1].Box);
        lock (PdfiumDocument.Gate)
        {
            using var document = new PdfiumDocument(replaced);
            var (width, _, pixels) = document.Render(0, 1, false, false);
            Assert.Equal(new byte[] { 255, 0, 0, 255 }, pixels[((417 * width + 350) * 4)..][..4]);
        }

        var added = After(new ContentEdit { Action = ContentAction.AddText, Page = 0, Target = new Rect(0.2, 0.5, 0.2, 12 / 842.0),
            Text = "New", FontSize = 12 });
        Assert.Equal(("New", 12.0), (added[2].Text, added[2].FontSize));
        Assert.Equal(0.2, added[2].Box.X, 0.003);
        Assert.True(added[2].Box.Y > 0.5 && added[2].Box.Bottom < 0.5 + 14 / 842.0);
        Near(target, After(new ContentEdit { Action = ContentAction.AddImage, Page = 0, Target = target, Picture = Picture(0, 255, 0, 2, 2) })[2].Box);
    }

    [Fact]
    public void AnEditThatCannotBeMadeAsAskedIsRefusedWithItsKey()
    {
        var pdf = Page();
        var text = ContentEngine.Read(pdf, 0)[0];
        string Refusal(ContentEdit edit) => Assert.Throws<ContentEditException>(() => ContentEngine.Apply(pdf, edit)).Key;

        Assert.Equal("Edit.Stale", Refusal(Edit(ContentAction.Delete, text with { Box = text.Box.Translate(new Vector(0, 0.01)) })));
        Assert.Equal("Edit.Stale", Refusal(Edit(ContentAction.Delete, text with { Index = 1 })));
        Assert.Equal("Edit.FontLacks", Refusal(Edit(ContentAction.SetText, text, text: "Ωmega")));
        // Text that clips what follows it cannot be taken out of its text object.
        var clipping = Page("BT /F1 12 Tf 7 Tr 72 300 Td (Clip) Tj ET");
        Assert.Equal("Edit.Unsupported", Assert.Throws<ContentEditException>(() =>
            ContentEngine.Apply(clipping, Edit(ContentAction.Delete, ContentEngine.Read(clipping, 0)[0]))).Key);
        Assert.Equal("Edit.RightToLeft", Refusal(new ContentEdit { Action = ContentAction.AddText, Page = 0, Target = new Rect(0.2, 0.5, 0.2, 0.02),
            Text = "مرحبا" }));
    }

    [Fact]
    public void TheRestOfThePageAndDocumentStayAsTheyWere()
    {
        // A kerned, letter-spaced line, and a line whose second run follows its first, drawn in two parts, in another colour.
        using var document = PdfReader.Open(new MemoryStream(PdfAnnotationWriter.WriteToBytes(
            Page("BT /F1 12 Tf 72 600 Td 2 Tc [(Kern) -900 (ed)] TJ 0 Tc ET BT /F1 12 Tf 72 500 Td (Name) Tj (: ) Tj 1 0 0 rg (Bob) Tj ET"),
            [new SavedHighlight(0, new Rect(0.5, 0.5, 0.3, 0.05))])), PdfDocumentOpenMode.Modify);
        document.Outlines.Add("Start", document.Pages[0]);
        var pdf = Samples.Save(document);
        var items = ContentEngine.Read(pdf, 0);
        Assert.Equal(["Hello world", "", "Kern ed", "Name:", "Bob"], items.Select(i => i.Text.Trim()));
        Assert.Equal(2, items[3].Members.Count);

        var moved = ContentEngine.Apply(pdf, Edit(ContentAction.Move, items[1], shift: new Vector(0.1, 0)));
        Near(items[2].Box, ContentEngine.Read(moved, 0)[2].Box);
        // Text after a deleted or retyped run keeps its place.
        Near(items[4].Box, ContentEngine.Read(ContentEngine.Apply(moved, Edit(ContentAction.Delete, items[3])), 0)[3].Box);
        var retyped = ContentEngine.Apply(moved, Edit(ContentAction.SetText, items[3], text: "Surname:"));
        Assert.Equal(["Surname:", "Bob"], ContentEngine.Read(retyped, 0).Skip(3).Select(i => i.Text.Trim()));
        Near(items[4].Box, ContentEngine.Read(retyped, 0)[4].Box);

        using var saved = Samples.Open(retyped);
        Assert.Equal(["/Highlight"], Samples.Subtypes(saved, 0));
        Assert.Equal("Start", Assert.Single(saved.Outlines).Title);
    }
}
