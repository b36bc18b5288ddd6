using System.Diagnostics;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using Avalonia.Headless;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using UndergroundTool2.Desktop;
using UndergroundTool2.Desktop.Views;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(UndergroundTool2.Tests.Desktop.TestProgram))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: UndergroundTool2.Tests.Desktop.EndsAsTheProgramEnds]

namespace UndergroundTool2.Tests.Desktop;

/// <summary>
/// Runs the program as it joins itself: the real <see cref="App"/> with its own composition, on a fresh HOME, with the
/// device stand-in (stubs/device) listening before the program starts its adb server.
/// </summary>
public static class TestProgram
{
    public static string Home { get; } = Directory.CreateTempSubdirectory("ut2-home-").FullName;

    public static string DeviceFolder => Path.Combine(Home, "device");

    public static string RepoRoot { get; } = FindRepoRoot();

    public static string Adb => Path.Combine(AppContext.BaseDirectory, "platform-tools", "linux", "adb");

    /// <summary>
    /// Every toast the program showed in this run, in order. The window keeps only its newest three on screen, so a toast
    /// raised once (the startup notice, the update check at startup) is looked up here; clicking one runs its OnClick.
    /// </summary>
    public static List<Notification> Toasts { get; } = [];

    private static App? _app;
    private static Process? _device;

    public static AppBuilder BuildAvaloniaApp()
    {
        // Before anything reads AppPaths, so settings, logs and ~/.android are this run's own.
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        // The lifetime is the desktop one, set before the framework completes its start, so App starts as it does for a user.
        var builder = AppBuilder.Configure(() =>
            {
                StartDevice();
                return new App();
            })
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .AfterSetup(_ => Control.LoadedEvent.AddClassHandler<NotificationCard>((card, _) =>
            {
                if (!Toasts.Contains(card.Content))
                {
                    Toasts.Add((Notification)card.Content!);
                }
            }));
        // The headless session sets the app up itself; the builder's lifetime is the one it hands the app, as
        // SetupWithLifetime would.
        typeof(AppBuilder).GetField("_lifetime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(builder, new ClassicDesktopStyleApplicationLifetime());
        return builder;
    }

    /// <summary>Starts the program once per test run, as its desktop lifetime would.</summary>
    public static App Start()
    {
        // Avalonia's headless tests give each test its own App (isolation per test): each is the program started
        // afresh on the same HOME and the same device.
        if (!ReferenceEquals(_app, Application.Current))
        {
            _app = (App)Application.Current!;
            ((IClassicDesktopStyleApplicationLifetime)_app.ApplicationLifetime!).MainWindow!.Show();
        }
        return _app;
    }

    public static MainWindow Window =>
        (MainWindow)((IClassicDesktopStyleApplicationLifetime)Start().ApplicationLifetime!).MainWindow!;

    public static IReadOnlyList<Window> Windows =>
        ((IClassicDesktopStyleApplicationLifetime)Start().ApplicationLifetime!).Windows;

    public static T Get<T>() where T : notnull => Start().Services.GetRequiredService<T>();

    /// <summary>Lets the UI thread run until <paramref name="condition"/> holds.</summary>
    public static async Task WaitFor(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting");
            await Task.Delay(50);
        }
    }

    public static string RunAdb(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(Adb, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>What <paramref name="action"/> handed to the desktop's opener (xdg-open), which stands in here.</summary>
    public static string[] OpenedByDesktop(Action action)
    {
        var bin = Directory.CreateTempSubdirectory("ut2-xdg-").FullName;
        var opened = Path.Combine(bin, "opened");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            action();
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!File.Exists(opened) && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(50);
            }
            return File.Exists(opened) ? File.ReadAllLines(opened) : [];
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    private static void StartDevice()
    {
        if (_device is not null)
        {
            return;
        }
        // A server started before the device would not have seen it.
        RunAdb("kill-server");
        _device = Process.Start(new ProcessStartInfo("python3", $"stubs/device/adbd.py --dir \"{DeviceFolder}\" --fresh")
        {
            WorkingDirectory = RepoRoot,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        _device.OutputDataReceived += (_, _) => { };
        _device.ErrorDataReceived += (_, _) => { };
        _device.BeginOutputReadLine();
        _device.BeginErrorReadLine();
        // The update feed stand-in (stubs/update-feed) on the Core build's default UpdateFeedUrl, up before the app's
        // update check at startup (5 s after the host starts) asks it for latest.json.
        var feed = Process.Start(new ProcessStartInfo("python3", "-m http.server 8800 --bind 127.0.0.1 --directory stubs/update-feed")
        {
            WorkingDirectory = RepoRoot,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        feed.OutputDataReceived += (_, _) => { };
        feed.ErrorDataReceived += (_, _) => { };
        feed.BeginOutputReadLine();
        feed.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            RunAdb("kill-server");
            _device.Kill(entireProcessTree: true);
            feed.Kill();
        };
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            try
            {
                using var probe = new TcpClient("127.0.0.1", 5555);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
            }
        }
    }

    private static string FindRepoRoot() =>
        typeof(TestProgram).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .Cast<System.Reflection.AssemblyMetadataAttribute>().Single(a => a.Key == "RepoRoot").Value!;
}

/// <summary>
/// Ends each test's program as the program ends (App's shutdown: its host stopped, then disposed), so no device monitor
/// or other work of an earlier test's program keeps running into the next test.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class EndsAsTheProgramEndsAttribute : Xunit.v3.BeforeAfterTestAttribute
{
    public override void After(System.Reflection.MethodInfo methodUnderTest, Xunit.v3.IXunitTest test)
    {
        if (Application.Current is App app)
        {
            using var host = app.Services.GetRequiredService<IHost>();
            host.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
        }
    }
}
