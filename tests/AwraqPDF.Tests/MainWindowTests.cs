using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using PdfApp.Localization;
using PdfApp.Views;

namespace PdfApp.Tests;

public class MainWindowTests
{
    // The window's file pickers answer with the file a test names, through the
    // headless storage provider for everything else.
    public class Picker : DispatchProxy
    {
        public IStorageProvider Inner = null!;
        public string? Next;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var file = Next is null ? null : Inner.TryGetFileFromPathAsync(new Uri(Next)).Result;
            return method!.Name switch
            {
                nameof(IStorageProvider.OpenFilePickerAsync) =>
                    Task.FromResult<IReadOnlyList<IStorageFile>>(file is null ? [] : [file]),
                nameof(IStorageProvider.SaveFilePickerAsync) => Task.FromResult(file),
                nameof(IStorageProvider.OpenFolderPickerAsync) => Task.FromResult<IReadOnlyList<IStorageFolder>>(
                    Next is not null && Inner.TryGetFolderFromPathAsync(new Uri(Next)).Result is { } folder ? [folder] : []),
                _ => method.Invoke(Inner, args),
            };
        }
    }

    internal static (MainWindow Window, Picker Picker) Start()
    {
        var window = new MainWindow();
        var picker = DispatchProxy.Create<IStorageProvider, Picker>();
        ((Picker)picker).Inner = window.StorageProvider;
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, picker);
        window.Show();
        return (window, (Picker)picker);
    }

    internal static string Saved(byte[] pdf, string name = "doc.pdf")
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("awraq-shell-").FullName, name);
        File.WriteAllBytes(path, pdf);
        return path;
    }

    // A ribbon (or flyout) command, found by its handler's label or tag, clicked.
    internal static void Click(Control root, Func<Control, bool> which)
    {
        var control = root.GetSelfAndLogicalDescendants().OfType<Control>().Where(c => c is Button or MenuItem).First(which);
        control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    internal static bool Says(Control c, string key) => c is ContentControl { Content: var content } && Equals(content, Loc.T(key))
        || c.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == Loc.T(key));

    internal static void Open(MainWindow window, Picker picker, string path)
    {
        picker.Next = path;
        Click(window.Ribbon, c => Says(c, "File.Open"));
    }

    internal static PdfDocumentView? Current(MainWindow window) => (window.Tabs.SelectedItem as TabItem)?.Content as PdfDocumentView;

    static Window Dialog(MainWindow window, string titleKey)
    {
        Dispatcher.UIThread.RunJobs();
        return window.OwnedWindows.Last(w => w.Title == Loc.T(titleKey));
    }

    [AvaloniaFact]
    public void OpensOnTheStartPageWithTheRibbon()
    {
        var (window, _) = Start();
        Assert.True(window.RibbonArea.IsVisible);
        Assert.Equal(1, window.Ribbon.SelectedIndex);
        Assert.True(window.StartPage.IsVisible);
        Assert.False(window.Tabs.IsVisible);
        Assert.Contains(window.StartPage.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == Loc.T("Start.Welcome"));
        // Without a document the document commands and tools are off.
        Assert.All(window.Ribbon.GetLogicalDescendants().OfType<Button>().Where(b => b.Classes.Contains("doc") || b.Classes.Contains("tool")),
            b => Assert.False(b.IsEnabled));
        window.Close();
    }

    [AvaloniaFact]
    public void OpeningAddsATabOnceAndListsTheFileAsRecent()
    {
        var (window, picker) = Start();
        string first = Saved(Samples.Pdf("One", "Two")), second = Saved(Samples.Pdf("Other"), "other.pdf");
        Open(window, picker, first);
        Open(window, picker, second);
        Open(window, picker, first);
        Assert.Equal(2, window.Tabs.ItemCount);
        Assert.Equal(first, Current(window)!.FilePath);
        Assert.Equal("1", window.PageBox.Text);
        Assert.Equal("/ 2", window.PageCountText.Text);
        Assert.False(window.StartPage.IsVisible);
        Assert.Equal([second, first], RecentFiles.Load().Take(2));
        window.Close();
    }

    [AvaloniaFact]
    public void AnEncryptedFileAsksForItsPassword()
    {
        var document = Samples.Open(Samples.Pdf("Secret"));
        using var locked = new PdfSharp.Pdf.PdfDocument();
        locked.AddPage(document.Pages[0]);
        locked.SecuritySettings.UserPassword = "open sesame";
        var path = Saved(Samples.Save(locked));
        var (window, picker) = Start();
        Open(window, picker, path);

        var dialog = Dialog(window, "Prot.PasswordTitle");
        var box = dialog.GetLogicalDescendants().OfType<TextBox>().Single();
        box.Text = "wrong";
        Click(dialog, c => Says(c, "Prot.Open"));
        Assert.Contains(dialog.GetLogicalDescendants().OfType<TextBlock>(), t => t.IsVisible && t.Text == Loc.T("Prot.WrongPassword"));
        Assert.Equal(0, window.Tabs.ItemCount);

        box.Text = "open sesame";
        Click(dialog, c => Says(c, "Prot.Open"));
        Assert.Equal(1, window.Tabs.ItemCount);
        Assert.Equal(1, Current(window)!.PageCount);
        window.Close();
    }

    [AvaloniaFact]
    public async Task SaveAsWritesAFileThatOpens()
    {
        var (window, picker) = Start();
        Open(window, picker, Saved(Samples.Pdf("Keep", "Me")));
        var copy = Saved([], "copy.pdf");
        picker.Next = copy;
        Click(window.Ribbon, c => Says(c, "File.SaveAs"));
        for (int i = 0; i < 100 && new FileInfo(copy).Length == 0; i++) await Task.Delay(20);

        Assert.Equal(2, new PdfiumDocument(File.ReadAllBytes(copy)).PageCount);
        Open(window, picker, copy);
        Assert.Equal(copy, Current(window)!.FilePath);
        window.Close();
    }

    [AvaloniaFact]
    public void ClosingAChangedTabAsksFirst()
    {
        var (window, picker) = Start();
        Open(window, picker, Saved(Samples.Pdf("Mark me")));
        Click(window.Ribbon, c => Says(c, "Bm.Add"));
        Assert.True(Current(window)!.HasUnsavedChanges);

        Click(window.Ribbon, c => Says(c, "File.Close"));
        Click(Dialog(window, "Dlg.Unsaved"), c => Says(c, "Dlg.Cancel"));
        Assert.Equal(1, window.Tabs.ItemCount);

        Click(window.Ribbon, c => Says(c, "File.Close"));
        Click(Dialog(window, "Dlg.Unsaved"), c => Says(c, "Dlg.Discard"));
        Assert.Equal(0, window.Tabs.ItemCount);
        Assert.True(window.StartPage.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void ThemeAndLanguageTakeEffect()
    {
        var (window, _) = Start();
        try
        {
            Click(window.ThemeDark, c => c == window.ThemeDark);
            Assert.Equal(ThemeVariant.Dark, window.ActualThemeVariant);
            Assert.True(window.ThemeDark.IsChecked);
            Assert.Equal("dark", Settings.Get("theme"));

            Click(window.LanguageArabic, c => c == window.LanguageArabic);
            Assert.Equal(FlowDirection.RightToLeft, window.FlowDirection);
            Assert.Equal("الرئيسية", ((TabItem)window.Ribbon.Items[1]!).Header);
            Assert.Contains(window.StartPage.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "مرحبًا بك في أوراق PDF");
        }
        finally
        {
            Click(window.ThemeSystem, c => c == window.ThemeSystem);
            Loc.SetLanguage(Loc.English);
        }
        Assert.Equal(FlowDirection.LeftToRight, window.FlowDirection);
        Assert.Equal("Home", ((TabItem)window.Ribbon.Items[1]!).Header);
        window.Close();
    }

    [AvaloniaFact]
    public void FullScreenHidesTheRibbon()
    {
        var (window, picker) = Start();
        Open(window, picker, Saved(Samples.Pdf("Wide")));
        Click(window.Ribbon, c => c == window.FullScreenToggle);
        Assert.False(window.RibbonArea.IsVisible);
        Assert.False(window.StatusBar.IsVisible);
        Assert.True(window.ExitFullScreenButton.IsVisible);

        Click(window.ExitFullScreenButton, c => c == window.ExitFullScreenButton);
        Assert.True(window.RibbonArea.IsVisible);
        Assert.False(window.ExitFullScreenButton.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheFindBarFindsAWord()
    {
        var (window, picker) = Start();
        Open(window, picker, Saved(Samples.Pdf("Nothing here", "The fox jumps")));
        window.KeyPressQwerty(PhysicalKey.F, RawInputModifiers.Control);
        Dispatcher.UIThread.RunJobs();
        Assert.True(window.FindBar.IsVisible);

        window.FindBox.Text = "fox";
        window.FindBox.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        for (int i = 0; i < 100 && window.FindStatus.Text == Loc.T("Find.Searching"); i++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.Equal(Loc.F("Find.Page", 2), window.FindStatus.Text);
        window.Close();
    }

    [AvaloniaFact]
    public void SettingsSectionsShowAgain()
    {
        var (window, _) = Start();
        Click(window.Ribbon, c => Says(c, "Cmd.Settings"));
        var settings = Dialog(window, "Set.Title");
        foreach (var section in new[] { "Set.General", "Set.Documents", "Set.General" })
            Click(settings, c => Says(c, section));
        Assert.True(settings.IsVisible);
        settings.Close();
        window.Close();
    }

    // The help texts ship inside the program, in the language shown; a file named
    // *.ar.txt must not end up in a satellite assembly where Notices can't find it.
    [AvaloniaFact]
    public void LicencesAndPrivacyFollowTheLanguage()
    {
        Loc.SetLanguage(Loc.Arabic);
        Assert.Contains("أوراق PDF", Notices.Eula);
        Assert.Contains("أوراق PDF", Notices.Privacy);
        Loc.SetLanguage(Loc.English);
        Assert.Contains("sends nothing anywhere", Notices.Privacy);
        Assert.Contains("free of charge", Notices.Eula);
        string thirdParty = Notices.ThirdParty();
        Assert.Contains("PDFSHARP", thirdParty);
        Assert.Contains("PDFium Authors", thirdParty[thirdParty.IndexOf("PDFIUM-LICENSE.TXT")..]);
    }
}
