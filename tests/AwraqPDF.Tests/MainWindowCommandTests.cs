using System.Diagnostics;
using System.Reflection;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Dialogs;
using Avalonia.Dialogs.Internal;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using PdfApp.Views;

namespace PdfApp.Tests;

/// <summary>
/// The ribbon's document commands, each run from the window's own handler on an open
/// document. Dialogs are answered as a person would: their fields filled, their default
/// button pressed; file pickers are Avalonia's own managed chooser, told where to look.
/// </summary>
public class MainWindowCommandTests : IDisposable
{
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    readonly string _dir = Directory.CreateTempSubdirectory("awraq-commands-").FullName;
    readonly List<MainWindow> _windows = [];

    // Closed without asking about changes, so no window is left listening for a language switch.
    public void Dispose()
    {
        foreach (var window in _windows)
        {
            typeof(MainWindow).GetField("_closeConfirmed", Hidden)!.SetValue(window, true);
            window.Close();
        }
        Directory.Delete(_dir, true);
    }

    [AvaloniaFact]
    public async Task RotatedAndDeletedPagesComeBackWithUndo()
    {
        var window = Open(Samples.Pdf("one", "two", "three"));
        await Run<Task>(window, "RunPageCommandAsync", "rotate-right");
        Assert.Equal(90, Pages(window)[0].Rotate);
        await Run<Task>(window, "RunPageCommandAsync", "delete");
        Assert.Equal(2, View(window).PageCount);

        Run<object>(window, "UndoLastChange");
        Assert.Equal(3, View(window).PageCount);
        Run<object>(window, "UndoLastChange");
        Assert.Equal(0, Pages(window)[0].Rotate);
    }

    [AvaloniaFact]
    public async Task HeaderIsAddedThenRemoved()
    {
        var window = Open(Samples.Pdf("one", "two"));
        var adding = Run<Task>(window, "RunPageCommandAsync", "header-footer");
        var dialog = await Shown(window);
        Fields<TextBox>(dialog)[0].Text = "Awraq header";
        Accept(dialog);
        await adding;
        Assert.Equal(4, HeaderFooters(window));   // the header, and the page number the footer starts with

        var removing = Run<Task>(window, "RunPageCommandAsync", "remove-header-footer");
        Accept(await Shown(window));
        await removing;
        Assert.Equal(0, HeaderFooters(window));
    }

    [AvaloniaFact]
    public async Task ThePasswordIsAskedForWhenTheSavedCopyIsOpened()
    {
        var window = Open(Samples.Pdf("one"));
        Click(window, "OnPasswordClick");
        var dialog = await Shown(window);
        Fields<TextBox>(dialog)[0].Text = Fields<TextBox>(dialog)[1].Text = "sesame";
        Accept(dialog);
        await Until(() => View(window).Protection != null);

        var copy = Path.Combine(_dir, "locked.pdf");
        var saving = Run<Task<bool>>(window, "SaveCopyAsync", View(window), null);
        await Choose(window, copy);
        Assert.True(await saving);
        lock (PdfiumDocument.Gate)
            Assert.Equal(PdfiumDocument.LockState.NeedsPassword, PdfiumDocument.Unlock(File.ReadAllBytes(copy), null).Item1);

        Run<object>(window, "OpenDocument", copy);
        var ask = await Shown(window);
        Fields<TextBox>(ask)[0].Text = "sesame";
        Accept(ask);
        await Until(() => View(window).FilePath == copy);
        Assert.Equal("sesame", View(window).Protection?.UserPassword);
    }

    [AvaloniaFact]
    public async Task MarkedWordsAreRedacted()
    {
        var window = Open(Samples.Pdf("keep this", "secret word"));
        Click(window, "SearchReplaceAuto_Click");
        var find = await Shown(window);
        Fields<TextBox>(find)[0].Text = "secret";
        Accept(find);
        await Until(() => View(window).RedactionAreas().Count == 1);

        var before = View(window);
        Click(window, "OnApplyRedactionsClick");
        Accept(await Shown(window));
        await Until(() => View(window) != before);
        Assert.Contains("keep", await View(window).PageTextAsync(0));
        Assert.DoesNotContain("secret", await View(window).PageTextAsync(1));
    }

    [AvaloniaFact]
    public async Task ADocumentIsMadeFromAPdfAndAPicture()
    {
        var window = Open(Samples.Pdf("first"));
        var pdf = Path.Combine(_dir, "a.pdf");
        var png = Path.Combine(_dir, "b.png");
        File.WriteAllBytes(pdf, Samples.Pdf("one", "two"));
        File.WriteAllBytes(png, Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC"));
        var made = Path.Combine(_dir, "made.pdf");

        var creating = Run<Task>(window, "CreateFromFilesAsync", new List<string> { png, pdf });
        Accept(await Shown(window));
        await Choose(window, made);
        await creating;
        Assert.Equal(made, View(window).FilePath);
        Assert.Equal(3, View(window).PageCount);
    }

    [AvaloniaFact]
    public async Task EveryPageIsExportedAsAPicture()
    {
        var window = Open(Samples.Pdf("one", "two"));
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "pictures")).FullName;
        Run<object>(window, "ExportPagesAsImages");
        Accept(await Shown(window));
        await Choose(window, folder);
        await Until(() => Directory.GetFiles(folder, "*.png").Length == 2);
        Assert.Equal(0x89, File.ReadAllBytes(Directory.GetFiles(folder)[0])[0]);
    }

    [AvaloniaFact]
    public async Task CommentsAreExportedAndImportedIntoAnotherDocument()
    {
        var window = Open(PdfAnnotationWriter.WriteToBytes(Samples.Pdf("one"),
            [new SavedNote(0, new Rect(0.1, 0.1, 0.05, 0.05), "Look here")]));
        var xfdf = Path.Combine(_dir, "notes.xfdf");
        Click(window, "OnExportCommentsClick", new Button { Tag = "xfdf" });
        await Choose(window, xfdf);
        await Until(() => File.Exists(xfdf) && new FileInfo(xfdf).Length > 0);
        Assert.Contains("Look here", File.ReadAllText(xfdf));

        var other = Open(Samples.Pdf("two"));
        Click(other, "OnImportCommentsClick");
        await Choose(other, xfdf);
        await Until(() => View(other).HasAnnotations);
    }

    [AvaloniaFact]
    public async Task TheFormIsFlattened()
    {
        var window = Open(PdfAnnotationWriter.WriteToBytes(Samples.Pdf("form"),
            [new SavedNewField(0, new Rect(0.1, 0.2, 0.3, 0.04), FieldKind.Text, "Name", ["Ann"], [], 0, "", 12, null)]));
        await Until(() => View(window).HasForm);
        var before = View(window);
        Click(window, "OnFlattenFormClick");
        Accept(await Shown(window));
        await Until(() => View(window) != before);
        using var flat = Samples.Open(View(window).Bytes);
        Assert.False(flat.Internals.Catalog.Elements.ContainsKey("/AcroForm"));
        Assert.Empty(Samples.Subtypes(flat, 0));
    }

    [AvaloniaFact]
    public async Task AnInvisibleSignatureIsListedInTheSignedCopy()
    {
        var window = Open(Samples.Pdf("one"));
        var id = Path.Combine(_dir, "id.pfx");
        File.WriteAllBytes(id, DigitalId.Create("Test Signer", "Awraq", "", "", 1, "pw"));
        var signed = Path.Combine(_dir, "signed.pdf");

        var signing = Run<Task>(window, "SignAsync", View(window), -1, null, default(Size));
        var dialog = await Shown(window);
        Fields<TextBox>(dialog).Single(t => t.IsReadOnly).Text = id;
        Fields<TextBox>(dialog).Single(t => t.PasswordChar != default).Text = "pw";
        var typed = Stopwatch.StartNew();
        await Until(() => typed.ElapsedMilliseconds > 600);   // the ID is read once typing pauses
        Accept(dialog);
        await Choose(window, signed);
        await signing;

        Assert.Equal(signed, View(window).FilePath);
        var signatures = await View(window).SignaturesAsync();
        Assert.Equal("Test Signer", Assert.Single(signatures).Signer);
        Assert.Equal(SignatureState.Intact, signatures[0].State);
    }

    [AvaloniaFact, SupportedOSPlatform("linux")]
    public Task TheDocumentIsPrintedToTheTestQueue() => PrintingTests.WithTestQueueAsync(async pageLog =>
    {
        var window = Open(Samples.Pdf("one", "two"));
        var printing = Run<Task>(window, "PrintAsync");
        Accept(await Shown(window));
        await printing;
        await Until(() => File.Exists(pageLog) && File.ReadAllText(pageLog).Contains(PrintingTests.Queue + " "), 120);
    });

    [AvaloniaFact]
    public async Task AScannedPageGetsText()
    {
        var window = Open(OcrTests.ScannedPdf("Quick brown foxes jump", false));
        Assert.DoesNotContain("foxes", await View(window).PageTextAsync(0));
        var before = View(window);
        Click(window, "OnRecognizeTextClick");
        Accept(await Shown(window));
        await Until(() => View(window) != before, 120);
        Assert.Contains("foxes", await View(window).PageTextAsync(0));
    }

    // ---- the window as a person uses it ----------------------------------

    /// <summary>A window with the document open in its tab, its file pickers the managed ones.</summary>
    MainWindow Open(byte[] pdf)
    {
        var path = Path.Combine(_dir, $"doc{Directory.GetFiles(_dir).Length}.pdf");
        File.WriteAllBytes(path, pdf);
        var window = new MainWindow();
        var pickers = (IStorageProviderFactory)Activator.CreateInstance(
            typeof(ManagedFileDialogExtensions).GetNestedType("ManagedStorageProviderFactory", BindingFlags.NonPublic)!,
            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, [new ManagedFileDialogOptions()], null)!;
        typeof(TopLevel).GetField("_storageProvider", Hidden)!.SetValue(window, pickers.CreateProvider(window));
        window.Show();
        _windows.Add(window);
        Run<object>(window, "OpenDocument", path);
        return window;
    }

    static T Run<T>(MainWindow window, string name, params object?[] arguments) =>
        (T)typeof(MainWindow).GetMethods(Hidden).Single(m => m.Name == name && m.GetParameters().Length == arguments.Length)
            .Invoke(window, arguments)!;

    static void Click(MainWindow window, string handler, object? sender = null) =>
        Run<object>(window, handler, sender, new RoutedEventArgs());

    static PdfDocumentView View(MainWindow window) =>
        (PdfDocumentView)typeof(MainWindow).GetProperty("CurrentView", Hidden)!.GetValue(window)!;

    static PdfSharp.Pdf.PdfPages Pages(MainWindow window) => Samples.Open(View(window).Bytes).Pages;

    static int HeaderFooters(MainWindow window) =>
        PageTools.CountMarks(View(window).Bytes, [0, 1], new HashSet<MarkKind> { MarkKind.HeaderFooter });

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

    /// <summary>Answers the file picker: an existing file is opened, a folder chosen, any other path saved to.</summary>
    static async Task Choose(Window owner, string path)
    {
        await Until(() => owner.OwnedWindows.Any(w => w.DataContext is ManagedFileChooserViewModel));
        var chooser = (ManagedFileChooserViewModel)owner.OwnedWindows.Single(w => w.DataContext is ManagedFileChooserViewModel).DataContext!;
        var folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path)!;
        chooser.Navigate(folder, null!);
        if (File.Exists(path))
        {
            await Until(() => chooser.Items.Any(i => i.Path == path));
            chooser.SelectedItems.Add(chooser.Items.First(i => i.Path == path));
        }
        else if (!Directory.Exists(path))
        {
            chooser.FileName = Path.GetFileName(path);
        }
        chooser.Ok();
        await Until(() => !owner.OwnedWindows.Any(w => w.DataContext is ManagedFileChooserViewModel));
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
