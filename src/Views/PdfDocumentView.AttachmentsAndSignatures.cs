/*
 * Builds the Attachments and Signatures side panes and keeps them in step with the loaded file.
 * The attachment list merges files found in the document bytes, which are read once in the
 * background, with the view's own FileAnnotation comments. Picking a row jumps to it, and saving
 * takes the data from the annotation or from the file. Signatures are read once per byte source
 * into a cached task in _signatures; InitSignatures, SetSignatureSource and ReloadSignaturesAsync
 * carry that task over or reset it, and RefreshSignaturesAsync awaits it and draws one card per
 * signature. _exactCopy holds the loaded bytes so that an untouched document can be handed back
 * unchanged, signatures included.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Docnet.Core;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using PdfApp.Localization;

using Colors = Avalonia.Media.Colors;

namespace PdfApp.Views;

public sealed partial class PdfDocumentView : UserControl, IDisposable
{
    // The Attachments tab: the document's embedded files, and the comments saved to it.
    private Control CreateAttachmentsPane()
    {
        _attachmentList = new ListBox {Background = Brushes.Transparent, BorderThickness = new Thickness(0)};
        // SelectionChanged is a routed event, so it is marked handled here to keep it from
        // bubbling to the controls that contain the list. The buttons are updated before any jump,
        // so they match the new selection even when it is cleared.
        _attachmentList.SelectionChanged += (_, e) =>
        {
            e.Handled = true;
            UpdatePaneButtons();
            // Only rows built by RefreshAttachments carry an AttachmentEntry in Tag, so a cleared
            // selection or a foreign item causes no jump.
            if ((_attachmentList.SelectedItem as ListBoxItem)?.Tag is AttachmentEntry entry)
                ShowAttachment(entry);
        };

        // Placeholder text that RefreshAttachments shows only when the list has no rows.
        _attachmentsEmpty = new TextBlock
        {
            Margin = new(12, 4),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11.5,
            Opacity = 0.7
        };
        Loc.Bind(_attachmentsEmpty, TextBlock.TextProperty, "Pane.NoAttachments");
        _attachmentsTotal = new TextBlock();
        _saveAttachmentButton = PaneButton("IconSave", "Pane.SaveAttachment", () => _ = SaveSelectedAttachmentAsync());
        _deleteAttachmentButton = PaneButton("IconDelete", "Pane.DeleteAttachment", DeleteSelectedAttachment);

        // When the Comment right is refused, the active tool stays as it was.
        var attach = PaneButton("IconAttach", "Tip.Attach", () =>
        {
            if (!RefusedBy(PdfRights.Comment)) SetTool(AnnotationTool.Attach);
        });
        var body = new DockPanel();
        // The first child is docked to the bottom, so the list, added last, fills the space above
        // the placeholder.
        DockPanel.SetDock(_attachmentsEmpty, Dock.Bottom);
        body.Children.Add(_attachmentsEmpty);
        body.Children.Add(_attachmentList);
        return PaneFrame(SidePane.Attachments, "Pane.Attachments", null,
            PaneTools(_attachmentsTotal, attach, _saveAttachmentButton, _deleteAttachmentButton), body);
    }

    // FileAttachment annotations we saved ourselves live in _annotations, so they are
    // shown from there; only anything found inside the file is read in the background.
    private async Task LoadFileAttachmentsAsync()
    {
        // Once _fileAttachments is set, later calls return at once. The loading flag keeps a
        // second call from starting another read while the first is still awaiting.
        if (_fileAttachments != null || _loadingFileAttachments) return;
        _loadingFileAttachments = true;
        // The bytes are captured before the await, so the background read works on the file as it
        // was when the call began.
        var bytes = _fileBytes;
        List<PdfAttachment> found;
        // Any failure counts as no embedded files, so the pane still lists the view's own comments
        // and the loading flag is still cleared.
        try { found = await Task.Run(() => PageTools.Attachments(bytes)); }
        catch (Exception) { found = new(); }
        _loadingFileAttachments = false;
        if (_disposed) return;
        _fileAttachments = found;
        // The list is rebuilt only if the Attachments pane is the one shown.
        if (Pane == SidePane.Attachments) RefreshAttachments();
    }

    private void RefreshAttachments()
    {
        // The old selection is kept so it can be found again with == among the rebuilt entries.
        var current = (_attachmentList.SelectedItem as ListBoxItem)?.Tag as AttachmentEntry;
        var entries = new List<AttachmentEntry>();
        // Entries from the file have a null Annotation and keep their index in the file. The
        // view's own comments take -1 as that index and use the length of their data as the size.
        foreach (var at in _fileAttachments ?? new())
            entries.Add(new AttachmentEntry(at.Name, at.Page, at.Size, null, at.Index));
        foreach (var fa in _annotations.OfType<FileAnnotation>())
            entries.Add(new AttachmentEntry(fa.Name, fa.Page, fa.Data.Length, fa, -1));

        var items = new List<ListBoxItem>();
        ListBoxItem select = null;
        // Document-level entries (page below 0) sort first, then the rest by page. OrderBy is
        // stable, so on a tie the file entries stay ahead of the own comments. For example, pages
        // 3, -1 and 0 come out as -1, 0, 3.
        foreach (var e in entries.OrderBy(e => e.Page < 0 ? int.MinValue : e.Page))
        {
            // Page numbers are stored from 0 and shown from 1, so page 0 reads as page 1.
            var where = e.Page < 0 ? Loc.T("Pane.AttachedToDocument") : Loc.F("Pane.AttachedToPage", e.Page + 1);
            var row = new StackPanel {Spacing = 2};
            row.Children.Add(
                new TextBlock
                {
                    Text = e.Name,
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            row.Children.Add(new TextBlock
            {
                Text = e.Size >= 0 ? where + " · " + SizeText(e.Size) : where,
                FontSize = 11,
                Opacity = 0.7
            });
            var item = new ListBoxItem {Content = row, Padding = new(12, 6), Tag = e};
            ToolTip.SetTip(item, e.Name);
            items.Add(item);
            if (current != null && e == current) select = item;
        }
        _attachmentList.ItemsSource = items;
        _attachmentList.SelectedItem = select; // nothing selected + buttons disabled, if it went away
        _attachmentsEmpty.IsVisible = items.Count == 0;
        _attachmentsTotal.Text = Loc.F("Pane.Total", items.Count);
        UpdatePaneButtons();
    }

    /// <summary>
    /// Sizes below 1 MiB (1,048,576 bytes) are shown as whole KB, never below 1: 300 bytes gives
    /// 0.29, which rounds to 0 and is raised to 1 KB; 1,536 bytes gives 1.5, which Math.Round turns
    /// into 2 KB. Larger sizes are shown in MB with one decimal, so 3,145,728 bytes reads as 3.0
    /// MB.
    /// </summary>
    private static string SizeText(long bytes) => bytes < 1 << 20
        ? Loc.F("Size.KB", Math.Max(1, (int)Math.Round(bytes / 1024.0)).ToString(CultureInfo.CurrentCulture))
        : Loc.F("Size.MB", (bytes / (double)(1 << 20)).ToString("0.0", CultureInfo.CurrentCulture));

    private void ShowAttachment(AttachmentEntry entry)
    {
        // Document-level entries (page -1) and pages outside the document have no place to jump
        // to, so nothing happens.
        if (entry.Page < 0 || entry.Page >= PageCount) return;
        // Our own comment: scroll it into view and select it like any other comment.
        if (entry.Annotation is { } own && _annotations.Contains(own) && CommentsVisible)
        {
            // In paged mode the page's row has to be shown before its top can be measured.
            if (Paged && _rowOf[own.Page] != _shownRow) ShowRow(_rowOf[own.Page]);
            // The annotation's Y in points is divided by the page height to give a fraction of the
            // page. That fraction is turned into a screen offset, and 60 is taken off so the
            // comment sits a little below the top edge. Math.Max keeps the offset from going below
            // 0.
            var top = TopOfPage(own.Page)
                      + ScreenOffsetY(own.Page, 0.5, own.Position.Y / _heightPoints[own.Page]) - 60;
            _scroll.Offset = new(_scroll.Offset.X, Math.Max(0, top));
            UpdateVisiblePages();
            // Only Pan and SelectAnnotations can show a selected annotation. Any other tool is
            // replaced by the base tool, or by Pan when the base tool is SelectText.
            if (Tool is not AnnotationTool.Pan and not AnnotationTool.SelectAnnotations)
                SetTool(_baseTool == AnnotationTool.SelectText ? AnnotationTool.Pan : _baseTool);
            SelectAnnotation(own);
            return;
        }
        GoToPage(entry.Page);
    }

    // The embedded file is read from the loaded document (or taken from our own annotation)
    // and then saved as a plain file.
    private async Task SaveSelectedAttachmentAsync()
    {
        if ((_attachmentList.SelectedItem as ListBoxItem)?.Tag is not AttachmentEntry entry) return;
        // The data of the view's own comment is already in memory and is saved with no rights
        // check. An embedded file read from the document needs the Copy right.
        if (entry.Annotation is { } own) { await SaveAttachmentAsync(own.Name, own.Data); return; }
        if (RefusedBy(PdfRights.Copy)) return;
        var bytes = _fileBytes;
        byte[] data = null;
        // A read that throws leaves data null, so the user gets the unreadable message and no save
        // dialog.
        try { data = await Task.Run(() => PageTools.AttachmentData(bytes, entry.FileIndex)); }
        catch (Exception) { }
        if (_disposed) return;
        if (data == null)
            Message?.Invoke(this, Loc.T("Pane.AttachmentUnreadable"));
        else
            await SaveAttachmentAsync(entry.Name, data);
    }

    private void DeleteSelectedAttachment()
    {
        // Only the view's own comments can be deleted here. File entries have a null Annotation
        // and are left alone.
        if ((_attachmentList.SelectedItem as ListBoxItem)?.Tag is AttachmentEntry
                                           {Annotation: { } comment}
                                       && _annotations.Contains(comment))
            RemoveGroup(comment);
    }

    public event EventHandler SignRequested;

    // The Signatures tab: checks whatever digital signatures are in the file and shows
    // them; the same story as the per-signature text in the printed report.
    private void InitSignatures(byte[] bytes, PdfDocumentView previous)
    {
        // Reusing the previous result keeps Save → Save as from checking the file again.
        _signatureBytes = previous?._signatureBytes ?? bytes;
        // The password and the cached task come from the previous view, or are null for a new one.
        // _exactCopy is taken from the previous view even when that copy is null; it falls back to
        // the new bytes only when there is no previous view.
        _signaturePassword = previous?._signaturePassword;
        _signatures = previous?._signatures;
        _exactCopy = previous != null ? previous._exactCopy : bytes;
    }

    internal void SetSignatureSource(byte[] fileOnDisk, string password)
    {
        _signatureBytes = fileOnDisk;
        _signaturePassword = password;
        // Setting a new source drops the cached task, so the next SignaturesAsync reads this file
        // with this password.
        _exactCopy = fileOnDisk; // what the file holds right now, by definition
        _signatures = null;
    }

    // The bytes we loaded, when everything so far was thrown away — still carrying the signatures.
    internal byte[] UnchangedFileBytes() =>
        _exactCopy is { } copy && Snapshot().Count == 0 && BookmarksToWrite() == null
        && !PagesChanged && !SecurityChanged
            ? copy : null;

    /// <summary>
    /// The task itself is cached, so every caller shares one read per source. Read errors become an
    /// empty list inside the task, so callers get no signatures rather than a failed task.
    /// </summary>
    internal Task<List<PdfSignatureInfo>> SignaturesAsync()
    {
        if (_signatures != null) return _signatures;
        var bytes = _signatureBytes;
        var password = _signaturePassword;
        return _signatures = Task.Run(() =>
        {
            try { return PdfSignatures.Read(bytes, password); }
            catch (Exception) { return new List<PdfSignatureInfo>(); }
        });
    }

    private async Task ReloadSignaturesAsync()
    {
        // The file is read again only when an earlier read has finished and found at least one
        // signature. Unfinished, failed or empty results skip the disk read.
        if (_signatures is not {IsCompletedSuccessfully: true, Result: {Count: > 0}})
            return;
        try
        {
            // Signatures are checked against the file on disk, with the current user password. Any
            // read error is swallowed and leaves the old source and cached task in place.
            var bytes = await File.ReadAllBytesAsync(FilePath);
            if (_disposed) return;
            _signatureBytes = bytes;
            _signaturePassword = Protection?.UserPassword;
            _signatures = null;
            if (Pane == SidePane.Signatures) await RefreshSignaturesAsync();
        }
        catch (Exception) { }
    }

    private Control CreateSignaturesPane()
    {
        _signatureList = new StackPanel();
        _signaturesEmpty = new TextBlock
        {
            Margin = new(12, 4),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11.5,
            Opacity = 0.7
        };
        Loc.Bind(_signaturesEmpty, TextBlock.TextProperty, "Sig.None");
        _signaturesTotal = new TextBlock();
        var signButton = PaneButton("IconCertificate", "Sig.SignTip", () => SignRequested?.Invoke(this, EventArgs.Empty));
        // The note stays hidden until RefreshSignaturesAsync finds signatures while there are
        // unsaved changes.
        _signaturesChanged = PaneNote("Sig.ChangedNote");
        _signaturesChanged.IsVisible = false;
        _signaturesChanged.Margin = new(12, 8);
        var note = _signaturesChanged;
        Loc.Bind(_signaturesTotal, ToolTip.TipProperty, "Sig.Note");

        var body = new StackPanel();
        body.Children.Add(_signaturesEmpty);
        body.Children.Add(_signatureList);

        var wrapped = new DockPanel();
        // The note is docked above the scrolling body. Horizontal scrolling is turned off so the
        // cards wrap to the width of the pane.
        DockPanel.SetDock(note, Dock.Top);
        wrapped.Children.Add(note);
        wrapped.Children.Add(new ScrollViewer
        {
            Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        return PaneFrame(SidePane.Signatures, "Sig.Title", null,
            PaneTools(_signaturesTotal, signButton), wrapped);
    }

    private static TextBlock PaneNote(string key)
    {
        TextBlock t = new() { TextWrapping = TextWrapping.Wrap };
        // The panenote class gives the note its look from the style sheet.
        t.Classes.Add("panenote");
        Loc.Bind(t, TextBlock.TextProperty, key);
        return t;
    }

    private async Task RefreshSignaturesAsync()
    {
        // The loading text stays until the shared task completes, and is then replaced by the
        // count.
        _signaturesTotal.Text = Loc.T("Sig.Loading");
        List<PdfSignatureInfo> signatures;
        try { signatures = await SignaturesAsync(); }
        catch (Exception) { signatures = new(); }
        // If the view was disposed while the read was running, nothing is drawn.
        if (_disposed) return;

        _signatureList.Children.Clear();
        foreach (var signature in signatures) _signatureList.Children.Add(SignatureEntry(signature));
        _signaturesEmpty.IsVisible = signatures.Count == 0;
        _signaturesTotal.Text = Loc.F("Pane.Total", signatures.Count);
        // The note warns that unsaved edits are not covered by the listed signatures, so it is
        // shown only when both are present.
        _signaturesChanged.IsVisible = signatures.Count > 0 && HasUnsavedChanges;
    }

    // One signature in its own card: colour = trust, with a state chip and the facts.
    private static Control SignatureEntry(PdfSignatureInfo signature)
    {
        // The first matching arm wins. Whole-document signatures are green only when trusted and
        // valid at signing, and amber otherwise, with the same valid wording. Signed-later
        // signatures are green on the same test. Other intact signatures are amber as added,
        // broken ones are red, and any other state is grey, with its Kind put into the text.
        var (tint, chip, word) = signature.State switch
        {
            SignatureState.Intact when signature.WholeDocument && signature.Trusted && signature.CertificateValidThen
                => (GoodColor, "Sig.ChipGood", Loc.T("Sig.StateValid")),
            SignatureState.Intact when signature.WholeDocument
                => (WarnColor, "Sig.ChipUnconfirmed", Loc.T("Sig.StateValid")),
            SignatureState.Intact when signature.SignedLater
                => (signature.Trusted && signature.CertificateValidThen ? GoodColor : WarnColor,
                    "Sig.ChipSignedLater", Loc.T("Sig.StateSignedLater")),
            SignatureState.Intact => (WarnColor, "Sig.ChipAdded", Loc.T("Sig.StateAdded")),
            SignatureState.Broken => (BadColor, "Sig.ChipBroken", Loc.T("Sig.StateBroken")),
            _ => (GreyColor, "Sig.ChipUnchecked", Loc.F("Sig.StateUnchecked", signature.Kind))
        };
        var fore = new SolidColorBrush(tint);
        // The same tint at 14% opacity fills the badge and the chip behind the full-strength icon
        // and text.
        var soft = new SolidColorBrush(tint, 0.14);
        var mark = new PathIcon {Width = 16, Height = 16, Foreground = fore};
        // The icon geometry is bound to the resource, so it follows the resource when it changes.
        mark.Bind(PathIcon.DataProperty, mark.GetResourceObservable("IconCertificate"));
        var badge = new Border
        {
            Width = 32, Height = 32,
            CornerRadius = new(16), Background = soft, VerticalAlignment = VerticalAlignment.Top,
            Child = mark
        };
        var texts = new StackPanel {Spacing = 1, Margin = new(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center};
        // The "signed by" caption appears only when a signer name is known. Otherwise only the
        // unknown-signer text is shown.
        if (signature.Signer.Length > 0)
        {
            var signedBy = new TextBlock {Text = Loc.T("Sig.ApSignedBy"), FontSize = 10.5};
            signedBy.Classes.Add("panetitle");
            texts.Children.Add(signedBy);
        }
        texts.Children.Add(new TextBlock
        {
            Text = signature.Signer.Length > 0 ? signature.Signer : Loc.T("Sig.UnknownSigner"),
            FontSize = 13, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
        });

        var head = new DockPanel();
        DockPanel.SetDock(badge, Dock.Left);
        head.Children.Add(badge);
        head.Children.Add(texts);

        var pill = new Border
        {
            CornerRadius = new(9), Background = soft,
            Padding = new(9, 2, 9, 3), HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = Loc.T(chip), FontSize = 10.5, FontWeight = FontWeight.SemiBold,
                Foreground = fore, TextWrapping = TextWrapping.Wrap
            }
        };
        var line = new Border {Height = 1, Margin = new(0, 2, 0, 1)};
        line.Classes.Add("paneline");
        var lines = new StackPanel {Spacing = 7, Margin = new(11, 11, 12, 12)};
        lines.Children.Add(head);
        lines.Children.Add(pill);
        lines.Children.Add(line);

        // The facts, with small line icons
        void Line(string data, string text, IBrush brush = null)
        {
            var icon = new PathIcon
            {
                Data = PdfIcons.Geometry(data), Width = 12, Height = 12,
                VerticalAlignment = VerticalAlignment.Top
            };
            // A row given a brush uses it. Otherwise the icon follows the PaneHint resource, and
            // the row is appended to the card in the order of the calls.
            if (brush != null) icon.Foreground = brush;
            else icon.Bind(PathIcon.ForegroundProperty, lines.GetResourceObservable("PaneHint"));
            DockPanel row = new() {Margin = new(0, 1)};
            DockPanel.SetDock(icon, Dock.Left);
            row.Children.Add(icon);
            row.Children.Add(new TextBlock {Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap});
            lines.Children.Add(row);
        }
        const string seal = "M6 1.6 A2 2 0 1 1 5.99 1.6 Z M2.2 10.6 C2.2 7.4 9.8 7.4 9.8 10.6";
        const string stamp = "M6 1.4 A4.6 4.6 0 1 1 5.99 1.4 Z M6 3.6 V6 L7.8 7.3";
        // The state row comes first, in the card's own colour, with the wording chosen by the
        // switch above.
        switch (signature.State)
        {
            case SignatureState.Intact: Line("M2.2 6.6 L4.8 9.2 L9.8 3.2", word, fore); break;
            case SignatureState.Broken: Line("M3 3 L9 9 M9 3 L3 9", word, fore); break;
            default: Line("M3 6 H9", word, fore); break;
        }
        if (signature.Time is { } signTime)
        {
            // The signing time is shown in local time using the short general format. A suffix
            // tells whether it comes from a time stamp or from the signer's own clock.
            var when = signTime.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
            Line(stamp, Loc.F("Sig.Time", when) + " " + Loc.T(signature.HasTimeStamp ? "Sig.TimeStamped" : "Sig.TimeLocal"));
        }
        // The rows about the certificate appear only when a signer name is known.
        if (signature.Signer.Length > 0)
        {
            Line(seal, Loc.T(signature.Trusted ? "Sig.Trusted"
                : signature.SelfSigned ? "Sig.SelfSigned" : "Sig.Untrusted"));
            // The expiry warning appears only when the certificate was not valid at signing and
            // both of its dates are known.
            if (!signature.CertificateValidThen && signature.CertificateFrom is { } from
                                                && signature.CertificateUntil is { } until)
                Line("M6 1.8 L10.6 10.2 H1.4 Z M6 5 V7.4 M6 8.7 V8.8",
                    Loc.F("Sig.Expired", from.ToString("d", CultureInfo.CurrentCulture),
                        until.ToString("d", CultureInfo.CurrentCulture)), new SolidColorBrush(WarnColor));
            // The issuer row is left out for self-signed certificates, and when the issuer is
            // empty.
            if (!signature.SelfSigned && signature.Issuer.Length > 0)
                Line("M1.6 5 L6 2 L10.4 5 Z M3 5.2 V9.4 M6 5.2 V9.4 M9 5.2 V9.4 M1.8 10.4 H10.2",
                    Loc.F("Sig.Issuer", signature.Issuer));
        }
        // A blank or whitespace-only reason is skipped, and any other reason is trimmed.
        if (!string.IsNullOrWhiteSpace(signature.Reason))
            Line("M2 3.2 H10 M2 6 H10 M2 8.8 H6.8", Loc.F("Sig.Reason", signature.Reason.Trim()));

        // The state colour runs up the left side of the card
        var bar = new Border {Width = 3, Background = fore};
        DockPanel row = new();
        DockPanel.SetDock(bar, Dock.Left);
        row.Children.Add(bar);
        row.Children.Add(lines);
        Border outer = new() {Margin = new(8, 6, 8, 4)};
        Border clipper = new() {CornerRadius = new(7), Child = row};
        // Clipping to the rounded border cuts the colour bar and the content to the card's
        // corners.
        clipper.ClipToBounds = true;
        outer.Child = clipper;
        outer.Classes.Add("sigcard");
        return outer;
    }

    public event EventHandler<string> Message;

    /// <summary>
    /// True only when a page holds a text selection with an end past its start, so an empty range
    /// counts as no selection.
    /// </summary>
    public bool HasTextSelection => _textPage >= 0 && _textEnd > _textStart;
}
