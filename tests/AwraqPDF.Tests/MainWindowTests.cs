using Avalonia.Headless.XUnit;
using PdfApp.Localization;
using PdfApp.Views;

namespace PdfApp.Tests;

public class MainWindowTests
{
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
