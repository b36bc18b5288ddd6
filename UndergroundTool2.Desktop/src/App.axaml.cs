/*
 * Builds the application's dependency-injection host in the constructor, registering logging,
 * settings, device, cloud, update, dialog and page services, and then hands control to Avalonia.
 * When the framework is ready on the desktop lifetime, it installs the global exception handlers,
 * applies the saved log level, creates the main window from the container and starts the host's
 * background services without awaiting them. Update events close the app, and after an install it
 * starts again through a shell command. Shutdown stops the host with a five-second limit and then
 * disposes it. Unhandled exceptions from the AppDomain, task scheduler, UI dispatcher or host
 * start are logged and shown in one crash dialog at a time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Core.Fastboot;
using UndergroundTool2.Core.Guide;
using UndergroundTool2.Core.Logging;
using UndergroundTool2.Core.Processes;
using UndergroundTool2.Core.Scrcpy;
using UndergroundTool2.Core.Security;
using UndergroundTool2.Core.Settings;
using UndergroundTool2.Core.Update;
using UndergroundTool2.Desktop.Services;
using UndergroundTool2.Desktop.ViewModels;
using UndergroundTool2.Desktop.Views;
using UndergroundTool2.Desktop.Views.Pages;

namespace UndergroundTool2.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Owns every registered singleton and hosted service, and is disposed in OnShutdownRequested.
    /// </summary>
    private readonly IHost _host;
    /// <summary>
    /// Resolved once in the constructor, so HandleUnhandledException can read its MainWindow to
    /// choose an owner for the crash dialog.
    /// </summary>
    private readonly ITopLevelProvider _topLevelProvider;

    /// <summary>The composition's services, for the tests that run the program as it joins itself.</summary>
    internal IServiceProvider Services => _host.Services;

    public App()
    {
        // Created before the container so the same instance serves as the logging provider and as
        // a resolvable singleton, which lets OnFrameworkInitializationCompleted change its
        // MinimumLevel later.
        var fileLoggerProvider = new FileLoggerProvider(new FileLoggerOptions
        {
            LogDirectory = AppPaths.LogDirectory,
        });

        // The empty builder adds no default configuration sources or logging providers, so the
        // file provider registered below is the only log sink.
        var appBuilder = Host.CreateEmptyApplicationBuilder(null);

        appBuilder.Services.AddLogging(logging =>
        {
            logging.AddProvider(fileLoggerProvider);
            // The lambda reads MinimumLevel each time it is invoked, so a later change to the
            // property affects later log calls without rebuilding the host.
            logging.AddFilter<FileLoggerProvider>(level => level >= fileLoggerProvider.MinimumLevel);
        });

        appBuilder.Services.AddSingleton(fileLoggerProvider);

        appBuilder.Services.AddSingleton<ISettingsService>(sp => new SettingsService(
            AppPaths.SettingsFile,
            sp.GetRequiredService<ILogger<SettingsService>>()));

        // Both unlock stores are the same class, each with its own file and name. Only the options
        // store is also given a password hash.
        appBuilder.Services.AddSingleton<IServiceModeStore>(sp => new SealedUnlockStore(
            AppPaths.ServiceStateFile,
            "service-mode",
            sp.GetRequiredService<ILogger<SealedUnlockStore>>()));

        // ServicePasswordConfig is registered further down; this works because the factory runs
        // only when the store is first resolved.
        appBuilder.Services.AddSingleton<IServiceOptionsStore>(sp => new SealedUnlockStore(
            AppPaths.ServiceOptionsStateFile,
            "service-options",
            sp.GetRequiredService<ILogger<SealedUnlockStore>>(),
            passwordHashBase64: sp.GetRequiredService<ServicePasswordConfig>().HashBase64));

        appBuilder.Services.AddSingleton<IProcessRunner, ProcessRunner>();
        appBuilder.Services.AddSingleton<AdvancedSharpAdbClient.IAdbClient, AdvancedSharpAdbClient.AdbClient>();
        // Registers the library's existing shared server instance instead of letting the container
        // construct one.
        appBuilder.Services.AddSingleton<AdvancedSharpAdbClient.IAdbServer>(AdvancedSharpAdbClient.AdbServer.Instance);
        appBuilder.Services.AddSingleton<IAdbService, AdbService>();
        appBuilder.Services.AddSingleton<AppDownloader>();
        appBuilder.Services.AddSingleton<DeviceTextFileEditor>();
        appBuilder.Services.AddSingleton<IFastbootService, FastbootService>();
        appBuilder.Services.AddSingleton<IFirmwareFlashService, FirmwareFlashService>();
        appBuilder.Services.AddSingleton<IScrcpyService, ScrcpyService>();
        // The factory returns a new DeviceMonitor on each call, connected to the ADB server on
        // loopback at the library's default port, so a consumer can replace a monitor with a fresh
        // one.
        appBuilder.Services.AddSingleton<Func<AdvancedSharpAdbClient.IDeviceMonitor>>(_ => () => new AdvancedSharpAdbClient.DeviceMonitor(
            new AdvancedSharpAdbClient.AdbSocket(
                new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, AdvancedSharpAdbClient.AdbClient.AdbServerPort)),
            null));
        appBuilder.Services.AddSingleton<IDeviceMonitorService, DeviceMonitorService>();

        // One shared client, so the 15-second timeout applies to every request sent through it.
        appBuilder.Services.AddSingleton<System.Net.Http.HttpClient>(_ => new System.Net.Http.HttpClient
        {
            Timeout = System.TimeSpan.FromSeconds(15),
        });
        appBuilder.Services.AddSingleton<ICloudWebSocketFactory, ClientWebSocketFactory>();
        appBuilder.Services.AddSingleton<ICloudGatewayClient, CloudGatewayClient>();
        appBuilder.Services.AddSingleton<ICloudSessionService, CloudSessionService>();
        appBuilder.Services.AddSingleton<ICloudBridgeService, CloudBridgeService>();

        appBuilder.Services.AddSingleton<ICloudAccessGate, AlwaysGrantedCloudAccessGate>();
        appBuilder.Services.AddSingleton<CloudConnectionOwner>();
        appBuilder.Services.AddSingleton<CloudTokenRotation>();
        appBuilder.Services.AddSingleton<CloudTeamKeyGate>();
        appBuilder.Services.AddSingleton<ICloudBridgeSweeper, CloudBridgeSweeper>();
        appBuilder.Services.AddSingleton<ICloudOnboardingService, CloudOnboardingService>();

        // One AdbLifecycleService instance is registered three ways. The hosted-service and
        // IAdbServerRestart registrations forward to this singleton, so both roles share the same
        // instance and its state.
        appBuilder.Services.AddSingleton<AdbLifecycleService>();
        appBuilder.Services.AddHostedService(sp => sp.GetRequiredService<AdbLifecycleService>());
        appBuilder.Services.AddSingleton<IAdbServerRestart>(sp => sp.GetRequiredService<AdbLifecycleService>());

        appBuilder.Services.AddHostedService<CloudConnectionService>();
        appBuilder.Services.AddSingleton<IUiDispatcher, UiDispatcher>();
        appBuilder.Services.AddSingleton<IShellService, ShellService>();
        appBuilder.Services.AddSingleton<ITopLevelProvider, TopLevelProvider>();
        appBuilder.Services.AddSingleton<IDialogService, DialogService>();
        appBuilder.Services.AddSingleton<IToastService, ToastService>();
        appBuilder.Services.AddSingleton<IRemoteScreenService, RemoteScreenService>();
        appBuilder.Services.AddSingleton<IOutputFolderService, OutputFolderService>();
        appBuilder.Services.AddSingleton<FilePickerService>();
        // Forwards the interface to the concrete singleton so both resolve to one instance.
        appBuilder.Services.AddSingleton<IFilePickerService>(sp => sp.GetRequiredService<FilePickerService>());
        appBuilder.Services.AddSingleton<IClipboardService, ClipboardService>();
        appBuilder.Services.AddSingleton<ThemeService>();

        // The embedded catalog is loaded on first resolution, not at startup. The Func below lets
        // consumers defer even that until they call it.
        appBuilder.Services.AddSingleton<GuideCatalog>(_ => GuideCatalog.LoadEmbedded());
        appBuilder.Services.AddSingleton<Func<GuideCatalog>>(sp => () => sp.GetRequiredService<GuideCatalog>());
        appBuilder.Services.AddSingleton<GuideWindowService>();

        appBuilder.Services.AddSingleton<IUpdateService, ManifestUpdateService>();
        appBuilder.Services.AddSingleton<UpdateCoordinator>();
        appBuilder.Services.AddHostedService<UpdateCheckService>();
        appBuilder.Services.AddHostedService<StartupNoticeService>();

        appBuilder.Services.AddSingleton(new ServicePasswordConfig(
            HashBase64: "<SERVICE_PASSWORD_HASH_BASE64>",
            SaltBase64: "<SERVICE_PASSWORD_SALT_BASE64>",
            Iterations: 100_000));
        appBuilder.Services.AddSingleton<ServicePasswordVerifier>();
        // Each dialog is transient while its factory is a singleton, so every call of the Func
        // returns a new dialog. The same pattern repeats for the dialogs below.
        appBuilder.Services.AddTransient<ServicePasswordDialog>();
        appBuilder.Services.AddSingleton<Func<ServicePasswordDialog>>(sp => () => sp.GetRequiredService<ServicePasswordDialog>());

        // Unlike the view models of the other dialogs, this one is a singleton and outlives each
        // dialog instance.
        appBuilder.Services.AddSingleton<WlanConnectViewModel>();
        appBuilder.Services.AddTransient<WlanConnectDialog>();
        appBuilder.Services.AddSingleton<Func<WlanConnectDialog>>(sp => () => sp.GetRequiredService<WlanConnectDialog>());

        appBuilder.Services.AddTransient<EnrollDeviceViewModel>();
        appBuilder.Services.AddTransient<EnrollDeviceDialog>();
        appBuilder.Services.AddSingleton<Func<EnrollDeviceDialog>>(sp => () => sp.GetRequiredService<EnrollDeviceDialog>());

        appBuilder.Services.AddTransient<PairDeviceViewModel>();
        appBuilder.Services.AddTransient<PairDeviceDialog>();
        appBuilder.Services.AddSingleton<Func<PairDeviceDialog>>(sp => () => sp.GetRequiredService<PairDeviceDialog>());

        appBuilder.Services.AddTransient<UsersDialogViewModel>();
        appBuilder.Services.AddTransient<UsersDialog>();
        appBuilder.Services.AddSingleton<Func<UsersDialog>>(sp => () => sp.GetRequiredService<UsersDialog>());

        appBuilder.Services.AddSingleton<FluentAvalonia.UI.Controls.IFANavigationPageFactory, NavigationPageFactory>();

        // The main window, pages and their view models are singletons, so every resolution returns
        // the same instance for the host's lifetime.
        appBuilder.Services.AddSingleton<DeviceBarViewModel>();
        appBuilder.Services.AddSingleton<MainWindowViewModel>();
        appBuilder.Services.AddSingleton<MainWindow>();
        appBuilder.Services.AddSingleton<DevicePageViewModel>();
        appBuilder.Services.AddSingleton<DevicePage>();
        appBuilder.Services.AddSingleton<PropertiesPageViewModel>();
        appBuilder.Services.AddSingleton<AppsPageViewModel>();
        appBuilder.Services.AddSingleton<SettingsPageViewModel>();
        appBuilder.Services.AddSingleton<AdbPageViewModel>();
        appBuilder.Services.AddSingleton<LogsPageViewModel>();
        appBuilder.Services.AddSingleton<FilesPageViewModel>();
        appBuilder.Services.AddSingleton<FastbootPageViewModel>();
        appBuilder.Services.AddSingleton<CloudPageViewModel>();
        appBuilder.Services.AddSingleton<AdbPage>();
        appBuilder.Services.AddSingleton<AppsPage>();
        appBuilder.Services.AddSingleton<LogsPage>();
        appBuilder.Services.AddSingleton<FilesPage>();
        appBuilder.Services.AddSingleton<PropertiesPage>();
        appBuilder.Services.AddSingleton<FastbootPage>();
        appBuilder.Services.AddSingleton<CloudPage>();
        appBuilder.Services.AddSingleton<SettingsPage>();

        // Building creates the provider but starts no hosted service; StartAsync runs later in
        // OnFrameworkInitializationCompleted.
        _host = appBuilder.Build();
        _topLevelProvider = _host.Services.GetRequiredService<ITopLevelProvider>();
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Build 22000 is the first Windows 11 build. On older Windows and other systems the font
        // from the loaded XAML resources stays.
        if (System.OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
        {
            Resources["ContentControlThemeFontFamily"] = new FontFamily("Segoe UI Variable Text Semibold");
        }
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime, no handlers are registered, no window is created and the host
        // is never started.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Registered first so that a host-start failure and every later fault reach the crash
            // dialog.
            RegisterExceptionHandlers();
            try
            {
                var settings = _host.Services.GetRequiredService<ISettingsService>().Settings;
                // Settings are read once here; Debug when debug logging is enabled, otherwise
                // Information.
                _host.Services.GetRequiredService<FileLoggerProvider>().MinimumLevel =
                    settings.DebugLoggingEnabled ? LogLevel.Debug : LogLevel.Information;
                _host.Services.GetRequiredService<ThemeService>().Attach(this);
                desktop.MainWindow = _host.Services.GetRequiredService<MainWindow>();
                desktop.ShutdownRequested += OnShutdownRequested;
                var coordinator = _host.Services.GetRequiredService<UpdateCoordinator>();
                // The events may fire off the UI thread, so shutdown is posted to the dispatcher.
                // TryShutdown raises ShutdownRequested, which stops the host.
                coordinator.InstallerStarted += (_, _) => Dispatcher.UIThread.Post(() => desktop.TryShutdown());
                coordinator.Installed += (_, _) => Dispatcher.UIThread.Post(() =>
                {
                    // The relaunch is started before shutdown so the shell command can wait for
                    // this process to exit.
                    StartAgainOnceClosed();
                    desktop.TryShutdown();
                });
                // Fire-and-forget start. OnlyOnFaulted runs the continuation only when StartAsync
                // fails, so task.Exception is set there.
                _ = _host.StartAsync().ContinueWith(
                    task => HandleUnhandledException("HostStart", task.Exception!),
                    System.Threading.CancellationToken.None,
                    System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted,
                    System.Threading.Tasks.TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                // If building the services or the window throws, the crash dialog becomes the main
                // window, so the app stays open to show it.
                Report(ex, "Startup");
                desktop.MainWindow = BuildCrashDialog(ex);
                desktop.MainWindow.Show();
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Relies on /bin/sh being present. The process handle is disposed at once, but the started
    /// shell keeps running. A failure is only logged as a warning, and shutdown still proceeds.
    /// </summary>
    private void StartAgainOnceClosed()
    {
        try
        {
            _host.Services.GetRequiredService<IProcessRunner>().Start(
                "/bin/sh",
                AppRelaunch.ShellArguments(Environment.ProcessId, Environment.ProcessPath)).Dispose();
        }
        catch (Exception ex)
        {
            _host.Services.GetRequiredService<ILogger<App>>().LogWarning(ex, "Could not start the application again after the update");
        }
    }

    /// <summary>
    /// Blocks the UI thread for up to five seconds while hosted services stop. The using block
    /// disposes the host even if StopAsync throws.
    /// </summary>
    private void OnShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
    {
        using (_host)
        {
            _host.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
        }
    }

    private void Report(Exception exception, string source)
    {
        try
        {
            _host.Services.GetRequiredService<ILogger<App>>().LogError(exception, "Unhandled exception ({Source})", source);
        }
        catch
        {
            // Logging is best-effort; a crash in the crash handler is worse than a lost log line.
        }
    }

    private CrashDialog BuildCrashDialog(Exception exception) =>
        new(exception, _host.Services.GetRequiredService<IShellService>());

    /// <summary>
    /// Hooks three sources: the AppDomain, unobserved tasks and the UI dispatcher.
    /// </summary>
    private void RegisterExceptionHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
            {
                HandleUnhandledException("AppDomain", ex);
            }
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            // Marked observed before any filtering, so even ignored cases count as handled.
            args.SetObserved();
            // Faults made up only of cancellations are dropped without logging.
            if (args.Exception.InnerExceptions.All(e => e is OperationCanceledException))
            {
                return;
            }

            // Faults made up only of D-Bus error replies are logged but open no dialog.
            if (args.Exception.InnerExceptions.All(e => e is Tmds.DBus.Protocol.DBusErrorReplyException))
            {
                Report(args.Exception, "TaskScheduler");
                return;
            }

            HandleUnhandledException("TaskScheduler", args.Exception);
        };

        Dispatcher.UIThread.UnhandledException += (_, args) =>
        {
            // Marking it handled stops the dispatcher from rethrowing, and the crash dialog
            // replaces the failure.
            args.Handled = true;
            HandleUnhandledException("Dispatcher", args.Exception);
        };
    }

    /// <summary>
    /// Read and written only inside callbacks posted to the UI thread, so it needs no lock.
    /// </summary>
    private bool _crashDialogOpen;

    private void HandleUnhandledException(string source, Exception exception)
    {
        Report(exception, source);
        try
        {
            // Posting lets this be called from any thread, including the thread pool and the
            // AppDomain handler.
            Dispatcher.UIThread.Post(() =>
            {
                if (_crashDialogOpen)
                {
                    return;
                }
                _crashDialogOpen = true;
                try
                {
                    var dialog = BuildCrashDialog(exception);
                    // Cleared on close so a later error can open a new dialog.
                    dialog.Closed += (_, _) => _crashDialogOpen = false;

                    var owner = _topLevelProvider.MainWindow;
                    // The dialog is modal over a visible main window; otherwise it opens as a
                    // standalone window.
                    if (owner is { IsVisible: true })
                    {
                        dialog.ShowDialog(owner);
                    }
                    else
                    {
                        dialog.Show();
                    }
                }
                catch
                {
                    // Cleared when building or showing the dialog throws, so a later error still
                    // gets a chance to show one.
                    _crashDialogOpen = false;
                }
            });
        }
        catch
        {
            // Ignore.
        }
    }
}
