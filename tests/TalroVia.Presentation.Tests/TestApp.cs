using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(TalroVia.Presentation.Tests.TestApp))]

namespace TalroVia.Presentation.Tests;

/// <summary>The program's own App (its theme, styles and templates) on Avalonia's headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
