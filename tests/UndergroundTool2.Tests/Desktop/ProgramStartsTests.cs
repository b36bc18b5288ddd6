/*
 * Checks that the shared program window starts up correctly. It opens on the Device page with the
 * device bar bound, every visible sidebar entry opens its own page, ten logo taps switch service
 * mode and with it the Cloud entry, and an unhandled UI-thread exception brings up the crash
 * dialog.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using FluentAvalonia.UI.Controls;
using UndergroundTool2.Desktop.ViewModels;
using UndergroundTool2.Desktop.Views;
using UndergroundTool2.Desktop.Views.Pages;

namespace UndergroundTool2.Tests.Desktop;

public class ProgramStartsTests
{
    [AvaloniaFact]
    public async Task MainWindowOpensWithDeviceBarOnTheDevicePage()
    {
        var window = TestProgram.Window;
        Assert.True(window.IsVisible);
        Assert.IsType<DeviceBarViewModel>(window.DeviceBarControl.DataContext);
        // The Device page is the one shown at start; it is waited for because navigation completes
        // asynchronously.
        await TestProgram.WaitFor(() => window.ContentFrame.Content is DevicePage);
    }

    [AvaloniaFact]
    public async Task EveryPageInTheSidebarOpens()
    {
        var window = TestProgram.Window;
        // Only entries tagged with a page type and currently visible are opened; hidden entries,
        // such as those for service mode, are skipped.
        var items = window.RootNavigation.MenuItems.Concat(window.RootNavigation.FooterMenuItems)
            .OfType<FANavigationViewItem>().Where(item => item.Tag is Type && item.IsVisible).ToList();
        // Footer items are included, which is where the Settings entry is expected.
        Assert.Contains(items, item => (Type)item.Tag! == typeof(SettingsPage));
        foreach (var item in items)
        {
            window.RootNavigation.SelectedItem = item;
            // Selecting the item is enough to navigate; the frame's content type must then equal
            // the item's tag.
            await TestProgram.WaitFor(() => window.ContentFrame.Content?.GetType() == (Type)item.Tag!);
        }
    }

    [AvaloniaFact]
    public void TenLogoTapsToggleServiceModeAndTheCloudPage()
    {
        var viewModel = (MainWindowViewModel)TestProgram.Window.DataContext!;
        var before = viewModel.IsServiceModeActive;
        var cloud = TestProgram.Window.RootNavigation.MenuItems.OfType<FANavigationViewItem>()
            .Single(item => Equals(item.Tag, typeof(CloudPage)));
        // The Cloud entry is visible exactly when service mode is on, whatever state the test
        // starts in.
        Assert.Equal(before, cloud.IsVisible);
        for (var tap = 0; tap < 10; tap++)
        {
            viewModel.RegisterLogoTap();
        }
        Assert.NotEqual(before, viewModel.IsServiceModeActive);
        Assert.Equal(viewModel.IsServiceModeActive, cloud.IsVisible);
        // A second ten taps switches service mode back, so the program is left as it was found.
        for (var tap = 0; tap < 10; tap++)
        {
            viewModel.RegisterLogoTap();
        }
        Assert.Equal(before, viewModel.IsServiceModeActive);
        Assert.Equal(before, cloud.IsVisible);
    }

    [AvaloniaFact]
    public async Task AnUnhandledFaultShowsTheCrashDialog()
    {
        // Start ensures this test has a running program before the fault is posted to it.
        TestProgram.Start();
        var fault = "test fault " + Guid.NewGuid();
        // The exception is thrown from a posted job, so nothing catches it but the program's
        // handler for unhandled faults.
        Dispatcher.UIThread.Post(() => throw new InvalidOperationException(fault));
        // The dialog that shows this fault, among any other test's.
        CrashDialog? shown = null;
        // The GUID in the message tells this dialog apart from crash dialogs left by other tests,
        // since the window list is shared.
        await TestProgram.WaitFor(() => (shown = TestProgram.Windows.OfType<CrashDialog>()
            .FirstOrDefault(d => d.FindControl<TextBox>("DetailsBox")!.Text!.StartsWith("System.InvalidOperationException: " + fault))) is not null);
        // The dialog is closed so it does not linger for later tests.
        shown!.Close();
    }
}
