/*
 * Builds the Avalonia application around App, with platform detection, the bundled Inter font,
 * portable font fallback and trace logging, and runs it under the classic desktop lifetime.
 */
using Avalonia;
using Prisanix.UI.Avalonia;
using System;

namespace Prisanix.Client.Start.Avalonia;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder
            .Configure<App>()
            .UsePlatformDetect()
            .UsePortableFontFallback()
            .WithInterFont()
            .LogToTrace();
}
