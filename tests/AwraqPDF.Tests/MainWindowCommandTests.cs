using System.Diagnostics;
using System.Reflection;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PdfApp.Localization;
using PdfApp.Views;
using static PdfApp.Tests.MainWindowTests;

namespace PdfApp.Tests;

/// <summary>
/// The ribbon's document commands, each run from its ribbon button (or its page-command
/// string) on a document open in the window. Dialogs are answered as a person would: their
/// fields filled, their default button pressed; file pickers through the shell tests' picker.
/// </summary>
public class MainWindowCommandTests
{
    [AvaloniaFact]
    public async Task RotatedAndDeletedPagesComeBackWithUndo()
    {
        var (window, _) = Opened(Samples.Pdf("one", "two", "three"));
        await Changes(window, () => Press(window, "rotate-right"));
        Assert.Equal(90, Pages(window)[0].Rotate);
        await Changes(window, () => Press(window, "delete"));
        Assert.Equal(2, Current(window)!.PageCount);

        Click(window.UndoButton, c => c == window.UndoButton);
        Assert.Equal(3, Current(window)!.PageCount);
        Click(window.UndoButton, c => c == window.UndoButton);
        Assert.Equal(0, Pages(window)[0].Rotate);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AHeaderIsAddedThenRemoved()
    {
        var (window, _) = Opened(Samples.Pdf("one", "two"));
        Press(window, "header-footer");
        var dialog = await Shown(window);
        Fields<TextBox>(dialog)[0].Text = "Awraq header";
        await Changes(window, () => Accept(dialog));
        Assert.Equal(4, HeaderFooters(window));   // the header, and the page number the footer starts with

        var removing = (Task)typeof(MainWindow).GetMethod("RunPageCommandAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(window, ["remove-header-footer"])!;
        Accept(await Shown(window));
        await removing;
        Assert.Equal(0, HeaderFooters(window));
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheSavedCopyAsksForThePasswordSet()
    {
        var (window, picker) = Opened(Samples.Pdf("one"));
        Click(window.Ribbon, c => Says(c, "Tip.Encrypt"));
        var dialog = await Shown(window);
        Fields<TextBox>(dialog)[0].Text = Fields<TextBox>(dialog)[1].Text = "sesame";
        Accept(dialog);
        await Until(() => Current(window)!.Protection?.UserPassword == "sesame");
        // Every box left ticked restricts nothing.
        Assert.Equal(PdfRights.All, Current(window)!.Protection!.Allowed);
        // Saved in place, the Info page describes the file as it now is.
        window.Ribbon.SelectedIndex = 0;
        Click(window.Backstage, c => Says(c, "File.Save"));
        Accept(await Shown(window));   // Replace
        await Until(() => !Current(window)!.HasUnsavedChanges);
        window.Ribbon.SelectedIndex = 0;
        await Until(() => Says(window.Backstage, "Prot.NeedsOpenPassword"));

        var copy = Saved([], "locked.pdf");
        picker.Next = copy;
        Click(window.Ribbon, c => Says(c, "File.SaveAs"));
        await Until(() => new FileInfo(copy).Length > 0);
        Open(window, picker, copy);
        var ask = await Shown(window);
        Assert.Equal(Loc.T("Prot.PasswordTitle"), ask.Title);
        Fields<TextBox>(ask).Single().Text = "sesame";
        Accept(ask);
        await Until(() => Current(window)!.FilePath == copy);
        Assert.Equal("sesame", Current(window)!.Protection?.UserPassword);
        window.Close();
    }

    [AvaloniaFact]
    public async Task MarkedWordsAreRedacted()
    {
        var (window, _) = Opened(Samples.Pdf("keep this", "secret word"));
        Click(window.Ribbon, c => Says(c, "Prot.FindRedactTitle"));
        var find = await Shown(window);
        Fields<TextBox>(find)[0].Text = "secret";
        Accept(find);
        await Until(() => Current(window)!.RedactionAreas().Count == 1);

        Click(window.Ribbon, c => Says(c, "Prot.ApplyTitle"));
        var apply = await Shown(window);
        await Changes(window, () => Accept(apply));
        Assert.Contains("keep", await Current(window)!.PageTextAsync(0));
        Assert.DoesNotContain("secret", await Current(window)!.PageTextAsync(1));
        window.Close();
    }

    [AvaloniaFact]
    public async Task ADocumentIsMadeFromAPdfAndAPicture()
    {
        var (window, picker) = Opened(Samples.Pdf("first"));
        var pdf = Saved(Samples.Pdf("one", "two"), "a.pdf");
        var png = Saved(Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC"), "b.png");
        picker.Next = Saved([], "made.pdf");

        // The files the picker would hand over, straight to what follows it.
        var creating = (Task)typeof(MainWindow).GetMethod("CreateFromFilesAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(window, [new List<string> { png, pdf }])!;
        Accept(await Shown(window));
        await creating;
        Assert.Equal(picker.Next, Current(window)!.FilePath);
        Assert.Equal(3, Current(window)!.PageCount);
        window.Close();
    }

    [AvaloniaFact]
    public async Task EveryPageIsExportedAsAPicture()
    {
        var (window, picker) = Opened(Samples.Pdf("one", "two"));
        picker.Next = Directory.CreateTempSubdirectory("awraq-pictures-").FullName;
        Click(window.Ribbon, c => Says(c, "Start.ToPictures"));
        Accept(await Shown(window));
        await Until(() => Directory.GetFiles(picker.Next, "*.png").Length == 2);
        window.Close();
    }

    [AvaloniaFact]
    public async Task CommentsAreExportedAndImportedIntoAnotherDocument()
    {
        var (window, picker) = Opened(PdfAnnotationWriter.WriteToBytes(Samples.Pdf("one"),
            [new SavedNote(0, new Rect(0.1, 0.1, 0.05, 0.05), "Look here")]));
        var xfdf = Saved([], "notes.xfdf");
        picker.Next = xfdf;
        Click(window.Ribbon, c => Says(c, "Dlg.ExportCommentsTitle"));
        await Until(() => new FileInfo(xfdf).Length > 0);
        Assert.Contains("Look here", File.ReadAllText(xfdf));

        Open(window, picker, Saved(Samples.Pdf("two")));
        picker.Next = xfdf;
        Click(window.Ribbon, c => Says(c, "Dlg.ImportCommentsTitle"));
        await Until(() => Current(window)!.HasAnnotations);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheFormIsFlattened()
    {
        var (window, _) = Opened(PdfAnnotationWriter.WriteToBytes(Samples.Pdf("form"),
            [new SavedNewField(0, new Rect(0.1, 0.2, 0.3, 0.04), FieldKind.Text, "Name", ["Ann"], [], 0, "", 12, null)]));
        await Until(() => Current(window)!.HasForm);
        Click(window.Ribbon, c => Says(c, "Cmd.FlattenForm"));
        var dialog = await Shown(window);
        await Changes(window, () => Accept(dialog));
        using var flat = Samples.Open(Current(window)!.Bytes);
        Assert.False(flat.Internals.Catalog.Elements.ContainsKey("/AcroForm"));
        Assert.Empty(Samples.Subtypes(flat, 0));
        window.Close();
    }

    [AvaloniaFact]
    public async Task DeletedContentIsShownWithTheEditToolStillOn()
    {
        var (window, _) = Opened(Samples.Pdf("Page one"));
        Click(window.Ribbon, c => c.Tag as string == "EditContent");
        var text = Assert.Single(ContentEngine.Read(Current(window)!.Bytes, 0));
        var edit = new ContentEdit
        {
            Action = ContentAction.Delete, Page = 0, Index = text.Index, Members = text.Members, Kind = text.Kind, Expected = text.Box,
        };
        // What the view asks of the window when the frame's Delete is chosen.
        await Changes(window, () => typeof(MainWindow).GetMethod("EditContentAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(window, [Current(window), edit]));
        Assert.Equal(AnnotationTool.EditContent, Current(window)!.Tool);
        Assert.DoesNotContain("Page one", await Current(window)!.PageTextAsync(0));
        window.Close();
    }

    [AvaloniaFact]
    public async Task AContentEditInTwoPagesKeepsThePage()
    {
        var (window, _) = Opened(Samples.Pdf(DocumentViewTests.Five));
        Current(window)!.SetLayout(PageLayout.TwoPages, coverAlone: true);
        Current(window)!.GoToPage(2);
        await DocumentViewTests.Settle();
        var place = Scrolled(new Vector(300, 0));   // The spread is wider than the window.
        await DeleteText(2);
        Assert.Equal(2, Current(window)!.CurrentPage);
        Assert.Equal(place, Current(window)!.ScrollOffset);
        place = Scrolled(new Vector(0, 20));
        await DeleteText(1);
        Assert.Equal(place, Current(window)!.ScrollOffset);
        window.Close();

        Vector Scrolled(Vector by) => DocumentViewTests.PageImages(Current(window)!)[2].FindAncestorOfType<ScrollViewer>()!.Offset += by;

        async Task DeleteText(int page)
        {
            var text = Assert.Single(ContentEngine.Read(Current(window)!.Bytes, page));
            var edit = new ContentEdit
            {
                Action = ContentAction.Delete, Page = page, Index = text.Index, Members = text.Members, Kind = text.Kind, Expected = text.Box,
            };
            await Changes(window, () => typeof(MainWindow).GetMethod("EditContentAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(window, [Current(window), edit]));
            await DocumentViewTests.Settle();
        }
    }

    [AvaloniaFact]
    public async Task AnInvisibleSignatureIsListedInTheSignedCopy()
    {
        var (window, picker) = Opened(Samples.Pdf("one"));
        var id = Saved(DigitalId.Create("Test Signer", "Awraq", "", "", 1, "pw"), "id.pfx");
        Click(window.Ribbon, c => Says(c, "Cmd.SignInvisible"));
        var dialog = await Shown(window);
        Fields<TextBox>(dialog).Single(t => t.IsReadOnly).Text = id;
        Fields<TextBox>(dialog).Single(t => t.PasswordChar != default).Text = "pw";
        picker.Next = Saved([], "signed.pdf");
        Accept(dialog);
        await Until(() => Current(window)!.FilePath == picker.Next);

        var signature = Assert.Single(await Current(window)!.SignaturesAsync());
        Assert.Equal("Test Signer", signature.Signer);
        Assert.Equal(SignatureState.Intact, signature.State);
        window.Close();
    }

    [AvaloniaFact, SupportedOSPlatform("linux")]
    public Task TheDocumentIsPrintedOnTheTestQueue() => PrintingTests.WithTestQueueAsync(async pageLog =>
    {
        var (window, _) = Opened(Samples.Pdf("one", "two"));
        Click(window.Ribbon, c => Says(c, "Cmd.Print"));
        Accept(await Shown(window));
        await Until(() => File.Exists(pageLog) && File.ReadAllText(pageLog).Contains(PrintingTests.Queue + " "), 120);
        window.Close();
    });

    [AvaloniaFact]
    public async Task AScannedPageGetsText()
    {
        var (window, _) = Opened(OcrTests.ScannedPdf("Quick brown foxes jump", false));
        Assert.DoesNotContain("foxes", await Current(window)!.PageTextAsync(0));
        Click(window.Ribbon, c => Says(c, "Ocr.Title"));
        var dialog = await Shown(window);
        await Changes(window, () => Accept(dialog), 120);
        Assert.Contains("foxes", await Current(window)!.PageTextAsync(0));
        window.Close();
    }

    // ---- the window as a person uses it ----------------------------------

    static (MainWindow Window, Picker Picker) Opened(byte[] pdf)
    {
        var (window, picker) = Start();
        Open(window, picker, Saved(pdf));
        return (window, picker);
    }

    /// <summary>The ribbon's page command with this tag.</summary>
    static void Press(MainWindow window, string command) => Click(window.Ribbon, c => c.Tag as string == command);

    static PdfSharp.Pdf.PdfPages Pages(MainWindow window) => Samples.Open(Current(window)!.Bytes).Pages;

    static int HeaderFooters(MainWindow window) =>
        PageTools.CountMarks(Current(window)!.Bytes, [0, 1], new HashSet<MarkKind> { MarkKind.HeaderFooter });

    /// <summary>The dialog the window shows next.</summary>
    static async Task<Window> Shown(Window owner)
    {
        await Until(() => owner.OwnedWindows.Count > 0);
        return owner.OwnedWindows[^1];
    }

    static List<T> Fields<T>(Window dialog) => dialog.GetLogicalDescendants().OfType<T>().ToList();

    /// <summary>Presses the dialog's default button.</summary>
    static void Accept(Window dialog) =>
        Fields<Button>(dialog).Single(b => b.IsDefault).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Does something that edits the document, and waits for the edited one to be shown.</summary>
    static async Task Changes(MainWindow window, Action edit, int seconds = 60)
    {
        var before = Current(window);
        edit();
        await Until(() => Current(window) != before, seconds);
    }

    /// <summary>Lets the window's work run until the condition holds.</summary>
    static async Task Until(Func<bool> done, int seconds = 60)
    {
        for (var waited = Stopwatch.StartNew(); !done(); await Task.Delay(10))
        {
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(seconds), "The window did not finish in time");
            Dispatcher.UIThread.RunJobs();
        }
    }
}
