/*
 * Entry point: when --version is given, it prints the informational version and exits before any
 * UI starts; otherwise it builds and runs the Avalonia desktop app.
 */
using Avalonia;
using Avalonia.Media;

namespace HWEncVppPreview.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Matches the exact, case-sensitive argument at any position.
        if (args.Contains("--version", StringComparer.Ordinal))
        {
            Console.WriteLine("HWEncVppPreview " + ApplicationVersion.Value);
            return;
        }
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            // バンドルしたInterをフォントマネージャのファミリ定義へ登録
            .WithInterFont()
            .With(new FontManagerOptions { DefaultFamilyName = "fonts:Inter#Inter" })
            .LogToTrace();
}
