/*
 * Hosts the ribbon and the tabbed document views, and routes opening, wiring and closing of PDF
 * documents. Files come from the command line once the window opens or from the file picker, and
 * go through OpenDocument. OpenDocument reuses an existing tab, unlocks the bytes under
 * PdfDocumentView.PdfiumGate, and either defers to a password prompt or builds a view for
 * AddDocumentTab. Every view event is acted on only while that view is the current tab. Closing a
 * tab or the window first confirms unsaved changes, and OnClosed disposes every remaining view and
 * drops the Loc.Changed subscription.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PdfApp.Localization;
using PdfApp.ViewModels;

namespace PdfApp.Views;

/// <summary>
/// The application window: the ribbon on a backstage over tabbed document views.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Ribbon ToggleButtons carrying the "tool" class, collected once in the constructor.
    /// </summary>
    private readonly List<ToggleButton> _toolButtons;
    /// <summary>
    /// Ribbon Buttons carrying the "doc" class, collected once in the constructor.
    /// </summary>
    private readonly List<Button> _documentButtons;
    /// <summary>
    /// The transient status text and the UTC time it stays valid until; both are set only by
    /// ShowMessage.
    /// </summary>
    private string? _message;
    private DateTime _messageUntil;
    /// <summary>
    /// Set once every unsaved tab has been confirmed, so that the second Close call passes through
    /// OnClosing without asking again.
    /// </summary>
    private bool _closeConfirmed;
    private bool _printing;
    private const long MaxXfdfBytes = 52428800L;
    private const long MaxSourceBytes = 1073741824L;
    private const double MaxExportPixels = 1.5e+08;
    private bool _exportBusy;
    private CancellationTokenSource? _ocrCancel;
    private int? _ocrLanguage;
    private const int FileTabIndex = 0;
    private FilePage _filePage;
    private int _infoRequest;
    private const string ProgId = "AwraqPDF.Document";
    private const string RegisteredName = "Awraq PDF";
    private const string DesktopFile = "awraqpdf.desktop";
    private const double PointsPerMm = 2.834645669291339;
    private bool _pageToolBusy;
    private const string ZoomKey = "defaultzoom";
    private const string LayoutKey = "defaultlayout";
    private const string ToolKey = "defaulttool";
    private const string ThumbnailsKey = "thumbnails";
    private const string AuthorKey = "author";
    private const string BlankSizeKey = "blanksize";
    private const string BlankOrientationKey = "blankorientation";
    private string? _digitalIdFile;
    private StackPanel? _startRecentList;
    /// <summary>
    /// Passed to every newly wired view so it starts in the Night mode already in force.
    /// </summary>
    private bool _nightPages;
    private WindowState _stateBeforeFullScreen;
    private ReadAloud? _reader;
    private bool _settingZoomSlider;
    private int _speechRate;
    private int _ribbonBeforeFile = 1;
    private readonly List<(Button, bool, FilePage?)> _fileNav = new();
    private readonly HashSet<string> _replaceAgreed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Passed to each newly wired view as its default pane choice.
    /// </summary>
    private bool _thumbnailsDefault = true;
    private string _startFilter = string.Empty;
    private List<ToggleButton> _layoutButtons = new();

    public MainWindow()
    {
        // The named Ribbon exists only after the XAML is loaded, so InitializeComponent must come
        // before any use of it.
        InitializeComponent();
        // The descendant list is built once and shared by both button filters and SetUpViewTab.
        var ribbonControls = Ribbon.GetLogicalDescendants().OfType<Control>().ToList();
        _toolButtons = ribbonControls
            .OfType<ToggleButton>().Where(b => b.Classes.Contains("tool")).ToList();
        _documentButtons = ribbonControls
            .OfType<Button>().Where(b => b.Classes.Contains("doc")).ToList();
        ColorButton.Flyout = CreateColorFlyout();
        WidthButton.Flyout = CreateWidthFlyout();
        SetUpViewTab(ribbonControls);
        SetUpFormTab();
        SetUpFileTab();
        LoadSettings();
        SetUpStartPage();
        // Starts on ribbon tab 1 rather than FileTabIndex (0).
        Ribbon.SelectedIndex = 1;

        FlowDirection = Loc.FlowDirection;
        Loc.Changed += OnLanguageChanged;
        UpdateToolbar();
        // Command-line files are opened once the window is shown, not during construction.
        Opened += OnWindowOpened;
    }

    private void OnLanguageClick(object? sender, RoutedEventArgs e) => Loc.Toggle();

    /// <summary>
    /// Text already on screen is in the old language, so the find status and transient message are
    /// cleared. The backstage is rebuilt only while visible, but the start page and every open
    /// view's pane text are always rebuilt.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        FlowDirection = Loc.FlowDirection;
        FindStatus.Text = string.Empty;
        _message = null;
        if (Backstage.IsVisible)
        {
            BuildBackstage();
        }

        BuildStartPage();
        foreach (var view in OpenViews())
        {
            view.RefreshPaneText();
        }

        UpdateToolbar();
    }

    /// <summary>
    /// Shows a transient message in the status bar; it clears after a few seconds.
    /// </summary>
    private void ShowMessage(string message)
    {
        _message = message;
        // The message lasts at least 4 seconds, or one second per 12 characters. For example, 60
        // characters gives 5 seconds and 24 characters gives max(4, 2) = 4.
        var seconds = Math.Max(4, message.Length / 12.0);
        _messageUntil = DateTime.UtcNow.AddSeconds(seconds);
        UpdateToolbar();
        // The refresh runs 0.1 s after _messageUntil so that UpdateToolbar sees the message as
        // expired.
        DispatcherTimer.RunOnce(UpdateToolbar, TimeSpan.FromSeconds(seconds + 0.1));
    }

    /// <summary>
    /// Null when no tab is selected or the selected tab holds something other than a
    /// PdfDocumentView.
    /// </summary>
    private PdfDocumentView? CurrentView =>
        (Tabs.SelectedItem as TabItem)?.Content as PdfDocumentView;

    private void OnWindowOpened(object? sender, EventArgs e)
    {
        // The first command-line element is the program itself. Only arguments ending in .pdf that
        // name an existing file are opened.
        foreach (var arg in Environment.GetCommandLineArgs().Skip(1))
        {
            if (arg.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(arg))
            {
                OpenDocument(arg);
            }
        }
    }

    private async void OnOpenClick(object? sender, RoutedEventArgs e)
    {
        var options = new FilePickerOpenOptions
        {
            Title = Loc.T("Dlg.OpenTitle"),
            AllowMultiple = true,
            FileTypeFilter = [new FilePickerFileType(Loc.T("Pdf.File")){ Patterns = ["*.pdf"]}],
        };
        var results = await StorageProvider.OpenFilePickerAsync(options);
        // Picker entries without a local file path are skipped.
        foreach (var result in results)
        {
            var path = result.TryGetLocalPath();
            if (!string.IsNullOrEmpty(path))
            {
                OpenDocument(path);
            }
        }
    }

    private void OpenDocument(string path)
    {
        // Already open: just bring its tab forward.
        foreach (var item in Tabs.Items)
        {
            // Paths are compared case-insensitively, so the same file given with different casing
            // reuses its tab.
            if (item is TabItem { Content: PdfDocumentView view } && string.Equals(view.FilePath, path, StringComparison.OrdinalIgnoreCase))
            {
                Tabs.SelectedItem = item;
                return;
            }
        }

        PdfDocumentView document;
        try
        {
            var bytes = File.ReadAllBytes(path);
            PdfiumDocument.LockState state;
            byte[]? decrypted;
            uint permissions;
            uint userPermissions;
            int revision;
            // Unlock runs under the shared PdfiumGate lock, which serializes it with other code
            // that locks the same gate.
            lock (PdfDocumentView.PdfiumGate)
            {
                (state, decrypted, permissions, userPermissions, revision) = PdfiumDocument.Unlock(bytes, null);
            }

            // Encrypted and locked: ask for the password first.
            if (state == PdfiumDocument.LockState.NeedsPassword)
            {
                // The password flow is started without awaiting it and takes over creating the
                // tab, so this call ends here.
                OpenDocumentAsync(path, bytes);
                return;
            }

            // The decrypted bytes are used when Unlock produced them. For an unlocked file, the
            // protection is applied with an empty password, and the signature source keeps the
            // original bytes.
            document = new PdfDocumentView(path, decrypted ?? bytes, null);
            if (state == PdfiumDocument.LockState.Unlocked)
            {
                ApplyOpenedProtection(document, string.Empty, decrypted, permissions, userPermissions, revision);
                document.SetSignatureSource(bytes, null);
            }
        }
        catch (Exception ex)
        {
            // A read or unlock failure is shown in the status bar and no tab is added.
            // AddDocumentTab is outside this try, so its failures are not caught here.
            StatusText.Text = Loc.F("Err.Open", Path.GetFileName(path), ex.Message);
            return;
        }

        AddDocumentTab(path, document);
    }

    private void AddDocumentTab(string path, PdfDocumentView view)
    {
        // The view is wired before its tab is added and selected, so its handlers exist before it
        // becomes current.
        WireView(view);

        var panel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 5 };
        var icon = new PathIcon
        {
            Data = Resource<Avalonia.Media.Geometry>("IconDocument"),
            Width = 13, Height = 13,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        icon.Classes.Add("docicon");
        panel.Children.Add(icon);
        var caption = new TextBlock
        {
            Text = Path.GetFileName(path),
            MaxWidth = 200,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        // The caption is trimmed at 200 pixels, so the full file name is also given as a tooltip.
        ToolTip.SetTip(caption, Path.GetFileName(path));
        panel.Children.Add(caption);
        var close = new Button
        {
            Content = new PathIcon { Data = Resource<Avalonia.Media.Geometry>("IconSmallClose"), Width = 9, Height = 9 },
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        close.Classes.Add("tabclose");
        Loc.Bind(close, ToolTip.TipProperty, "Tip.CloseTab");
        panel.Children.Add(close);

        var tab = new TabItem { Header = panel, Content = view };
        tab.Classes.Add("doc");

        // The handler captures this TabItem, so the button closes its own tab whichever tab is
        // selected.
        close.Click += (_, _) => CloseTab(tab);
        Tabs.Items.Add(tab);
        Tabs.SelectedItem = tab;
        // Defaults are applied after the tab is selected, then the path is recorded in
        // RecentFiles.
        ApplyOpenDefaults(view);
        RecentFiles.Add(path);
        UpdateToolbar();

        if (view.IsRestricted)
        {
            ShowMessage(Loc.F("Prot.Limited", DescribeLimits(view.Rights)));
        }
        AnnounceSignaturesAsync(view);
    }

    /// <summary>
    /// Each handler first checks that this view is the current one, so events raised by a
    /// background tab are ignored.
    /// </summary>
    private void WireView(PdfDocumentView view)
    {
        WireContentEditing(view);

        view.SetDefaultPane(_thumbnailsDefault);
        // A newly opened document takes the Night choice already in force.
        view.SetNightPages(_nightPages);

        view.StateChanged += (_, _) => { if (ReferenceEquals(CurrentView, view)) UpdateToolbar(); };
        view.Message += (_, message) => { if (ReferenceEquals(CurrentView, view)) ShowMessage(message); };
        view.PagesDropped += (_, drop) =>
        {
            if (!ReferenceEquals(CurrentView, view) || Tabs.SelectedItem is not TabItem tab)
            {
                return;
            }
            // The selected tab is captured and passed along with the dropped pages and insert
            // position. The returned task is discarded.
            _ = RunBusyAsync(() => MovePagesToAsync(tab, view, drop.Pages, drop.InsertAt));
        };
        view.SignAreaRequested += (_, place) =>
        {
            if (ReferenceEquals(CurrentView, view))
            {
                _ = SignAsync(view, place.Page, place.Area, place.ViewSize);
            }
        };
        view.SignRequested += (_, _) => { if (ReferenceEquals(CurrentView, view)) BeginSigning(view, visible: true); };
        view.CropRequested += (_, crop) => { if (ReferenceEquals(CurrentView, view)) _ = CropAsync(view, crop.Page, crop.Area); };
        view.PageCommand += (_, command) => { if (ReferenceEquals(CurrentView, view)) _ = RunPageCommandAsync(command); };
    }

    /// <summary>
    /// An async void wrapper so the close button's Click handler can run the awaitable close.
    /// </summary>
    private async void CloseTab(TabItem tab) => await CloseTabAsync(tab);

    /// <summary>
    /// Closes a single document tab, asking about unsaved changes first.
    /// </summary>
    /// <returns>True when the tab was closed; false when the user kept it open.</returns>
    private async Task<bool> CloseTabAsync(TabItem tab)
    {
        // A declined confirmation leaves the tab open and reports false.
        if (tab.Content is PdfDocumentView view && !await ConfirmCloseAsync(view))
        {
            return false;
        }

        var index = Tabs.Items.IndexOf(tab);
        // A tab already gone from the list, for example removed during the await, counts as
        // closed.
        if (index < 0)
        {
            return true;
        }

        Tabs.Items.Remove(tab);
        (tab.Content as PdfDocumentView)?.Dispose();
        if (Tabs.Items.Count > 0 && Tabs.SelectedIndex < 0)
        {
            // A neighbour is selected by clamping the old index. For example, closing index 2 of 3
            // tabs leaves 2 tabs and selects index 1.
            Tabs.SelectedIndex = Math.Min(index, Tabs.Items.Count - 1);
        }
        UpdateToolbar();
        return true;
    }

    /// <summary>
    /// Closing the window asks about every tab that holds changes not yet saved.
    /// </summary>
    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        // The event is read as soon as this handler first awaits, so e.Cancel must be set before
        // the first await.
        base.OnClosing(e);
        if (_closeConfirmed || e.Cancel)
        {
            return;
        }

        var unsaved = Tabs.Items.OfType<TabItem>()
            .Where(t => t.Content is PdfDocumentView { HasUnsavedChanges: true }).ToList();
        if (unsaved.Count == 0)
        {
            return;
        }

        // The close is always cancelled here and reissued with Close only after every unsaved tab
        // has been confirmed.
        e.Cancel = true;
        foreach (var tab in unsaved)
        {
            Tabs.SelectedItem = tab;
            // Each unsaved tab is selected before its prompt. The first refusal stops the loop and
            // the window stays open.
            if (!await ConfirmCloseAsync((PdfDocumentView)tab.Content!))
            {
                return;
            }
        }

        _closeConfirmed = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Loc.Changed is a static event, so it is unsubscribed here to stop it calling into a
        // closed window.
        Loc.Changed -= OnLanguageChanged;
        foreach (var item in Tabs.Items)
        {
            if (item is TabItem { Content: PdfDocumentView view })
            {
                view.Dispose();
            }
        }
        base.OnClosed(e);
    }

    private void OnTabSelectionChanged(object? sender, SelectionChangedEventArgs e) => UpdateToolbar();
}
