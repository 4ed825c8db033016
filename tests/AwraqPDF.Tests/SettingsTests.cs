using PdfApp.Views;

namespace PdfApp.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsAndRecentFilesSurviveAReload()
    {
        const string odd = "line one\nقيمة \"quoted\" ;=\\ end";
        Settings.Set("test.odd", odd);
        Settings.Set("test.plain", "1");
        Assert.Equal(odd, Settings.Get("test.odd"));
        Assert.Equal("1", Settings.Get("test.plain"));
        Assert.Null(Settings.Get("test.missing"));
        Assert.True(File.Exists(Path.Combine(Settings.Folder, "settings.json")));

        RecentFiles.Clear();
        RecentFiles.Add("/tmp/a.pdf");
        RecentFiles.Add("/tmp/b.pdf");
        RecentFiles.Add("/tmp/a.pdf");
        Assert.Equal(["/tmp/a.pdf", "/tmp/b.pdf"], RecentFiles.Load());
        RecentFiles.Remove("/tmp/a.pdf");
        Assert.Equal(["/tmp/b.pdf"], RecentFiles.Load());
        RecentFiles.Clear();
        Assert.Empty(RecentFiles.Load());
    }
}
