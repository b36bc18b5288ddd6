/*
 * Acts out the cloud agent jobs through the program's own services: connecting a handset through
 * its agent and seeing the pages switch to agent mode, the remote screen's consent and input flow,
 * the team adb key taking effect, pairing, updating the agent and asking the agent to install and
 * remove a package. The handset behind the gateway is the emulator-5554 device, so outcomes are
 * checked there through adb, its log file and files under its folder. ThroughTheAgentAsync and
 * LetGoAsync bracket the agent tests: the first connects through the Cloud page and makes the
 * bridged serial active, the second disconnects and selects emulator-5554 again. AllowScreen and
 * AllowTapping set the handset's consents directly, and tests that turn them on set both back off
 * when they finish.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using UndergroundTool2.Core;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Core.Display;
using UndergroundTool2.Desktop.Services;
using UndergroundTool2.Desktop.ViewModels;
using UndergroundTool2.Desktop.Views;
using UndergroundTool2.Desktop.Views.Pages;

namespace UndergroundTool2.Tests.Desktop;

/// <summary>
/// The agent jobs (jobs.md I 46, 50, 51, 52, 58, 59 and the team key) through the program's own composition, against the
/// gateway stand-in whose Bench phone is the device stand-in: its adbd on 5555, its agent on 5600, its pairing on 5601.
/// </summary>
public class AgentJobsTests
{
    /// <summary>
    /// The bearer token every test here signs in with; the gateway's own HTTP endpoints accept it
    /// too.
    /// </summary>
    private const string MariaToken = "ut2.maria.4a9f03e6";
    /// <summary>
    /// The agent's files folder on the handset, where the Files page must start in agent mode.
    /// </summary>
    private const string AgentFiles = "/sdcard/Android/data/com.soltalin.adbcloud.agent/files";

    [AvaloniaFact]
    public async Task ThroughTheAgentThePagesTurnToTheAgentsOwnMode()
    {
        // Every test that connects through the agent disconnects in finally, so no bridged serial
        // is left for later tests.
        var (page, row) = await ThroughTheAgentAsync();
        try
        {
            Assert.Equal("Connected (agent)", row.StatusText);
            var adb = await PageAsync<AdbPage, AdbPageViewModel>();
            // Each page's view model picks up agent mode asynchronously after the page shows, so
            // IsSyntheticSession is waited for before its labels are read.
            await TestProgram.WaitFor(() => adb.IsSyntheticSession);
            Assert.Equal("Remote screen (agent)", adb.RemoteControlLabel);
            var logs = await PageAsync<LogsPage, LogsPageViewModel>();
            await TestProgram.WaitFor(() => logs.IsSyntheticSession);
            Assert.Equal("AGENT LOG", logs.LogGroupLabel);
            // In agent mode the Logs page must not offer a bug report.
            Assert.False(logs.CaptureBugreportCommand.CanExecute(null));
            var files = await PageAsync<FilesPage, FilesPageViewModel>();
            // The Files page roots its tree at the agent's files folder and opens it.
            await TestProgram.WaitFor(() => files.Roots.Any(root => root.Path == AgentFiles + "/"));
            Assert.Equal(AgentFiles + "/", files.CurrentPath);
        }
        finally
        {
            await LetGoAsync(page, row);
        }
    }

    [AvaloniaFact]
    public async Task TheRemoteScreenAsksTheOwnerShowsThePictureAndIsWatchOnlyUntilTappingIsAllowed()
    {
        // Both consents start withdrawn, so the window must ask for the screen and starts
        // watch-only.
        AllowScreen(false);
        AllowTapping(false);
        var (page, row) = await ThroughTheAgentAsync();
        try
        {
            var adb = await PageAsync<AdbPage, AdbPageViewModel>();
            // The remote control command is waited on until it can run in agent mode, where it
            // opens the program's own RemoteScreenWindow.
            await TestProgram.WaitFor(() => adb.IsSyntheticSession && adb.LaunchScrcpyCommand.CanExecute(null));
            adb.LaunchScrcpyCommand.Execute(null);
            var window = TestProgram.Windows.OfType<RemoteScreenWindow>().Single();
            var screen = (RemoteScreenViewModel)window.DataContext!;
            try
            {
                // The agent refuses the screen until its owner allows it; the window asks them through the gateway.
                await TestProgram.WaitFor(() => screen.CanAskForAMissingGrant);
                Assert.StartsWith("This device would not show its screen.", screen.Status);
                await screen.AskForScreenCommand.ExecuteAsync(null);
                // Asked builds the expected status text from the device's name.
                await TestProgram.WaitFor(() => screen.AskStatus == CloudScreenShareText.Asked("Bench phone"));
                // The notice is up on the handset, and the owner allows the screen there.
                await TestProgram.WaitFor(() => DeviceLog().Contains("notice: maria asks to see this screen"));
                AllowScreen(true);
                // The agent's H.264 decoded by the FFmpeg 7.1 the program carries.
                await TestProgram.WaitFor(() => screen.Frame is not null);
                Assert.False(screen.CanAskForAMissingGrant);
                Assert.Equal("Bench phone · screen (watch-only)", screen.Title);
                // Without the accessibility service the view refuses navigation, matching the
                // watch-only title.
                Assert.False(screen.CanNavigate);

                // The owner switches the agent's tapping on; the window takes input on its next try.
                AllowTapping(true);
                // GoHomeCommand's availability is waited for as well, since it follows
                // CanNavigate.
                await TestProgram.WaitFor(() => screen.CanNavigate && screen.GoHomeCommand.CanExecute(null));
                Assert.Equal("Bench phone · screen", screen.Title);
                // A 360x640 view of the 720x1280 screen: its centre is the screen's.
                screen.Touch(TouchAction.Down, 180, 320, 360, 640);
                screen.Touch(TouchAction.Up, 180, 320, 360, 640);
                // A scroll of 0 and -1 at the same point; the log only needs to record some
                // scroll.
                screen.Scroll(180, 320, 360, 640, 0, -1);
                screen.GoHomeCommand.Execute(null);
                screen.GoBackCommand.Execute(null);
                screen.ShowRecentsCommand.Execute(null);
                // Type must accept the text once tapping is allowed.
                Assert.True(screen.Type("hi"));
                screen.WakeCommand.Execute(null);
                // All inputs are checked in one poll of the log, since they arrive asynchronously
                // and Contains doesn't care about their order.
                await TestProgram.WaitFor(() => DeviceLog() is var log
                    && log.Contains("touch down x=360 y=640") && log.Contains("touch up x=360 y=640") && log.Contains("scroll ")
                    && log.Contains("global action home") && log.Contains("global action back") && log.Contains("global action recents")
                    && log.Contains("text \"hi\"") && log.Contains(": wake"));

                // No frame for a while puts the stalled caption up; the next frame takes it down.
                var encoder = Encoder();
                // SIGSTOP freezes the encoder without ending it, so frames stop while the
                // connection stays up.
                Signal("STOP", encoder);
                try
                {
                    // The stall caption comes only after a while with no frames, so WaitFor is
                    // given 15 for this wait.
                    await TestProgram.WaitFor(() => screen.IsStalled && screen.IsStatusVisible, 15);
                    Assert.StartsWith("This screen has stopped updating.", screen.Status);
                }
                finally
                {
                    // SIGCONT in finally so a failed assertion never leaves the encoder frozen for
                    // the rest of the run.
                    Signal("CONT", encoder);
                }
                await TestProgram.WaitFor(() => !screen.IsStalled && !screen.IsStatusVisible, 15);
            }
            finally
            {
                window.Close();
            }
        }
        finally
        {
            // Both consents are withdrawn again so later tests start from the same handset state.
            AllowTapping(false);
            AllowScreen(false);
            await LetGoAsync(page, row);
        }
    }

    [AvaloniaFact]
    public async Task TheGatewaysTeamKeyBecomesTheAdbIdentityOfTheRestartedServer()
    {
        // The team key must be in effect after signing in before the test takes it away.
        await CloudJobsTests.SignIn(MariaToken);
        var gate = TestProgram.Get<CloudTeamKeyGate>();
        await TestProgram.WaitFor(() => gate.Check() == CloudTeamKeyStatus.InEffect);
        // From a computer that holds no team key: cloud off, the key gone and the server restarted without it.
        var owner = TestProgram.Get<CloudConnectionOwner>();
        await owner.SetEnabledAsync(false);
        Directory.Delete(AppPaths.TeamAdbKeyDirectory, recursive: true);
        await TestProgram.Get<IAdbServerRestart>().RestartAsync();
        // With the key folder gone and the server restarted, the gate must no longer report the
        // key in effect.
        Assert.NotEqual(CloudTeamKeyStatus.InEffect, gate.Check());

        // A connection held open to the adb server on port 5037 shows whether the server restarts
        // when cloud is switched back on.
        using (var held = new TcpClient("127.0.0.1", 5037))
        {
            Assert.Equal(CloudConnectionState.Connected, (await owner.SetEnabledAsync(true)).State);
            // The key the connect brings restarts the server, which closes every connection as it goes:
            // an orderly close, or a reset when the server goes down before it has closed them.
            int read;
            try
            {
                // A 10,000 ms token bounds the read, so a server that never restarts fails the
                // test instead of hanging it.
                read = await held.GetStream().ReadAsync(new byte[1], new CancellationTokenSource(10_000).Token);
            }
            catch (IOException error) when (error.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionReset })
            {
                read = 0;
            }
            // Zero bytes read means the server closed the held connection.
            Assert.Equal(0, read);
        }
        // After the restart the gate must see the key in effect again.
        await TestProgram.WaitFor(() => gate.Check() == CloudTeamKeyStatus.InEffect);
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", MariaToken);
        // The adbkey in the test home's .android folder must be the exact bytes the gateway's
        // team-key endpoint serves for this token.
        Assert.Equal(await http.GetByteArrayAsync(CloudJobsTests.Gateway.Url + "/team-key"),
            File.ReadAllBytes(Path.Combine(TestProgram.Home, ".android", "adbkey")));
        var monitor = TestProgram.Get<IDeviceMonitorService>();
        // The device must come back online to the restarted server holding the new key.
        await TestProgram.WaitFor(() => monitor.Devices.Any(d => d.Serial == "emulator-5554" && d.State == DeviceConnectionState.Online));
    }

    [AvaloniaFact]
    public async Task PairingTakesTheCodeTheDeviceShowsAfterAWrongOneIsRefused()
    {
        var page = await CloudJobsTests.OpenCloudPage(MariaToken);
        await TestProgram.WaitFor(() => TestProgram.Get<CloudTeamKeyGate>().Check() == CloudTeamKeyStatus.InEffect);
        Button? options = null;
        // The Bench phone's Options button is found in the Cloud page's visual tree by its row as
        // DataContext and its caption.
        await TestProgram.WaitFor(() => (options = PageView().GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(button => button.DataContext == CloudJobsTests.BenchPhone(page) && Equals(button.Content, "Options"))) is not null);
        // Click raises the Click routed event straight on the button instead of simulating pointer
        // input.
        Click(options!);
        await TestProgram.WaitFor(() => Dialog<CloudDeviceDialog>() is not null);
        Button? pair = null;
        // Only a visible Pair button counts, as the dialog's tree may hold one that isn't shown.
        await TestProgram.WaitFor(() => (pair = Dialog<CloudDeviceDialog>()!.GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(button => Equals(button.Content, "Pair") && button.IsEffectivelyVisible)) is not null);
        Click(pair!);
        await TestProgram.WaitFor(() => Dialog<PairDeviceDialog>() is not null);
        var dialog = Dialog<PairDeviceDialog>()!;
        var pairing = (PairDeviceViewModel)dialog.DataContext!;

        var tunnels = TestProgram.Get<ICloudSessionService>();
        // Start opens a tunnel session to the handset's pairing service and readies the dialog for
        // a code; Error becomes the failure message when it doesn't.
        await pairing.StartCommand.ExecuteAsync(null);
        Assert.True(pairing.IsReadyForCode, pairing.Error);
        Assert.NotEmpty(tunnels.Sessions);
        // The handset writes the code it shows to a pairing-code file in its folder.
        var shown = File.ReadAllText(Path.Combine(TestProgram.DeviceFolder, "pairing-code")).Trim();
        // A wrong code one above the shown one, wrapped to six digits: 123456 becomes 123457 and
        // 999999 becomes 000000.
        pairing.Code = ((int.Parse(shown) + 1) % 1_000_000).ToString("D6");
        await pairing.PairCommand.ExecuteAsync(null);
        Assert.False(pairing.IsPaired);
        // A refused code tells the user to start again instead of typing new digits.
        Assert.Contains("Use Start again rather than the new digits.", pairing.Error);
        // A fresh tunnel is up for the next try, and the code the device shows still stands.
        Assert.True(pairing.IsReadyForCode);
        // The code the handset showed is used unchanged on the fresh tunnel.
        pairing.Code = shown;
        await pairing.PairCommand.ExecuteAsync(null);
        Assert.True(pairing.IsPaired, pairing.Error);
        // The handset's log records a pairing from 127.0.0.1.
        Assert.Contains("Paired with 127.0.0.1", DeviceLog());
        dialog.Hide();
        await TestProgram.WaitFor(() => Dialog<PairDeviceDialog>() is null);
        // Hiding the dialog must close every tunnel session the pairing opened.
        await TestProgram.WaitFor(() => tunnels.Sessions.Count == 0);
    }

    [AvaloniaFact]
    public async Task AnAgentBehindTheGatewaysIsUpdatedOverAnAdbSession()
    {
        var page = await CloudJobsTests.OpenCloudPage(MariaToken);
        var row = CloudJobsTests.BenchPhone(page);
        // The device runs the gateway's agent, as an older release reports itself.
        using (var http = new HttpClient())
        {
            var apk = Path.Combine(TestProgram.Home, "agent-old.apk");
            // The agent APK the gateway serves is saved to the test home and installed with -r,
            // replacing any copy already there.
            await File.WriteAllBytesAsync(apk, await http.GetByteArrayAsync(CloudJobsTests.Gateway.Url + "/agent.apk"));
            Assert.Contains("Success", TestProgram.RunAdb($"-s emulator-5554 install -r \"{apk}\""));
        }
        // The handset keeps an installed package's record in a package.prop under its folder;
        // rewriting versionName there makes the agent report 0.11.0.
        var record = Path.Combine(TestProgram.DeviceFolder, "fs", "data", "system", "packages", AgentPackage.Name, "package.prop");
        File.WriteAllText(record, Regex.Replace(File.ReadAllText(record), "versionName=.*", "versionName=0.11.0"));
        try
        {
            // Connecting, then asking the gateway to recheck the device, lets the gateway read the
            // older version and offer an update.
            await page.ConnectCommand.ExecuteAsync(row);
            await TestProgram.Get<ICloudGatewayClient>().RecheckDeviceAsync(row.DeviceId);
            await TestProgram.WaitFor(() => CloudJobsTests.BenchPhone(page) is { CanShowUpdate: true });
            // The update goes over the adb session just connected; a toast reports when the agent
            // is current.
            await page.UpdateAgentCommand.ExecuteAsync(CloudJobsTests.BenchPhone(page));
            await TestProgram.WaitFor(() => CloudJobsTests.Toasted("Cloud", "The agent on Bench phone is up to date."));
            // dumpsys on the handset must show the updated version.
            Assert.Contains("versionName=0.12.0", TestProgram.RunAdb($"-s emulator-5554 shell dumpsys package {AgentPackage.Name}"));
        }
        finally
        {
            await page.DisconnectCommand.ExecuteAsync(CloudJobsTests.BenchPhone(page));
            // The gateway reads the agent the device runs now: the current one.
            File.WriteAllText(record, Regex.Replace(File.ReadAllText(record), "versionName=.*", "versionName=0.12.0"));
            // Rechecking and waiting for 0.12.0 leaves the gateway's record matching the handset
            // for later tests.
            await TestProgram.Get<ICloudGatewayClient>().RecheckDeviceAsync(row.DeviceId);
            await TestProgram.WaitFor(() => CloudJobsTests.BenchPhone(page).Device.AgentVersion == "0.12.0");
        }
    }

    [AvaloniaFact]
    public async Task AnAgentServedHandsetIsAskedToInstallAndToRemoveAPackage()
    {
        var (page, row) = await ThroughTheAgentAsync();
        try
        {
            var apps = await PageAsync<AppsPage, AppsPageViewModel>();
            // The Apps page must be in agent mode and idle before files are dropped on it.
            await TestProgram.WaitFor(() => apps.IsSyntheticSession && !apps.IsBusy);
            // TestApk.Build makes an APK for the named package in a fresh temporary folder.
            await apps.InstallDroppedFilesAsync([TestApk.Build(Directory.CreateTempSubdirectory("ut2-agent-apk-").FullName, "org.ut2.asked")]);
            await TestProgram.WaitFor(() => CloudJobsTests.Toasted("Install APK", "org.ut2.asked.apk"));
            // The toast alone doesn't prove the install, so the package is then looked up on the
            // handset.
            await TestProgram.WaitFor(() => Shell("pm path org.ut2.asked").Contains("package:"));

            await apps.RefreshCommand.ExecuteAsync(null);
            apps.SelectedPackages.Clear();
            apps.SelectedPackages.Add(apps.Packages.Single(p => p.Name == "org.ut2.asked"));
            // OnSelectionChanged is called by hand because the selection is changed without the
            // view, and the commands' availability follows it.
            apps.OnSelectionChanged();
            // Not awaited yet: the command waits on a confirmation dialog first.
            var removing = apps.UninstallSelectedCommand.ExecuteAsync(null);
            await TestProgram.WaitFor(() => Confirmation() is not null);
            // Answering with the primary button confirms the removal.
            Confirmation()!.Hide(FAContentDialogResult.Primary);
            await removing;
            // pm path prints nothing once the package is gone.
            await TestProgram.WaitFor(() => Shell("pm path org.ut2.asked").Trim().Length == 0);
        }
        finally
        {
            await LetGoAsync(page, row);
        }
    }

    // ---- helpers ----

    /// <summary>Connects the Bench phone through its agent from the Cloud page and makes it the active device.</summary>
    private static async Task<(CloudPageViewModel Page, CloudDeviceItem Row)> ThroughTheAgentAsync()
    {
        var page = await CloudJobsTests.OpenCloudPage(MariaToken);
        var row = CloudJobsTests.BenchPhone(page);
        // Connecting through the agent is possible only once the row allows it.
        await TestProgram.WaitFor(() => row.CanConnectSynthetic);
        await page.ConnectSyntheticCommand.ExecuteAsync(row);
        Assert.True(row.IsSyntheticSession);
        // The bridge holds exactly one session, and its serial is what adb lists for the bridged
        // handset.
        var serial = TestProgram.Get<ICloudBridgeService>().Sessions.Single().Serial;
        var monitor = TestProgram.Get<IDeviceMonitorService>();
        await TestProgram.WaitFor(() => monitor.Devices.Any(d => d.Serial == serial && d.State == DeviceConnectionState.Online));
        // Selecting the bridged serial makes every page work through the agent.
        monitor.SelectDevice(serial);
        return (page, row);
    }

    private static async Task LetGoAsync(CloudPageViewModel page, CloudDeviceItem row)
    {
        var monitor = TestProgram.Get<IDeviceMonitorService>();
        await page.DisconnectCommand.ExecuteAsync(row);
        monitor.SelectDevice("emulator-5554");
        await TestProgram.WaitFor(() => !monitor.Devices.Any(d => d.Serial.StartsWith("127.0.0.1:")));
    }

    /// <summary>
    /// Shows the page and hands back its view model from the program's services.
    /// </summary>
    private static async Task<TViewModel> PageAsync<TPage, TViewModel>() where TPage : Control where TViewModel : notnull
    {
        await TestProgram.ShowPage<TPage>();
        return TestProgram.Get<TViewModel>();
    }

    private static CloudPage PageView() => (CloudPage)TestProgram.Window.ContentFrame.Content!;

    /// <summary>
    /// Raises Click directly, which runs the button's handler as a click would.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// The first open dialog of the given type, or null when none is in the window's tree.
    /// </summary>
    private static T? Dialog<T>() where T : FAContentDialog => TestProgram.Window.GetVisualDescendants().OfType<T>().FirstOrDefault();

    /// <summary>A plain confirmation on screen.</summary>
    private static FAContentDialog? Confirmation() =>
        TestProgram.Window.GetVisualDescendants().OfType<FAContentDialog>().FirstOrDefault(dialog => dialog.GetType() == typeof(FAContentDialog));

    private static string Shell(string command) => TestProgram.RunAdb($"-s emulator-5554 shell {command}");

    /// <summary>Switches the agent's accessibility service on the device, which is what lets the agent tap.</summary>
    internal static void AllowTapping(bool allowed) =>
        TestProgram.RunAdb("-s emulator-5554 shell settings put secure enabled_accessibility_services " +
            (allowed ? AgentPackage.InputAccessibilityService : "null"));

    /// <summary>Gives or takes back the owner's consent to the agent's screen capture, on the handset.</summary>
    internal static void AllowScreen(bool allowed)
    {
        // Consent is a file in the agent's data folder on the handset: present means allowed,
        // absent means refused, and its content doesn't matter.
        var consent = Path.Combine(TestProgram.DeviceFolder, "fs", "data", "data", AgentPackage.Name, "screen_capture_allowed");
        // The folder is made first so the file can be written on a fresh handset.
        Directory.CreateDirectory(Path.GetDirectoryName(consent)!);
        if (allowed)
        {
            File.WriteAllText(consent, "");
        }
        else
        {
            // File.Delete does nothing when the file is already gone, so withdrawing twice is
            // fine.
            File.Delete(consent);
        }
    }

    /// <summary>
    /// The handset's main log, read whole each time; callers poll it with Contains.
    /// </summary>
    private static string DeviceLog() =>
        File.ReadAllText(Path.Combine(TestProgram.DeviceFolder, "fs", "data", "misc", "logd", "main"));

    /// <summary>The agent's encoder: the ffmpeg of this run's device stand-in drawing the screen.</summary>
    private static int Encoder() =>
        TestProgram.OwnProcesses().Where(p => p.Command[0] == "/usr/bin/ffmpeg" && p.Command.Contains("zerolatency")).Max(p => p.Pid);

    /// <summary>
    /// Sends a signal through the system kill command and waits for it to exit, so the signal is
    /// delivered before the test goes on.
    /// </summary>
    private static void Signal(string signal, int pid)
    {
        using var kill = Process.Start("kill", $"-{signal} {pid}");
        kill.WaitForExit();
    }
}
