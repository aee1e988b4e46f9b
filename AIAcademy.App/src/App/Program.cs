/*
 * Starts the desktop app: it configures an Avalonia builder with platform detection, font
 * fallbacks and trace logging, then runs the classic desktop lifetime.
 */
using Avalonia;
using GalteVex.V2.UI.Desktop;

namespace AIAcademy.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<AIAcademyApp>()
            .UsePlatformDetect()
            .With(GalteVexFontFallbacks.Options)
            .LogToTrace();
}
