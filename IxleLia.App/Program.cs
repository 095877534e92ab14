/*
 * Entry point of the desktop program: builds the Avalonia application around App on the platform
 * detected at run time and runs it with the classic desktop lifetime until the last window closes.
 */
using Avalonia;

namespace IxleLia.App;

public static class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect();
}
