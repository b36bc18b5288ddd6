using Avalonia;
using System;
using UndergroundTool2.Core;

namespace UndergroundTool2.Desktop;

/// <summary>
/// Entry point. Main hands straight over to the Avalonia desktop lifetime, and its return value
/// becomes the process exit code.
/// </summary>
static class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static int Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .With(new X11PlatformOptions
            {
                // Disable the dbus menu which renders the native Linux menu kinda useless
                UseDBusMenu = false,
                WmClass = AppInfo.PackageId
            })
            .LogToTrace();
}
