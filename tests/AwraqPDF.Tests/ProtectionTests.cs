using PdfApp.Views;

namespace PdfApp.Tests;

public class ProtectionTests
{
    // The permission word of revision 3+: bits 1-2 and 7-8 are reserved as set.
    static uint Word(params int[] bits) => bits.Aggregate(0xFFFFF0C0u, (p, b) => p | 1u << (b - 1));

    [Fact]
    public void PermissionsReadBackAsRights()
    {
        Assert.Equal(PdfRights.All, PdfProtection.FromPermissions(uint.MaxValue, 4));
        Assert.True(PdfProtection.IsFull(uint.MaxValue - 3));
        Assert.Equal(PdfRights.Print | PdfRights.PrintHigh | PdfRights.Copy,
            PdfProtection.FromPermissions(Word(3, 5, 12), 4));
        // High-quality printing needs printing itself.
        Assert.Equal(PdfRights.Copy, PdfProtection.FromPermissions(Word(5, 12), 4));
        Assert.Equal(PdfRights.FillForms | PdfRights.Assemble, PdfProtection.FromPermissions(Word(9, 11), 3));
        // Revision 2 derives filling and assembly from the change bit.
        Assert.Equal(PdfRights.Change | PdfRights.FillForms | PdfRights.Assemble,
            PdfProtection.FromPermissions(Word(4), 2));
    }
}
