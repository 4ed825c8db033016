using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Avalonia;
using PdfApp.Views;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;
using static PdfApp.Views.PdfiumDocument;

namespace PdfApp.Tests;

public class PdfiumDocumentTests
{
    static T Read<T>(byte[] pdf, Func<PdfiumDocument, T> read)
    {
        lock (Gate)
        {
            using var document = new PdfiumDocument(pdf);
            return read(document);
        }
    }

    static PdfDocument Modify(byte[] pdf) => PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);

    /// <summary>Whether anything is drawn in an area given in fractions of the picture.</summary>
    static bool Ink((int Width, int Height, byte[] Pixels) picture, double x, double y, double w, double h)
    {
        for (var row = (int)(y * picture.Height); row < (y + h) * picture.Height; row++)
            for (var column = (int)(x * picture.Width); column < (x + w) * picture.Width; column++)
                if (picture.Pixels[(row * picture.Width + column) * 4 + 3] > 0)
                    return true;
        return false;
    }

    [Fact]
    public void APageRendersToItsSizeWithInkWhereTheTextIs()
    {
        var (page, part) = Read(Samples.Pdf("Hello"), d => (d.Render(0, 2, true, true), d.RenderPart(0, 2, 100, 150, 200, 60, true)));
        Assert.Equal((1190, 1684), (page.Width, page.Height));
        // 24-point text on a baseline 100 points from the top, from 72 points in; nothing below it.
        Assert.True(Ink(page, 72 / 595.0, 78 / 842.0, 60 / 595.0, 22 / 842.0));
        Assert.False(Ink(page, 0, 0.2, 1, 0.8));
        // The magnifier's part is those same pixels.
        for (var row = 0; row < 60; row++)
            Assert.Equal(page.Pixels[(((150 + row) * 1190 + 100) * 4)..][..800], part[(row * 800)..][..800]);
    }

    [Fact]
    public void WithoutCommentsAHighlightIsLeftOutAndAFormFieldKept()
    {
        var pdf = PdfAnnotationWriter.WriteToBytes(Samples.Pdf("text"),
        [
            new SavedHighlight(0, new Rect(0.5, 0.5, 0.3, 0.05)),
            new SavedNewField(0, new Rect(0.1, 0.7, 0.05, 0.05), FieldKind.CheckBox, "Agree", ["Yes"], [], 0, "Yes", 0, null),
        ]);
        var (shown, hidden, again) = Read(pdf, d => (d.Render(0, 1, true, true), d.Render(0, 1, true, false), d.Render(0, 1, true, true)));
        Assert.True(Ink(shown, 0.5, 0.5, 0.3, 0.05));
        Assert.False(Ink(hidden, 0.5, 0.5, 0.3, 0.05));
        Assert.True(Ink(hidden, 0.1, 0.7, 0.05, 0.05));
        // The highlight's own flags are given back after the drawing.
        Assert.Equal(shown.Pixels, again.Pixels);
    }

    [Fact]
    public void PageSizesAreAsShown()
    {
        using var document = Modify(Samples.Pdf(["wide", "turned"], [(842, 595), (595, 842)]));
        document.Pages[1].Elements["/Rotate"] = new PdfInteger(90);
        var sizes = Read(Samples.Save(document), d => (d.PageSize(0), d.PageSize(1)));
        Assert.Equal(((842d, 595d), (842d, 595d)), sizes);
    }

    [Fact]
    public void ANestedOutlineReadsBack()
    {
        using var document = Modify(Samples.Pdf("one", "two", "three"));
        var chapter = document.Outlines.Add("الفصل الأول", document.Pages[0], true);
        chapter.Outlines.Add("Section", document.Pages[2]).Top = 210.5;
        var closed = document.Outlines.Add("Closed", document.Pages[1], false);
        closed.Outlines.Add("Inside", document.Pages[1]);
        // PDFsharp 6.2.4 leaves out the /Count that tells an entry open (positive) or closed.
        chapter.Elements["/Count"] = new PdfInteger(1);
        closed.Elements["/Count"] = new PdfInteger(-1);
        var outline = Read(Samples.Save(document), d => d.Bookmarks());
        Assert.Equal([("الفصل الأول", 0, true), ("Closed", 1, false)], outline.Select(b => (b.Title, b.Page, b.Open)));
        var section = Assert.Single(outline[0].Children);
        Assert.Equal(("Section", 2), (section.Title, section.Page));
        Assert.Equal(0.75, section.Top!.Value, 3);
        Assert.Equal("Inside", Assert.Single(outline[1].Children).Title);
    }

    [Fact]
    public void CommentsAndLinksOfAPageReadBack()
    {
        var annotated = PdfAnnotationWriter.WriteToBytes(Samples.Pdf("one", "two"),
        [
            new SavedNote(0, new Rect(0.1, 0.25, 0.05, 0.05), "Check this"),
            new SavedHighlight(0, new Rect(0.2, 0.5, 0.3, 0.05)),
            new SavedLink(0, new Rect(0.6, 0.1, 0.2, 0.05), "https://example.com/", -1),
            new SavedLink(0, new Rect(0.6, 0.3, 0.2, 0.05), null, 1),
        ]);
        using var document = Modify(annotated);
        var note = (PdfDictionary)((PdfReference)document.Pages[0].Elements.GetArray("/Annots")!.Elements[0]).Value;
        note.Elements["/T"] = new PdfString("أمل", PdfStringEncoding.Unicode);
        var (comments, links) = Read(Samples.Save(document), d => (d.Comments(0), d.Links(0)));
        Assert.Equal([("Text", "Check this", "أمل"), ("Highlight", "", "")], comments.Select(c => (c.Kind, c.Text, c.Author)));
        Assert.InRange(comments[0].Top, 0.24, 0.26);
        Assert.InRange(comments[1].Top, 0.49, 0.51);
        Assert.Equal([("https://example.com/", -1), (null, 1)], links.Select(l => (l.Uri, l.TargetPage)));
        Assert.Equal((0.6, 0.3, 0.2, 0.05), (Math.Round(links[1].X, 3), Math.Round(links[1].Y, 3), Math.Round(links[1].Width, 3), Math.Round(links[1].Height, 3)));
    }

    [Fact]
    public void AnEncryptedFileUnlocksWithItsPasswords()
    {
        using var document = Modify(Samples.Pdf("secret"));
        document.SecuritySettings.UserPassword = "user";
        document.SecuritySettings.OwnerPassword = "owner";
        document.SecuritySettings.PermitPrint = false;
        document.SecuritySettings.PermitExtractContent = false;
        document.SecurityHandler.SetEncryptionToV5();
        var pdf = Samples.Save(document);
        lock (Gate)
        {
            Assert.Equal(LockState.NeedsPassword, Unlock(pdf, null).State);
            Assert.Equal(LockState.NeedsPassword, Unlock(pdf, "wrong").State);
            var user = Unlock(pdf, "user");
            Assert.Equal(LockState.Unlocked, user.State);
            Assert.Equal((user.Permissions, 6), (user.UserPermissions, user.Revision));
            Assert.Equal(PdfRights.All & ~(PdfRights.Print | PdfRights.PrintHigh | PdfRights.Copy),
                PdfProtection.FromPermissions(user.Permissions, user.Revision));
            var plain = Unlock(user.Plain!, null);
            Assert.Equal((LockState.NotEncrypted, null), (plain.State, plain.Plain));
            Assert.Equal(1, Read(user.Plain!, d => d.PageCount));
            // The owner password allows everything; what others may do comes from the file.
            var owner = Unlock(pdf, "owner");
            Assert.True(PdfProtection.IsFull(owner.Permissions));
            Assert.Equal(user.Permissions, owner.UserPermissions);
            Assert.Equal(LockState.Broken, Unlock("not a PDF"u8.ToArray(), null).State);
        }
    }

    [Fact]
    public void ASignatureMadeWithPdfSharpReadsBackIntact()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Test Signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        using var document = Modify(Samples.Pdf("signed text"));
        DigitalSignatureHandler.ForDocument(document, new PdfSharpDefaultSigner(certificate, PdfMessageDigestType.SHA256, null),
            new DigitalSignatureOptions { Reason = "Approved" });
        var pdf = Samples.Save(document);

        var signature = Assert.Single(Read(pdf, d => d.Signatures()));
        Assert.Equal(4, signature.ByteRange.Length);
        Assert.Equal((0, pdf.Length), (signature.ByteRange[0], signature.ByteRange[2] + signature.ByteRange[3]));
        Assert.Equal(("adbe.pkcs7.detached", "Approved"), (signature.SubFilter, signature.Reason));
        var read = Assert.Single(PdfSignatures.Read(pdf));
        Assert.Equal((SignatureState.Intact, true, "Test Signer"), (read.State, read.WholeDocument, read.Signer));

        // One changed digit of a signed date breaks it.
        pdf[pdf.AsSpan().IndexOf("(D:"u8) + 3] ^= 1;
        Assert.Equal(SignatureState.Broken, Assert.Single(PdfSignatures.Read(pdf)).State);
    }
}
