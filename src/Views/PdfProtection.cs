namespace PdfApp.Views;

// A document's protection: passwords, what readers may do, and the encryption
// strength.
internal sealed record PdfProtection(
    string UserPassword,
    string OwnerPassword,
    PdfRights Allowed,
    bool Aes256 = true)
{
    // Whether every flag bit above the two lowest is set, so nothing is withheld.
    public static bool IsFull(uint p)
    {
        // Bits 1 and 2 are forced on, so their state never matters. 0xFFFFFFFC counts as full, but
        // clearing any higher bit, even an unassigned one, makes it not full.
        return (p | 3u) == uint.MaxValue;
    }

    // The rights a document's flags grant, read bit by bit. Revision 3 and later
    // have their own bits for form filling, assembly and high-quality printing;
    // older revisions derive those from the basic bits.
    public static PdfRights FromPermissions(uint p, int revision)
    {
        // Bits are numbered from 1, as in the flag word, so Bit(3) tests mask 4.
        bool Bit(int n) => (p & (1u << (n - 1))) != 0;

        // A document that allows everything is reported as allowing everything, whatever
        // a reader's interpretation of the individual bits would say.
        if (IsFull(p)) return PdfRights.All;

        var r = PdfRights.None;
        if (Bit(3)) r |= PdfRights.Print;
        if (Bit(4)) r |= PdfRights.Change;
        if (Bit(5)) r |= PdfRights.Copy;
        if (Bit(6)) r |= PdfRights.Comment;
        // Any revision below 3, including 0 or a negative value, takes the older branch.
        if (revision >= 3)
        {
            if (Bit(9)) r |= PdfRights.FillForms;
            if (Bit(11)) r |= PdfRights.Assemble;
            // High-quality printing counts only where printing itself is allowed.
            if (Bit(12) && Bit(3)) r |= PdfRights.PrintHigh;
        }
        else
        {
            // The older word has no separate fill bit: commenting or changing the
            // document implies filling forms.
            if (Bit(6) || Bit(4)) r |= PdfRights.FillForms;
            // Assembly follows the change bit, and the single print bit means either
            // kind of printing.
            if (Bit(4)) r |= PdfRights.Assemble;
            if (Bit(3)) r |= PdfRights.PrintHigh;
        }
        return r;
    }
}
