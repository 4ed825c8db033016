using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using PdfApp.Views;
using PdfSharp.Pdf;
using SkiaSharp;

namespace PdfApp.Tests;

public class SigningTests
{
    const string Password = "open sesame";
    static readonly Lazy<X509Certificate2> Id = new(() => LoadId(Password));
    static readonly SignRequest Invisible = new("Approved", "Cairo", "me@example.org", -1, null, null);
    // Right half of the second page's top, with a red picture.
    static readonly SignRequest Visible = new("Checked", "Alexandria", "", 1, new Avalonia.Rect(0.5, 0.1, 0.3, 0.1), RedPng());

    static X509Certificate2 LoadId(string password)
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, DigitalId.Create("Test Signer", "Awraq", "", "eg", 1, Password));
            return DigitalId.Load(path, password);
        }
        finally
        {
            File.Delete(path);
        }
    }

    static byte[] RedPng()
    {
        using var bitmap = new SKBitmap(60, 20);
        bitmap.Erase(SKColors.Red);
        return bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    [Fact]
    public void InvisibleSignatureIsIntactOverTheWholeFile()
    {
        var pdf = Samples.Pdf("one");
        foreach (var signed in new[] { PageTools.SignAppended(pdf, Id.Value, Invisible), PageTools.Sign(pdf, Id.Value, Invisible, null) })
        {
            var signature = Assert.Single(PdfSignatures.Read(signed));
            Assert.Equal((SignatureState.Intact, true, "Test Signer", "Approved"),
                (signature.State, signature.WholeDocument, signature.Signer, signature.Reason));
        }
    }

    [Fact]
    public void VisibleSignatureLandsOnTheChosenPageAndArea()
    {
        var pdf = Samples.Pdf("one", "two");
        foreach (var signed in new[] { PageTools.SignAppended(pdf, Id.Value, Visible), PageTools.Sign(pdf, Id.Value, Visible, null) })
        {
            Assert.Equal(SignatureState.Intact, Assert.Single(PdfSignatures.Read(signed)).State);
            using var document = Samples.Open(signed);
            Assert.Empty(Samples.Subtypes(document, 0));
            Assert.Equal(["Widget"], Samples.Subtypes(document, 1).Select(s => s.TrimStart('/')));
            lock (PdfiumDocument.Gate)
            {
                using var pdfium = new PdfiumDocument(signed);
                var (width, height, pixels) = pdfium.Render(1, 0.5, annotations: true, comments: true);
                // BGRA at a fraction of the page shown, top left first.
                byte[] At(double x, double y) => pixels.AsSpan(((int)(y * height) * width + (int)(x * width)) * 4, 4).ToArray();
                Assert.Equal(new byte[] { 0, 0, 255, 255 }, At(0.65, 0.15));
                Assert.NotEqual(new byte[] { 0, 0, 255, 255 }, At(0.65, 0.25));
                Assert.NotEqual(new byte[] { 0, 0, 255, 255 }, At(0.45, 0.15));
            }
        }
    }

    [Fact]
    public void OneChangedByteInTheSignedRangeBreaksTheSignature()
    {
        var signed = PageTools.SignAppended(Samples.Pdf("one"), Id.Value, Invisible);
        // The reason, written after the signature value: "Approved" becomes "Approvee".
        var at = signed.AsSpan().IndexOf(Encoding.ASCII.GetBytes(Convert.ToHexString("Approved"u8)));
        signed[at + 15] = (byte)'5';
        Assert.Equal(SignatureState.Broken, Assert.Single(PdfSignatures.Read(signed)).State);
    }

    [Fact]
    public void AppendingKeepsEarlierSignaturesWhileRewritingBreaksThem()
    {
        var first = PageTools.SignAppended(Samples.Pdf("one", "two"), Id.Value, Invisible);
        var both = PdfSignatures.Read(PageTools.SignAppended(first, Id.Value, Visible));
        Assert.Equal([(SignatureState.Intact, false, "Approved"), (SignatureState.Intact, true, "Checked")],
            both.Select(s => (s.State, s.WholeDocument, s.Reason)));
        Assert.True(both[0].SignedLater);

        var rewritten = PdfSignatures.Read(PageTools.Sign(first, Id.Value, Visible, null));
        Assert.Equal([SignatureState.Broken, SignatureState.Intact], rewritten.Select(s => s.State));
    }

    [Fact]
    public void OnlyUnencryptedFilesTakeAnAppendedSignature()
    {
        var protection = new PdfProtection("user", "owner", PdfRights.Print);
        var encrypted = PageTools.Sign(Samples.Pdf("one"), Id.Value, Invisible, protection);
        // The rewrite signs and encrypts, and opens with the user password.
        Assert.Equal(SignatureState.Intact, Assert.Single(PdfSignatures.Read(encrypted, "user")).State);
        Assert.False(PageTools.CanAppendSignature(encrypted));
        Assert.Throws<NotSupportedException>(() => PageTools.SignAppended(encrypted, Id.Value, Invisible));
        Assert.False(PageTools.CanAppendSignature(Encoding.ASCII.GetBytes("%PDF-1.4\nno cross reference\n")));
    }

    [Fact]
    public void AFileWithACrossReferenceStreamIsExtendedWithOne()
    {
        var pdf = XrefStreamPdf();
        Assert.True(PageTools.CanAppendSignature(pdf));
        var twice = PageTools.SignAppended(PageTools.SignAppended(pdf, Id.Value, Invisible), Id.Value, Visible with { Page = 0 });
        Assert.Equal([SignatureState.Intact, SignatureState.Intact], PdfSignatures.Read(twice).Select(s => s.State));
        Assert.True(new RawPdf(twice).UsesXrefStream);
        Assert.Equal(3, Encoding.Latin1.GetString(twice).Split("/Type /XRef").Length - 1);
    }

    [Fact]
    public void ACreatedIdLoadsWithItsPasswordAndSigns()
    {
        Assert.True(Id.Value.HasPrivateKey);
        Assert.True(DigitalId.CanSign(Id.Value));
        Assert.Equal("Test Signer", PdfSignatures.NameOf(Id.Value));
        Assert.ThrowsAny<CryptographicException>(() => LoadId("wrong"));
        Assert.Equal(SignatureState.Intact,
            Assert.Single(PdfSignatures.Read(PageTools.SignAppended(Samples.Pdf("one"), Id.Value, Invisible))).State);
    }

    /// <summary>A one-page PDF whose cross reference is a stream, as PDFsharp does not write one.</summary>
    static byte[] XrefStreamPdf()
    {
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R >>",
            "<< /Length 20 >>\nstream\n0 0 1 rg 72 72 9 9 re f\nendstream"
        ];
        var text = new StringBuilder("%PDF-1.5\n");
        var rows = new List<byte> { 0, 0, 0, 0, 0, 255, 255 };
        for (var i = 0; i <= objects.Length; i++)
        {
            rows.AddRange([1, (byte)(text.Length >> 24), (byte)(text.Length >> 16), (byte)(text.Length >> 8), (byte)text.Length, 0, 0]);
            if (i < objects.Length) text.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var start = text.Length;
        text.Append($"5 0 obj\n<< /Type /XRef /Size 6 /W [1 4 2] /Root 1 0 R /Length {rows.Count} >>\nstream\n");
        return [.. Encoding.Latin1.GetBytes(text.ToString()), .. rows,
            .. Encoding.Latin1.GetBytes($"\nendstream\nendobj\nstartxref\n{start}\n%%EOF\n")];
    }
}
