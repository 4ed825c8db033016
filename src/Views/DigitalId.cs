using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfApp.Views;

/// <summary>
///     Digital IDs: a certificate and its key, either one the user already has or one made here so
///     there is something to sign with at all. A new ID is written as PKCS#12 with both the
///     certificate and the key inside.
/// </summary>
/// <remarks>
///     <para><b>What this does not offer is a certificate that means something to anyone else.</b></para>
///     <para>
///         An ID made here is signed by itself. It produces signatures that verify exactly like any
///         other — <i>this is the document these bytes are over</i> — and it is trusted by nobody but
///         whoever made it, because a verifier believes a certificate precisely when someone it
///         already trusts issued it. If a document needs to be relied on by people who did not make
///         it, the ID has to come from a certificate authority.
///     </para>
/// </remarks>
internal static class DigitalId
{
    /// <summary>
    ///     The uses a certificate has to claim, one of them, before it is offered for signing.
    /// </summary>
    private static readonly string[] DocumentUses =
    [
        "1.3.6.1.5.5.7.3.4", "1.3.6.1.5.5.7.3.36", "1.3.6.1.4.1.311.10.3.12",
        "1.2.840.113583.1.1.5", "2.5.29.37.0"
    ];

    public static X509Certificate2 Load(string path, string password)
    {
        // EphemeralKeySet keeps the loaded key out of any on-disk key store, but macOS does not
        // support it, so the default key set is used there.
        var storage = OperatingSystem.IsMacOS() ? X509KeyStorageFlags.DefaultKeySet : X509KeyStorageFlags.EphemeralKeySet;
        return X509CertificateLoader.LoadPkcs12FromFile(path, password, storage);
    }

    /// <summary>
    ///     Certificates in the operating system's own store that have a key to go with them and can
    ///     sign. The store is CurrentUser's <c>My</c>, which on Windows is where a smart-card or ID
    ///     -device certificate lands — this is the store .NET itself reads.
    /// </summary>
    /// <remarks>
    ///     What it takes is limited on purpose. A certificate with no private key cannot sign anything
    ///     and is left out; one not <em>yet</em> valid or already expired is left out, because the
    ///     signature on it would say the certificate is no good now regardless of what the signer
    ///     believes.
    /// </remarks>
    public static List<X509Certificate2> FromStore()
    {
        var found = new List<X509Certificate2>();
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // OpenExistingOnly never creates the store; a missing one throws and ends up as an
            // empty list.
            store.Open(OpenFlags.OpenExistingOnly);
            var now = DateTime.Now;
            foreach (var certificate in store.Certificates)
            {
                // NotBefore and NotAfter are in local time, which is why the comparison uses
                // DateTime.Now rather than UtcNow.
                if (certificate.HasPrivateKey && now >= certificate.NotBefore && now <= certificate.NotAfter
                    && CanSign(certificate) && MeantForDocuments(certificate))
                {
                    found.Add(certificate);
                }
                else
                {
                    // Rejected certificates are disposed here, and the kept ones pass to the
                    // caller, who owns and must dispose them.
                    certificate.Dispose();
                }
            }
        }
        catch
        {
            // No store to read — a headless session — is the same answer as an empty one.
        }

        // The order is by display name, ignoring case under the current culture, so the list reads
        // the same whichever order the store enumerates in.
        return found.OrderBy(PdfSignatures.NameOf, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    ///     Whether the certificate's key usage allows signing; one without a key-usage extension is not
    ///     limited.
    /// </summary>
    public static bool CanSign(X509Certificate2 certificate)
    {
        foreach (var extension in certificate.Extensions)
        {
            if (extension is X509KeyUsageExtension usage)
            {
                // Only the first key-usage extension is looked at, and either flag alone is enough
                // to count as able to sign.
                return (usage.KeyUsages
                        & (X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature)) != 0;
            }
        }

        return true;
    }

    /// <summary>
    ///     Whether the certificate claims a use a signature is made under — and so whether it should be
    ///     offered for one. A signature made under an ID that does not claim it is one a verifier may
    ///     not accept, so the mistake is better stopped here than explained after.
    /// </summary>
    /// <remarks>
    ///     A certificate with no extended-key-usage list claims nothing in particular and is taken as
    ///     able to sign for anything.
    /// </remarks>
    private static bool MeantForDocuments(X509Certificate2 certificate)
    {
        foreach (var extension in certificate.Extensions)
        {
            if (extension is X509EnhancedKeyUsageExtension uses)
            {
                // Only the first extended-key-usage extension decides, and one matching use is
                // enough.
                return uses.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>()
                    .Any(use => DocumentUses.Contains(use.Value));
            }
        }

        return true;
    }

    /// <summary>
    ///     A new 2048-bit RSA key, a self-signed certificate for it, and the two packaged as PKCS#12
    ///     with both inside — one file to back up and hand over.
    /// </summary>
    /// <param name="name">Common name — the name a signature block shows.</param>
    /// <param name="organization">Optional.</param>
    /// <param name="email">Optional.</param>
    /// <param name="country">Optional, an ISO-3166 two-letter code.</param>
    /// <param name="years">How long the certificate stands for.</param>
    /// <param name="password">Protects the key in the saved file.</param>
    public static byte[] Create(string name, string organization, string email, string country, int years,
        string password)
    {
        var attributes = new X500DistinguishedNameBuilder();
        attributes.AddCommonName(name);
        if (!string.IsNullOrWhiteSpace(organization))
        {
            attributes.AddOrganizationName(organization.Trim());
        }

        if (!string.IsNullOrWhiteSpace(email))
        {
            attributes.AddEmailAddress(email.Trim());
        }

        if (!string.IsNullOrWhiteSpace(country))
        {
            // The code is stored upper-cased, so " de " becomes "DE".
            attributes.AddCountryOrRegion(country.Trim().ToUpperInvariant());
        }

        using var key = RSA.Create(2048);
        var request = new CertificateRequest(attributes.Build(), key, HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        // A signing certificate must not be usable as a CA, and its key usages say what it may do.
        // A subject-key identifier is what a chain built elsewhere can match against.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        // A few minutes are allowed for clock skew, so the certificate is not already not yet valid.
        var start = DateTimeOffset.Now.AddMinutes(-5);
        // The lifetime is held to 1–20 years, so a years of 0 gives one year and 50 gives twenty,
        // counted from the backdated start.
        using var created = request.CreateSelfSigned(start, start.AddYears(Math.Clamp(years, 1, 20)));
        // The certificate carries the private key from the request, so the export holds both; the
        // RSA object is disposed only after this returns.
        return created.ExportPkcs12(Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, password);
    }
}
