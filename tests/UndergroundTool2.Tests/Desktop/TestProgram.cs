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
    private static bool _deviceCameOnline;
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
        // Each test's setup takes the UI dispatcher for the session's thread first thing, before work left from the test
        // before (a process's exit, a socket's end) can take it for its own thread.
        var runtime = builder.RuntimePlatformServicesInitializer!;
        builder.UseRuntimePlatformSubsystem(() =>
        {
            _ = Avalonia.Threading.Dispatcher.UIThread;
            runtime();
        }, builder.RuntimePlatformServicesName!);
        // The headless session sets the app up itself; the builder's lifetime is the one it hands the app, as
        // SetupWithLifetime would.
        typeof(AppBuilder).GetField("_lifetime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(builder, new ClassicDesktopStyleApplicationLifetime());
        return builder;
    }

    /// <summary>Starts the test's program, as its desktop lifetime would.</summary>
    public static App Start()
    {
        // Avalonia's headless tests give each test its own App (isolation per test): each is the program started
        // afresh on the same HOME and the same device.
        if (!ReferenceEquals(_app, Application.Current))
        {
            _app = (App)Application.Current!;
            ((IClassicDesktopStyleApplicationLifetime)_app.ApplicationLifetime!).MainWindow!.Show();
            // A test goes on once the program's own start (its adb server, the device monitor) is done, as a user finds
            // it a moment after launch; the run's first program also waits for the device to come online.
            var started = _app.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStarted;
            var monitor = _app.Services.GetRequiredService<UndergroundTool2.Core.Adb.IDeviceMonitorService>();
            SpinWait.SpinUntil(
                () => started.IsCancellationRequested
                    && (_deviceCameOnline || monitor.Devices.Any(d => d.State == UndergroundTool2.Core.Adb.DeviceConnectionState.Online)),
                TimeSpan.FromSeconds(30));
            _deviceCameOnline = true;
        }
        return _app;
    }

    public static MainWindow Window =>
        (MainWindow)((IClassicDesktopStyleApplicationLifetime)Start().ApplicationLifetime!).MainWindow!;

    public static IReadOnlyList<Window> Windows =>
        ((IClassicDesktopStyleApplicationLifetime)Start().ApplicationLifetime!).Windows;

    public static T Get<T>() where T : notnull => Start().Services.GetRequiredService<T>();

    /// <summary>Opens the sidebar's page <typeparamref name="T"/>, as a user's click on it does, and waits until it is in the window.</summary>
    public static async Task<T> ShowPage<T>() where T : Control
    {
        var window = Window;
        // The window opens on its first page; a page chosen before that lands would be replaced by it.
        await WaitFor(() => window.ContentFrame.Content is Control { IsLoaded: true });
        window.RootNavigation.SelectedItem = window.RootNavigation.MenuItems.Concat(window.RootNavigation.FooterMenuItems)
            .OfType<FluentAvalonia.UI.Controls.FANavigationViewItem>().Single(item => Equals(item.Tag, typeof(T)));
        // The page loads its data once it is in the window; until then a command would race that load.
        await WaitFor(() => window.ContentFrame.Content is T { IsLoaded: true });
        return (T)window.ContentFrame.Content!;
    }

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

    /// <summary>Runs adb beside the started program, as a user at a terminal would.</summary>
    public static string RunAdb(string arguments)
    {
        Start();
        return AdbOutput(arguments);
    }

    private static string AdbOutput(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(Adb, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>
    /// What the program hands to the desktop's opener while <paramref name="action"/> runs: xdg-open, found on PATH, is
    /// a recorder for that time.
    /// </summary>
    public static async Task<string[]> OpenedByDesktop(Action action)
    {
        var bin = Directory.CreateTempSubdirectory("ut2-xdg-").FullName;
        var record = Path.Combine(bin, "opened");
        var opener = Path.Combine(bin, "xdg-open");
        File.WriteAllText(opener, $"#!/bin/sh\nprintf '%s\\n' \"$1\" >> '{record}'\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            action();
            await WaitFor(() => File.Exists(record));
            await Task.Delay(200);
            return File.ReadAllLines(record);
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
        AdbOutput("kill-server");
        _device = StartQuietly("python3", $"stubs/device/adbd.py --dir \"{DeviceFolder}\" --fresh");
        // The update feed stand-in (stubs/update-feed) on the Core build's default UpdateFeedUrl, up before the app's
        // update check at startup (5 s after the host starts) asks it for latest.json.
        var feed = StartQuietly("python3", "-m http.server 8800 --bind 127.0.0.1 --directory stubs/update-feed");
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            AdbOutput("kill-server");
            _device.Kill(entireProcessTree: true);
            feed.Kill();
        };
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!Answers(5555))
        {
            Assert.True(DateTime.UtcNow < deadline, "The device stand-in did not start.");
            Thread.Sleep(100);
        }
    }

    /// <summary>A stand-in started from the repository's root, its output read and dropped so it never blocks on it.</summary>
    public static Process StartQuietly(string fileName, string arguments)
    {
        var process = Process.Start(new ProcessStartInfo(fileName, arguments)
        {
            WorkingDirectory = RepoRoot,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>Whether something on this machine accepts connections on <paramref name="port"/>.</summary>
    public static bool Answers(int port)
    {
        try
        {
            using var probe = new TcpClient("127.0.0.1", port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// The processes that descend from this test run, with their command lines (other runs on the machine have their own
    /// programs and device stand-ins).
    /// </summary>
    public static IEnumerable<(int Pid, string[] Command)> OwnProcesses()
    {
        foreach (var dir in Directory.GetDirectories("/proc"))
        {
            if (int.TryParse(Path.GetFileName(dir), out var pid) && DescendsFromThisRun(pid))
            {
                string[] command;
                try
                {
                    command = File.ReadAllText($"/proc/{pid}/cmdline").Split('\0', StringSplitOptions.RemoveEmptyEntries);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    continue;
                }
                if (command.Length > 0)
                {
                    yield return (pid, command);
                }
            }
        }
    }

    private static bool DescendsFromThisRun(int pid)
    {
        for (var depth = 0; pid > 1 && depth < 10; depth++)
        {
            try
            {
                pid = int.Parse(File.ReadLines($"/proc/{pid}/status").First(line => line.StartsWith("PPid:"))[5..].Trim());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
            if (pid == Environment.ProcessId)
            {
                return true;
            }
        }
        return false;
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
            // One adb server and its device serve the whole run, as with the setting off; KillAdbOnExit's tests stop it.
            app.Services.GetRequiredService<UndergroundTool2.Core.Settings.ISettingsService>().Settings.KillAdbOnExit = false;
            using var host = app.Services.GetRequiredService<IHost>();
            host.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
        }
    }
}
