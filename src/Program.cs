/*
 * Starts the Avalonia desktop app: configures an AppBuilder for App with platform detection and
 * trace logging, then runs the classic desktop lifetime.
 */
using System;
using Avalonia;

namespace ForumGuangChang;

class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
