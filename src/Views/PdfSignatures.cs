using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace PdfApp.Views;

/// <summary>
///     The signatures of a document, and whether each one still holds. A signature covers everything in
///     the document <em>except its own value</em>; <c>ByteRange</c> says which part is which. Checking
///     one is re-reading those parts and asking the certificate.
/// </summary>
/// <remarks>
///     <para>
///         <b>
///             This says whether the signed bytes are unchanged. It says nothing about whether to trust
///             the signer, and the difference is spelled out in <see cref="PdfSignatureInfo.Trusted" />.
///         </b>
///     </para>
/// </remarks>
internal static class PdfSignatures
{
    /// <summary>
    ///     The object identifier of an RFC 3161 time-stamp token, OID
    ///     1.2.840.113549.1.9.16.2.14. It travels as an <i>unsigned</i> attribute of a signature —
    ///     meaning it may be added afterwards, by the timestamping authority, which is exactly why
    ///     <see cref="PdfSignatureInfo.HasTimeStamp" /> matters.
    /// </summary>
    private const string TimeStampToken = "1.2.840.113549.1.9.16.2.14";

    /// <summary>
    ///     Every signature in the document, each checked against the bytes of the file.
    /// </summary>
    public static List<PdfSignatureInfo> Read(byte[] file, string? password = null)
    {
        List<RawSignature> raw;
        lock (PdfiumDocument.Gate)
        {
            using var document = new PdfiumDocument(file, password);
            raw = document.Signatures();
        }

        var signatures = raw.Where(signature => signature.Contents.Length > 0 || signature.ByteRange.Length > 0)
            .Select(signature => Check(file, signature))
            .ToList();

        // When one valid signature covers the whole file, the other valid ones that cover only part of
        // it were made over an earlier revision and are marked as such rather than read as broken.
        if (signatures.Any(signature => signature is { State: SignatureState.Intact, WholeDocument: true }))
        {
            for (var i = 0; i < signatures.Count; i++)
            {
                var s = signatures[i];
                if (s is { State: SignatureState.Intact, WholeDocument: false })
                {
                    signatures[i] = s with { SignedLater = true };
                }
            }
        }

        return signatures;
    }

    /// <summary>
    ///     Whether one signature still holds: first which part of the file the signed bytes were taken
    ///     from, then whether they were changed, then whether the certificate is one to believe.
    /// </summary>
    private static PdfSignatureInfo Check(byte[] file, RawSignature raw)
    {
        var signed = ParsePdfDate(raw.Time);
        var unverified = new PdfSignatureInfo(string.Empty, string.Empty, signed, raw.Reason, raw.SubFilter,
            SignatureState.Unchecked, false, false, false, false, false, null, null);
        if (!TryRanges(file, raw.ByteRange, out var plain, out var whole))
        {
            return unverified with { State = SignatureState.Broken };
        }

        var der = TrimDer(raw.Contents);
        if (der is null)
        {
            return unverified with { State = SignatureState.Broken, WholeDocument = whole };
        }

        SignedCms cms;
        SignatureState state;
        try
        {
            switch (raw.SubFilter)
            {
                case "adbe.pkcs7.detached":
                case "ETSI.CAdES.detached":
                {
                    // Detached: the certificate here, what was signed there. Checked against that.
                    cms = new SignedCms(new ContentInfo(plain), true);
                    cms.Decode(der);
                    state = Verified(cms) ? SignatureState.Intact : SignatureState.Broken;
                    break;
                }
                case "adbe.pkcs7.sha1":
                {
                    // The old form: the signed content is the SHA-1 of the signed bytes.
                    cms = new SignedCms();
                    cms.Decode(der);
                    var covered = cms.ContentInfo.Content;
                    state = Verified(cms) && covered.AsSpan().SequenceEqual(SHA1.HashData(plain))
                        ? SignatureState.Intact
                        : SignatureState.Broken;
                    break;
                }
                default:
                {
                    cms = new SignedCms();
                    cms.Decode(der);
                    state = SignatureState.Unchecked;
                    break;
                }
            }
        }
        catch (Exception)
        {
            return unverified with { WholeDocument = whole };
        }

        var result = unverified with { State = state, WholeDocument = whole };
        if (cms.SignerInfos.Count == 0 || cms.SignerInfos[0].Certificate is not { } certificate)
        {
            return result;
        }

        var signer = cms.SignerInfos[0];
        foreach (var attribute in signer.SignedAttributes)
        {
            if (attribute.Values.Count > 0 && attribute.Values[0] is Pkcs9SigningTime signingTime)
            {
                signed = new DateTimeOffset(DateTime.SpecifyKind(signingTime.SigningTime, DateTimeKind.Utc));
            }
        }

        var timestamped = signer.UnsignedAttributes.Cast<CryptographicAttributeObject>()
            .Any(attribute => attribute.Oid?.Value == TimeStampToken);

        var when = (signed ?? DateTimeOffset.Now).UtcDateTime;
        return result with
        {
            Signer = NameOf(certificate),
            Issuer = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: true),
            Time = signed,
            Trusted = IsTrusted(certificate, cms.Certificates, when),
            CertificateValidThen = when >= certificate.NotBefore.ToUniversalTime()
                                   && when <= certificate.NotAfter.ToUniversalTime(),
            SelfSigned = certificate.SubjectName.RawData.AsSpan()
                .SequenceEqual(certificate.IssuerName.RawData),
            HasTimeStamp = timestamped,
            CertificateFrom = certificate.NotBefore,
            CertificateUntil = certificate.NotAfter
        };
    }

    /// <summary>Whether the signature value verifies; the certificate chain is not checked here.</summary>
    private static bool Verified(SignedCms cms)
    {
        try
        {
            cms.CheckSignature(true);
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    ///     The bytes a signature covers, in file order, and whether that is the whole of the file with
    ///     only the signature value taken out. <c>ByteRange</c> is pairs of offset and length; checking
    ///     it is what stops a signed document from having more appended to it without the signature
    ///     noticing. Ranges that run backwards or off the end are refused outright.
    /// </summary>
    private static bool TryRanges(byte[] file, int[] ranges, out byte[] signed, out bool whole)
    {
        signed = [];
        whole = false;
        if (ranges.Length < 2 || ranges.Length % 2 != 0)
        {
            return false;
        }

        long total = 0;
        long end = 0;
        for (var i = 0; i < ranges.Length; i += 2)
        {
            long offset = ranges[i], length = ranges[i + 1];
            if (offset < end || length < 0 || offset + length > file.Length)
            {
                return false;
            }

            end = offset + length;
            total += length;
        }

        if (total > int.MaxValue - 64)
        {
            return false;
        }

        signed = new byte[total];
        var at = 0;
        for (var i = 0; i < ranges.Length; i += 2)
        {
            Buffer.BlockCopy(file, ranges[i], signed, at, ranges[i + 1]);
            at += ranges[i + 1];
        }

        // The covers-the-whole-file claim is only made when there are exactly the two parts that
        // signing produces — everything before the signature and everything after it — and the hole
        // between them is exactly the `<hex>` value. Anything else is some part of the file.
        if (ranges.Length == 4 && ranges[0] == 0 && ranges[2] + (long)ranges[3] == file.Length)
        {
            var from = ranges[1];
            var to = ranges[2];
            whole = to - from >= 2 && file[from] == '<' && file[to - 1] == '>'
                    && HexOnly(file, from + 1, to - 1);
        }

        return true;
    }

    private static bool HexOnly(byte[] file, int from, int to)
    {
        for (var i = from; i < to; i++)
        {
            var b = file[i];
            if (b is not ((>= (byte)'0' and <= (byte)'9') or (>= (byte)'A' and <= (byte)'F')
                or (>= (byte)'a' and <= (byte)'f') or (9 or 10 or 13 or 32)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    ///     The <i>Contents</i> string carries the signature and then zero bytes out to a fixed size,
    ///     which lets the document be signed before the signature exists. CMS decoding takes that
    ///     padding as trailing junk and refuses the whole signature; this cuts the one top-level value
    ///     out and no more.
    /// </summary>
    private static byte[]? TrimDer(byte[] contents)
    {
        if (contents.Length < 4 || contents[0] != 0x30)
        {
            return null;
        }

        long body;
        int header;
        if (contents[1] < 0x80)
        {
            body = contents[1];
            header = 2;
        }
        else
        {
            var octets = contents[1] & 0x7F;
            if (octets is > 4 or 0 || contents.Length < 2 + octets)
            {
                return contents;
            }

            body = 0;
            for (var i = 0; i < octets; i++)
            {
                body = (body << 8) | contents[2 + i];
            }

            header = 2 + octets;
        }

        var total = header + body;
        return total > contents.Length ? null : contents[..(int)total].ToArray();
    }

    /// <summary>
    ///     Whether the signing certificate chains to something trusted on this machine. This is what
    ///     "Trusted" means in the Signatures list and it is worth saying what it does not mean: chaining
    ///     is about <em>issuers</em>, not signers, so it says nothing about whether the certificate was
    ///     handed to the right person. Revocation is not checked and nothing is downloaded.
    /// </summary>
    internal static bool IsTrusted(X509Certificate2 certificate, X509Certificate2Collection extra, DateTime when)
    {
        try
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.DisableCertificateDownloads = true;
            chain.ChainPolicy.VerificationTime = when;
            chain.ChainPolicy.VerificationTimeIgnored = false;
            chain.ChainPolicy.ExtraStore.AddRange(extra);
            return chain.Build(certificate);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>The common name on a certificate, or its whole subject when it has none.</summary>
    public static string NameOf(X509Certificate2 certificate)
    {
        var name = certificate.GetNameInfo(X509NameType.SimpleName, false);
        return string.IsNullOrWhiteSpace(name) ? certificate.Subject : name;
    }

    /// <summary>
    ///     A PDF date — <c>D:YYYYMMDDHHmmSS+HH'mm'</c> — as a moment. Every part past the year is
    ///     optional, and the apostrophes in the zone part are ignored.
    /// </summary>
    internal static DateTimeOffset? ParsePdfDate(string text)
    {
        text = text.Trim();
        if (text.StartsWith("D:", StringComparison.Ordinal))
        {
            text = text[2..];
        }

        var digits = new string(text.TakeWhile(char.IsAsciiDigit).ToArray());
        int Part(int start, int length, int fallback)
        {
            return digits.Length < start + length
                ? fallback
                : int.Parse(digits.AsSpan(start, length), System.Globalization.CultureInfo.InvariantCulture);
        }

        if (digits.Length < 4)
        {
            return null;
        }

        try
        {
            var offset = TimeSpan.Zero;
            var zone = text[digits.Length..].Replace("'", string.Empty);
            if (zone.Length >= 3 && zone[0] is '+' or '-')
            {
                var hours = int.Parse(zone.AsSpan(1, 2), System.Globalization.CultureInfo.InvariantCulture);
                var minutes = zone.Length >= 5
                    ? int.Parse(zone.AsSpan(3, 2), System.Globalization.CultureInfo.InvariantCulture)
                    : 0;
                offset = new TimeSpan(hours, minutes, 0);
                if (zone[0] == '-')
                {
                    offset = -offset;
                }
            }

            return new DateTimeOffset(Part(0, 4, 1), Part(4, 2, 1), Part(6, 2, 1), Part(8, 2, 0),
                Part(10, 2, 0), Part(12, 2, 0), offset);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
