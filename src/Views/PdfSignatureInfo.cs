namespace PdfApp.Views;

/// <summary>One digital signature, already evaluated: what the document says of who signed, what the operating
/// system says of the signer's certificate, and whether the signed bytes are intact. The view shows the
/// evaluation; it does not recompute it.</summary>
/// <param name="Signer">The certificate subject's common name.</param>
/// <param name="Issuer">The issuing certificate authority's common name.</param>
/// <param name="Time">What the signer's own clock said at signing, <see langword="null"/> when the signature
/// carries none. The signer's clock, not proof of when.</param>
/// <param name="Reason">The free text stating why it was signed, or <see langword="null"/> when empty.</param>
/// <param name="Kind">"adbe.pkcs7.detached", "adbe.pkcs7.sha1", "ETSI.CAdES.detached" and so on.</param>
/// <param name="State">What the signed bytes say of the file now.</param>
/// <param name="WholeDocument">Whether the record claims to cover the whole file.</param>
/// <param name="Trusted">Whether the operating system validated the certificate's path.</param>
/// <param name="CertificateValidThen">Whether the certificate was within its validity window at signing.</param>
/// <param name="SelfSigned">Whether subject and issuer are the same name.</param>
/// <param name="HasTimeStamp">Whether an RFC 3161 timestamp accompanies the signature.</param>
/// <param name="CertificateFrom">Validity window start, UTC.</param>
/// <param name="CertificateUntil">Validity window end, UTC.</param>
internal sealed record PdfSignatureInfo(
    string Signer,
    string Issuer,
    System.DateTimeOffset? Time,
    string? Reason,
    string Kind,
    SignatureState State,
    bool WholeDocument,
    bool Trusted,
    bool CertificateValidThen,
    bool SelfSigned,
    bool HasTimeStamp,
    System.DateTime? CertificateFrom,
    System.DateTime? CertificateUntil)
{
    /// <summary>Whether a later signature covers this one; not part of the construction.</summary>
    public bool SignedLater { get; init; }
}
