using System.Xml.Linq;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using PdfApp.Localization;

namespace PdfApp.Tests;

public class LocalizationTests
{
    static HashSet<string> Keys(string language)
    {
        var file = Path.Combine(AppContext.BaseDirectory, "../../../../../src/Localization", $"Strings.{language}.axaml");
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        return XDocument.Load(file).Root!.Elements().Select(e => (string)e.Attribute(x + "Key")!).ToHashSet();
    }

    [Fact]
    public void BothTablesHoldTheSameKeys()
    {
        var english = Keys("en");
        Assert.True(english.Count > 1000);
        Assert.Equal(english.Order(), Keys("ar").Order());
    }

    [AvaloniaFact]
    public void SwitchingLanguageChangesTextAndDirection()
    {
        Loc.SetLanguage(Loc.English);
        Assert.Equal("OK", Loc.T("Btn.Ok"));
        Assert.Equal(FlowDirection.LeftToRight, Loc.FlowDirection);
        Loc.SetLanguage(Loc.Arabic);
        Assert.Equal("موافق", Loc.T("Btn.Ok"));
        Assert.Equal(FlowDirection.RightToLeft, Loc.FlowDirection);
        Loc.SetLanguage(Loc.English);
        Assert.Equal("OK", Loc.T("Btn.Ok"));
    }
}
