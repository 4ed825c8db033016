using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using PdfApp.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]

namespace PdfApp.Tests;

/// <summary>The application the view tests run under: the program's own App (Fluent, its theme
/// resources and strings), drawn by Skia, with no display.</summary>
public class TestApp : App
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    // Settings and recent files go to a scratch folder, never the user's own.
    [ModuleInitializer]
    internal static void UseScratchSettings() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
        Directory.CreateTempSubdirectory("awraq-tests-").FullName);
}
