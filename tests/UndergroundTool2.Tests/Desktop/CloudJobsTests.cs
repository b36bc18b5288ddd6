/*
 * Drives the desktop program's cloud features end to end through its own services, view models and
 * window. Each test signs in with the settings and connection owner the program itself uses, and
 * turns on service mode where the Cloud page or the users dialog is needed. It then acts on
 * commands and buttons and polls with TestProgram.WaitFor until the UI, the saved settings, adb or
 * the gateway process agree. The nested Gateway class builds and runs that gateway on a fixed
 * local port from a seed file, so tests that use up seed state restart it in finally blocks.
 * Static fields shared across tests record whether service mode was switched on here, so that
 * Dispose can switch it off again and restore the page that was shown.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.VisualTree;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.Hosting;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Core.Settings;
using UndergroundTool2.Desktop.Services;
using UndergroundTool2.Desktop.ViewModels;
using UndergroundTool2.Desktop.Views;
using UndergroundTool2.Desktop.Views.Pages;

namespace UndergroundTool2.Tests.Desktop;

/// <summary>
/// The cloud jobs (jobs.md A 4, I, K's cloud card and the users dialog) through the program's own composition, against
/// the gateway stand-in (stubs/cloud-gateway) whose device reaches the device stand-in the test program runs on 5555.
/// </summary>
public class CloudJobsTests : IDisposable
{
    /// <summary>
    /// The administrator's and the ordinary user's seed tokens. SignIn compares the live endpoint
    /// and the saved settings with these, so a test that finds the wanted token already connected
    /// skips a reconnect.
    /// </summary>
    private const string AdminToken = "ut2.admin.7c1e5b2d";
    private const string MariaToken = "ut2.maria.4a9f03e6";

    // ---- A. background connection ----

    [AvaloniaFact]
    public async Task BackgroundConnectionComesUpAtStartAndALossGivesTheCloudNotice()
    {
        // Start does nothing when the gateway is already running. Waiting for the startup connect
        // keeps that earlier attempt from racing the settings saved next.
        Gateway.Start();
        await StartupConnectDone();
        // Saved before the hosted service restarts, so the service connects on exactly these
        // values.
        Save(Gateway.Url, MariaToken, enabled: true);
        var client = TestProgram.Get<ICloudGatewayClient>();
        // Drops any existing link, so the connection awaited below can only come from the
        // service's own start.
        await client.DisconnectAsync();
        // The program's start, as the host runs it: the hosted service connects on what is saved.
        var service = TestProgram.Get<IEnumerable<IHostedService>>().OfType<CloudConnectionService>().Single();
        // Stopping and then starting the hosted service replays what the host does when the
        // program launches.
        await service.StopAsync(CancellationToken.None);
        await service.StartAsync(CancellationToken.None);
        // Connected alone is not enough: the user name proves the service used the token saved
        // above.
        await TestProgram.WaitFor(() => client.IsConnected && client.CurrentUser?.Name == "maria");

        // Killing the gateway process drops the link. The owner's state moves to LostConnection,
        // and the toast must carry the owner's own failure text.
        Gateway.Stop();
        var owner = TestProgram.Get<CloudConnectionOwner>();
        await TestProgram.WaitFor(() => owner.State == CloudConnectionState.LostConnection);
        await TestProgram.WaitFor(() => Toasted("Cloud", owner.Failure!.Message));
        // With the gateway back, the client reconnects without a call from the test. The larger
        // limit passed to WaitFor leaves room for that retry.
        Gateway.Start();
        await TestProgram.WaitFor(() => client.IsConnected, 40);
    }

    // ---- K. Settings: the cloud card ----

    [AvaloniaFact]
    public async Task TurningCloudOffDisconnectsAndOnConnectsAgain()
    {
        var client = await SignIn(MariaToken);
        var settings = TestProgram.Get<SettingsPageViewModel>();
        // Only the property is set, with no save command, yet the assertion below shows the switch
        // is written to the settings service.
        settings.CloudGatewayEnabled = false;
        await TestProgram.WaitFor(() => !client.IsConnected && settings.CloudGatewayStatus.StartsWith("Cloud is switched off"));
        Assert.False(TestProgram.Get<ISettingsService>().Settings.CloudGatewayEnabled);
        // Switching back on must reconnect with the token that is still saved, so the status names
        // the ordinary user again.
        settings.CloudGatewayEnabled = true;
        await TestProgram.WaitFor(() => client.IsConnected && settings.ConnectedAs.Contains("maria"));
    }

    [AvaloniaFact]
    public async Task EditingTheGatewayCancelsSavesAndSignsOut()
    {
        var client = await SignIn(MariaToken);
        var settings = TestProgram.Get<SettingsPageViewModel>();
        settings.EditCloudGatewayCommand.Execute(null);
        // A value typed during an edit must be dropped by Cancel, which restores the saved token
        // shown in the field.
        settings.CloudUserToken = "typed.but.cancelled";
        settings.CancelCloudGatewayEditCommand.Execute(null);
        Assert.Equal(MariaToken, settings.CloudUserToken);
        Assert.False(settings.IsEditingCloudGateway);

        // Enters editing directly, the same state the Edit command produces.
        settings.EditCloudCredentials();
        // Surrounding space, quotes and a trailing line break, as a careless paste might leave
        // them. The saved value checked next is the bare token, so Save strips all three.
        settings.CloudUserToken = $" \"{AdminToken}\"\n";
        await settings.SaveCloudGatewayCommand.ExecuteAsync(null);
        Assert.Equal(AdminToken, TestProgram.Get<ISettingsService>().Settings.CloudUserToken);
        // CanManageUsers becomes true only after the client has reconnected as the administrator.
        await TestProgram.WaitFor(() => client.IsConnected && client.CurrentUser?.Name == "admin" && settings.CanManageUsers);

        // Sign-out disconnects, clears the saved token and turns the action label back to a log-in
        // prompt.
        await settings.SignOutCommand.ExecuteAsync(null);
        Assert.False(client.IsConnected);
        Assert.Null(TestProgram.Get<ISettingsService>().Settings.CloudUserToken);
        Assert.Equal("Log in", settings.CloudGatewayActionLabel);
    }

    [AvaloniaFact]
    public async Task TestingAGatewayTellsAcceptedRefusedAndNoAnswer()
    {
        await SignIn(MariaToken);
        var settings = TestProgram.Get<SettingsPageViewModel>();
        settings.EditCloudCredentials();
        // Probe tests the typed values without saving them, so the program stays connected on the
        // earlier token.
        settings.CloudUserToken = AdminToken;
        await settings.ProbeCloudGatewayCommand.ExecuteAsync(null);
        await TestProgram.WaitFor(() => Toasted("Cloud", "accepted the token. It belongs to admin, an administrator."));
        settings.CloudUserToken = "nobody.knows.this";
        await settings.ProbeCloudGatewayCommand.ExecuteAsync(null);
        await TestProgram.WaitFor(() => Toasted("Cloud", "refused the token: This gateway does not know that token."));
        // A token pasted with its quotes and line break is tested as Save would keep it.
        var toasts = TestProgram.Toasts.Count;
        settings.CloudUserToken = $"\"{AdminToken}\"\n";
        await settings.ProbeCloudGatewayCommand.ExecuteAsync(null);
        await TestProgram.WaitFor(() => TestProgram.Toasts.Skip(toasts).Any(t => t.Message?.Contains(" the token") == true));
        Assert.Contains("accepted the token", TestProgram.Toasts.Skip(toasts).First(t => t.Message?.Contains(" the token") == true).Message);
        // A port where the test expects nothing to listen, so the probe ends with no answer rather
        // than with a refusal.
        settings.CloudGatewayUrl = "http://127.0.0.1:8799";
        await settings.ProbeCloudGatewayCommand.ExecuteAsync(null);
        await TestProgram.WaitFor(() => Toasted("Cloud", "did not answer"));
        // Cancel keeps the typed URL and token out of the settings used by later tests.
        settings.CancelCloudGatewayEditCommand.Execute(null);
    }

    [AvaloniaFact]
    public async Task RegeneratingMyTokenShowsTheNewOneOnceAndKeepsMeConnected()
    {
        var client = await SignIn(MariaToken);
        var settings = TestProgram.Get<SettingsPageViewModel>();
        try
        {
            // The command waits on its own dialogs, so it is started without awaiting. The test
            // answers the confirmation with the primary button and awaits the command only after
            // closing the token dialog.
            var regenerating = settings.RotateOwnTokenCommand.ExecuteAsync(null);
            (await DialogShown("Regenerate your token?")).Hide(FAContentDialogResult.Primary);
            var shown = await DialogShown("Your new token");
            // The new token is read from the read-only box in the dialog that shows it.
            var token = shown.GetVisualDescendants().OfType<TextBox>().Single(box => box.IsReadOnly).Text;
            Assert.StartsWith("ut2.", token);
            Assert.NotEqual(MariaToken, token);
            // Both the saved settings and the live endpoint already hold the new token while the
            // dialog is still open, which is how the connection survives the old token's loss.
            Assert.Equal(token, TestProgram.Get<ISettingsService>().Settings.CloudUserToken);
            Assert.True(client.IsConnected);
            Assert.Equal(token, client.Endpoint!.UserToken);
            // Hiding the token dialog lets the awaited command finish.
            shown.Hide();
            await regenerating;
        }
        finally
        {
            // Maria's seed token no longer works: the other tests start from the seed again.
            Gateway.Restart();
        }
    }

    // ---- I. Cloud page ----

    [AvaloniaFact]
    public async Task CloudPageListsGroupsAndDevicesRefreshesAndSearches()
    {
        // The seed places one device in the Workbench group, and the ordinary user can connect to
        // it.
        var page = await OpenCloudPage(MariaToken);
        var group = page.Groups.Single(g => g.Name == "Workbench");
        var row = Assert.Single(group.Devices);
        Assert.Equal("Bench phone", row.Name);
        Assert.StartsWith("Available", row.StatusText);
        Assert.True(row.CanConnect);
        Assert.Contains("maria", page.ConnectionStatus);

        // The refresh reads the list again: the status line it writes is back, and the row is the same one.
        await TestProgram.WaitFor(() => !page.Busy);
        page.ConnectionStatus = "";
        await page.RefreshCommand.ExecuteAsync(null);
        Assert.Contains("maria", page.ConnectionStatus);
        // Assert.Same requires the refresh to keep the existing row object rather than build a new
        // one.
        Assert.Same(row, page.Groups.Single(g => g.Name == "Workbench").Devices.Single());

        // Filtering updates IsMatch and IsEmpty at once, with no wait. An empty filter matches
        // every row again.
        page.Filter = "phone";
        Assert.True(row.IsMatch);
        Assert.False(page.IsEmpty);
        page.Filter = "no such thing";
        Assert.False(row.IsMatch);
        Assert.True(page.IsEmpty);
        Assert.Contains("no such thing", page.EmptyStateText);
        page.Filter = "";
        Assert.True(row.IsMatch);
    }

    [AvaloniaFact]
    public async Task ConnectingACloudDeviceBringsItIntoAdbForTheDevicePage()
    {
        var page = await OpenCloudPage(MariaToken);
        var row = BenchPhone(page);
        var monitor = TestProgram.Get<IDeviceMonitorService>();
        try
        {
            await page.ConnectCommand.ExecuteAsync(row);
            Assert.True(row.IsBridged);
            var serial = TestProgram.Get<ICloudBridgeService>().Sessions.Single().Serial;
            Assert.StartsWith("127.0.0.1:", serial);
            // The device monitor must see that serial online before the row reports it as
            // connected.
            await TestProgram.WaitFor(() => monitor.Devices.Any(d => d.Serial == serial && d.State == DeviceConnectionState.Online));
            Assert.Equal("Connected", row.StatusText);

            // Selecting the bridged serial makes the device page describe it through the cloud and
            // read its properties.
            monitor.SelectDevice(serial);
            var devicePage = TestProgram.Get<DevicePageViewModel>();
            await TestProgram.WaitFor(() => devicePage.ConnectionSummary == "Connected through the cloud as Bench phone" && devicePage.HasProperties);
        }
        finally
        {
            // Disconnects and reselects the cable-attached device whatever happened, so later
            // tests find the monitor as before.
            await page.DisconnectCommand.ExecuteAsync(row);
            monitor.SelectDevice("emulator-5554");
        }
        // After disconnect, adb must no longer list any bridged serial.
        await TestProgram.WaitFor(() => !monitor.Devices.Any(d => d.Serial.StartsWith("127.0.0.1:")));
        Assert.False(row.IsBridged);
    }

    [AvaloniaFact]
    public async Task AConnectCanBeCancelledAndADroppedSessionIsAnnounced()
    {
        var page = await OpenCloudPage(MariaToken);
        var row = BenchPhone(page);
        var bridges = TestProgram.Get<ICloudBridgeService>();

        // Not awaited, so the cancel can arrive while the connect is still in progress.
        var connecting = page.ConnectCommand.ExecuteAsync(row);
        Assert.True(row.InProgress);
        page.CancelConnectCommand.Execute(row);
        // A cancelled connect must end cleanly, leaving no bridge session and no progress flag.
        await connecting;
        Assert.False(row.InProgress);
        Assert.False(row.IsBridged);
        Assert.Empty(bridges.Sessions);
        // Whatever the gateway opened for the cancelled connect is let go, so the device is free again.
        await TestProgram.WaitFor(() => row.CanConnect, 10);

        // A session the user did not end: adb lets go of the serial from outside the program.
        await page.ConnectCommand.ExecuteAsync(row);
        var serial = bridges.Sessions.Single().Serial;
        // Runs the adb command line directly, so the program only learns of the drop from outside.
        TestProgram.RunAdb($"disconnect {serial}");
        // A session the user did not end is announced with a toast naming the device.
        await TestProgram.WaitFor(() => Toasted("Cloud", "Bench phone disconnected:"));
        await TestProgram.WaitFor(() => !row.IsBridged && bridges.Sessions.Count == 0);
        // The gateway's end of the dropped session is released too, so the device is free again.
        await TestProgram.WaitFor(() => row.CanConnect && !bridges.HasStrandedSession(row.DeviceId));
    }

    [AvaloniaFact]
    public async Task DeviceDetailsShowTheDeviceConnectionReachabilityAndAgent()
    {
        var page = await OpenCloudPage(MariaToken);
        // At the handset, the owner has allowed the screen and left the agent's tapping off.
        AgentJobsTests.AllowScreen(true);
        AgentJobsTests.AllowTapping(false);
        // Expected rows are built from the device's own getprop values, so the test does not
        // depend on what the device image holds.
        string Property(string name) => TestProgram.RunAdb($"-s emulator-5554 shell getprop {name}").Trim();
        var hardware = new CloudDetailRow("Hardware", $"{Property("ro.product.manufacturer")} · {Property("ro.product.model")}");
        var android = new CloudDetailRow("Android version", Property("ro.build.version.release"));
        try
        {
            var dialog = await OpenDeviceDialog(BenchPhone(page));
            var details = (CloudDeviceDetailsView)dialog.DataContext!;
            // The agent section fills in later than the rest, so the test waits for its
            // screen-sharing row before reading the sections.
            await TestProgram.WaitFor(() => details.Sections.Any(section => section.Rows.Contains(new CloudDetailRow("Screen sharing", CloudDeviceDetails.Yes))));
            var sections = details.Sections;
            // The collection expression also fixes the order of the section headers.
            Assert.Equal(["Device", "Connection", "Reachability", "Agent connection"], sections.Select(section => section.Header));
            Assert.Contains(hardware, sections[0].Rows);
            Assert.Contains(android, sections[0].Rows);
            Assert.Contains(new CloudDetailRow("ADB", CloudDeviceDetails.Reachable), sections[1].Rows);
            Assert.Contains(new CloudDetailRow("Remote tapping", CloudDeviceDetails.No), sections[3].Rows);
            dialog.Hide();
        }
        finally
        {
            // Only screen sharing is reset. Tapping was already left off.
            AgentJobsTests.AllowScreen(false);
        }
    }

    [AvaloniaFact]
    public async Task StaysReachableIsGrantedOverAnAdbSession()
    {
        var page = await OpenCloudPage(MariaToken);
        // Installs the agent with its permission revoked, so the dialog has something to grant.
        await InstallTheAgentWithoutItsGrant();
        var row = BenchPhone(page);
        await page.ConnectCommand.ExecuteAsync(row);
        // Wireless debugging, which the grant keeps on, came with Android 11: the device is updated to it for this test.
        var buildProp = Path.Combine(TestProgram.DeviceFolder, "fs", "system", "build.prop");
        var system = File.ReadAllText(buildProp);
        File.WriteAllText(buildProp, Regex.Replace(system, "ro.build.version.release=.*", "ro.build.version.release=11"));
        try
        {
            var dialog = await OpenDeviceDialog(row);
            var details = (CloudDeviceDetailsView)dialog.DataContext!;
            // SingleOrDefault yields null while the row is absent, so the waits below just keep
            // polling until it appears.
            string? StaysReachable() => details.Sections.SelectMany(s => s.Rows).SingleOrDefault(r => r.Label == "Stays reachable")?.Value;
            await TestProgram.WaitFor(() => StaysReachable() == CloudDeviceDetails.No);
            // The Grant button is found by its content, which CloudDeviceDetails.Grant supplies.
            await Press(dialog, button => Equals(button.Content, CloudDeviceDetails.Grant));
            await TestProgram.WaitFor(() => StaysReachable() == CloudDeviceDetails.Yes);
            // dumpsys confirms on the device itself that the grant took effect, not only in the
            // dialog.
            Assert.Contains("WRITE_SECURE_SETTINGS: granted=true",
                TestProgram.RunAdb($"-s emulator-5554 shell dumpsys package {AgentPackage.Name}"));
            dialog.Hide();
        }
        finally
        {
            // Cleanup runs in order: close the bridge, remove the agent, then restore the original
            // build.prop.
            await page.DisconnectCommand.ExecuteAsync(row);
            TestProgram.RunAdb($"-s emulator-5554 uninstall {AgentPackage.Name}");
            File.WriteAllText(buildProp, system);
        }
    }

    [AvaloniaFact]
    public async Task EnrolmentLinksAreMintedWithQrCodeCopiedAndMintedAgainToReEnrol()
    {
        // Opened with the administrator's token, under which the Enrol button is expected.
        var page = await OpenCloudPage(AdminToken);
        await Press(PageView(), button => Equals(button.Content, "Enrol a device"));
        var dialog = await Shown<EnrollDeviceDialog>();
        var enrol = (EnrollDeviceViewModel)dialog.DataContext!;
        enrol.DeviceName = "Lab tablet";
        enrol.SelectedGroup = enrol.Groups.Single(group => group.Name == "Workbench");
        await enrol.MintCommand.ExecuteAsync(null);
        Assert.Null(enrol.ErrorMessage);
        // The minted link lives under the gateway's /e/ path, and the QR code and summary are
        // filled at the same time.
        Assert.StartsWith(Gateway.Url + "/e/", enrol.Link);
        Assert.NotNull(enrol.QrCode);
        Assert.Contains("Lab tablet", enrol.MintedSummary);
        await enrol.CopyLinkCommand.ExecuteAsync(null);
        Assert.True(enrol.LinkCopied);
        // Copy writes to the window's clipboard, read back here through Avalonia.
        Assert.Equal(enrol.Link, await TestProgram.Window.Clipboard!.TryGetTextAsync());
        // Fetching the link returns JSON that names the device being enrolled.
        Assert.Contains("\"name\":\"Lab tablet\"", await Fetch(enrol.Link!));
        dialog.Hide();
        // Waits for the dialog to leave the visual tree, so the Shown call below finds the
        // re-enrol dialog and not this one as it closes.
        await TestProgram.WaitFor(() => !IsShown<EnrollDeviceDialog>());

        var device = await OpenDeviceDialog(BenchPhone(page));
        await Press(device, button => Equals(button.Content, "Re-enrol"));
        (await DialogShown("Re-enrol Bench phone?")).Hide(FAContentDialogResult.Primary);
        // The re-enrol dialog opens already filled with the existing device's name.
        await TestProgram.WaitFor(() => TestProgram.Window.GetVisualDescendants().OfType<EnrollDeviceDialog>()
            .Any(shown => ((EnrollDeviceViewModel)shown.DataContext!).DeviceName == "Bench phone"));
        dialog = await Shown<EnrollDeviceDialog>();
        enrol = (EnrollDeviceViewModel)dialog.DataContext!;
        await enrol.MintCommand.ExecuteAsync(null);
        // A re-enrol link carries the existing device id rather than a new name.
        Assert.Contains("\"deviceId\":\"bench-phone\"", await Fetch(enrol.Link!));
        dialog.Hide();
    }

    [AvaloniaFact]
    public async Task TheCableAttachedDeviceIsSetUpWithTheMintedLink()
    {
        await OpenCloudPage(AdminToken);
        // Removing the agent first means setup must install it.
        TestProgram.RunAdb($"-s emulator-5554 uninstall {AgentPackage.Name}");
        await Press(PageView(), button => Equals(button.Content, "Enrol a device"));
        var dialog = await Shown<EnrollDeviceDialog>();
        var enrol = (EnrollDeviceViewModel)dialog.DataContext!;
        enrol.DeviceName = "Desk phone";
        await enrol.MintCommand.ExecuteAsync(null);
        // The dialog finds the cable-attached device on its own after the link is minted.
        await TestProgram.WaitFor(() => enrol.AttachedSerial == "emulator-5554");
        try
        {
            // Setup installs the agent, grants its permission and starts it with the link. Each of
            // these steps is checked on the device through adb below.
            await enrol.SetUpAttachedDeviceCommand.ExecuteAsync(null);
            Assert.Null(enrol.SetupError);
            Assert.StartsWith("Done: the agent is installed, has the link", enrol.SetupStatus);
            Assert.Contains(AgentPackage.Name, TestProgram.RunAdb($"-s emulator-5554 shell pm list packages {AgentPackage.Name}"));
            Assert.Contains("granted=true", TestProgram.RunAdb($"-s emulator-5554 shell dumpsys package {AgentPackage.Name}"));
            // The activity manager's log must show an activity started with the minted link as its
            // data.
            Assert.Contains($"dat={enrol.Link}", TestProgram.RunAdb("-s emulator-5554 shell logcat -d -s ActivityTaskManager"));
        }
        finally
        {
            dialog.Hide();
            TestProgram.RunAdb($"-s emulator-5554 uninstall {AgentPackage.Name}");
        }
    }

    [AvaloniaFact]
    public async Task ADeviceIsMovedBetweenGroupsAndForgotten()
    {
        var page = await OpenCloudPage(AdminToken);
        try
        {
            var row = BenchPhone(page);
            // The move choice with a null GroupId means no group, so the device goes out of
            // Workbench and then back in.
            row.MoveTarget = row.MoveTargets.Single(choice => choice.GroupId is null);
            await page.MoveCommand.ExecuteAsync(row);
            await TestProgram.WaitFor(() => page.Groups.Single(group => group.Devices.Contains(row)).GroupId is null);
            row.MoveTarget = row.MoveTargets.Single(choice => choice.Name == "Workbench");
            await page.MoveCommand.ExecuteAsync(row);
            await TestProgram.WaitFor(() => page.Groups.Single(group => group.Devices.Contains(row)).Name == "Workbench");

            var dialog = await OpenDeviceDialog(row);
            await Press(dialog, button => Equals(button.Content, "Forget"));
            (await DialogShown("Forget Bench phone?")).Hide(FAContentDialogResult.Primary);
            // The seed has one device, so after forgetting it no group holds any device.
            await TestProgram.WaitFor(() => !page.Groups.SelectMany(group => group.Devices).Any());
        }
        finally
        {
            // The stand-in has no agent to enrol the device again: it starts from its seed instead.
            Gateway.Restart();
        }
    }

    [AvaloniaFact]
    public async Task AGroupIsCreatedForTheChosenAudience()
    {
        var page = await OpenCloudPage(AdminToken);
        await Press(PageView(), button => Equals(button.Content, "New group"));
        page.NewGroupName = "Night shift";
        // The audience is set to chosen users and one candidate is picked. The creating
        // administrator also ends up a member, as the assertion below shows.
        page.Visibility.PicksChosen = true;
        page.Visibility.Candidates.Single(candidate => candidate.Label == "maria").IsChosen = true;
        await page.CreateGroupCommand.ExecuteAsync(null);
        await TestProgram.WaitFor(() => page.Groups.Any(group => group.Name == "Night shift"));
        var created = page.Groups.Single(group => group.Name == "Night shift");
        Assert.True(created.IsPrivate);
        // Order sorts the member names, so the comparison does not depend on the order the gateway
        // returns.
        Assert.Equal(["admin", "maria"], created.Members.Select(member => member.Name).Order());
        // Cleans up through the client directly rather than through the page.
        await TestProgram.Get<ICloudGatewayClient>().DeleteGroupAsync(created.GroupId!.Value);
    }

    [AvaloniaFact]
    public async Task AGroupIsRenamedSharedAndDeleted()
    {
        var page = await OpenCloudPage(AdminToken);
        // Created outside the page, with managed visibility and only the administrator's id. The
        // page still picks it up without a refresh call.
        await TestProgram.Get<ICloudGatewayClient>().CreateGroupAsync("Spares", CloudGroupVisibility.Managed, ["u-admin"]);
        await TestProgram.WaitFor(() => page.Groups.Any(group => group.Name == "Spares"));
        var group = page.Groups.Single(group => group.Name == "Spares");
        Assert.True(group.IsPrivate);

        // Renaming is three steps: begin, edit EditName, then commit. The group leaves edit mode
        // once the gateway accepts the new name.
        page.BeginRenameGroupCommand.Execute(group);
        group.EditName = "Spare phones";
        await page.RenameGroupCommand.ExecuteAsync(group);
        await TestProgram.WaitFor(() => group.Name == "Spare phones" && !group.IsEditingName);

        // A managed group whose only member is the creator opens its audience editor on the
        // only-me choice.
        page.EditGroupVisibilityCommand.Execute(group);
        Assert.True(group.Audience.PicksOnlyMe);
        group.Audience.PicksEveryone = true;
        await page.SetGroupVisibilityCommand.ExecuteAsync(group);
        await TestProgram.WaitFor(() => !group.IsPrivate && !group.IsEditingAudience);

        // Delete waits on a confirmation dialog, so it is started first and the dialog is answered
        // with the primary button.
        var deleting = page.DeleteGroupCommand.ExecuteAsync(group);
        (await DialogShown("Delete Spare phones?")).Hide(FAContentDialogResult.Primary);
        await deleting;
        await TestProgram.WaitFor(() => !page.Groups.Contains(group));
    }

    // ---- K. Users dialog ----

    [AvaloniaFact]
    public async Task UsersAreListedAndSearched()
    {
        var (dialog, users) = await OpenUsersDialog();
        Assert.Contains(users.Users, row => row.Name == "admin");
        Assert.Contains(users.Users, row => row.Name == "maria");
        // The search term is trimmed and matched without regard to case, so the padded upper-case
        // fragment lists exactly one user.
        users.SearchTerm = "  MAR ";
        Assert.Equal(["maria"], users.ListedUsers.Cast<CloudUserItem>().Select(row => row.Name));
        users.SearchTerm = "nobody here";
        // When nothing matches, the message repeats the term that was typed.
        Assert.True(users.ShowNoMatchMessage);
        Assert.Contains("nobody here", users.NoMatchMessage);
        users.SearchTerm = "";
        dialog.Hide();
    }

    [AvaloniaFact]
    public async Task ANewUserGetsATokenShownOnce()
    {
        var (dialog, users) = await OpenUsersDialog();
        users.ShowNewUserCommand.Execute(null);
        users.NewUserName = "olga";
        users.NewUserDisplayName = "Olga";
        await users.CreateUserCommand.ExecuteAsync(null);
        Assert.True(users.IsBearerShowing);
        var token = users.Bearer;
        Assert.StartsWith("ut2.", token);
        await users.CopyBearerCommand.ExecuteAsync(null);
        Assert.Equal("Copied.", users.CopyStatus);
        Assert.Equal(token, await TestProgram.Window.Clipboard!.TryGetTextAsync());
        // Returning to the list clears Bearer, so the new token is shown only once.
        users.ShowListCommand.Execute(null);
        Assert.Equal("", users.Bearer);
        await TestProgram.WaitFor(() => users.Users.Any(row => row.Name == "olga" && row.DisplayName == "Olga"));
        // The gateway must accept the new token on a separate probe, not only show it.
        Assert.Equal(CloudTokenVerdict.Accepted, (await Probe(token)).Verdict);
        dialog.Hide();
    }

    [AvaloniaFact]
    public async Task AUserIsRenamedMadeAdminAndDisabledButNeverTheLastAdminOrMyself()
    {
        var (dialog, users) = await OpenUsersDialog();
        var me = users.Users.Single(row => row.Name == "admin");
        // As the only administrator and the signed-in user, this row can neither be demoted nor
        // disabled, and each block gives its reason.
        Assert.False(me.CanToggleAdmin);
        Assert.Equal(CloudUserText.LastAdminCannotBeDemoted, me.AdminBlockedReason);
        Assert.False(me.CanChangeEnabled);
        Assert.Equal(CloudUserText.YouCannotDisableYourself, me.EnabledBlockedReason);

        var maria = users.Users.Single(row => row.Name == "maria");
        users.OpenUserCommand.Execute(maria);
        Assert.True(users.IsDetailShowing);
        maria.EditDisplayName = "Maria R.";
        await users.SaveDisplayNameCommand.ExecuteAsync(maria);
        Assert.Equal("Maria R.", users.Users.Single(row => row.Name == "maria").DisplayName);
        await users.ToggleAdminCommand.ExecuteAsync(maria);
        Assert.True(users.Users.Single(row => row.Name == "maria").IsAdmin);
        // Once another user is an administrator, demoting the signed-in user becomes allowed, so
        // its row is recomputed.
        Assert.True(me.CanToggleAdmin);
        // The second toggle undoes the promotion, leaving the seed's roles for later tests.
        await users.ToggleAdminCommand.ExecuteAsync(maria);
        await users.SetEnabledCommand.ExecuteAsync(maria);
        Assert.False(users.Users.Single(row => row.Name == "maria").IsEnabled);
        // A disabled user's token is refused when probed.
        Assert.Equal(CloudTokenVerdict.Refused, (await Probe(MariaToken)).Verdict);
        // The row is looked up again before re-enabling, so the command gets the list's current
        // object.
        await users.SetEnabledCommand.ExecuteAsync(users.Users.Single(row => row.Name == "maria"));
        Assert.True(users.Users.Single(row => row.Name == "maria").IsEnabled);
        Assert.Equal("", users.Error);
        dialog.Hide();
    }

    [AvaloniaFact]
    public async Task GroupsADisabledUserLeavesBehindAreTakenOver()
    {
        var client = await SignIn(MariaToken);
        // A managed group whose only member is the ordinary user, so disabling that user leaves it
        // without an owner.
        await client.CreateGroupAsync("Maria's bench", CloudGroupVisibility.Managed, ["u-maria"]);
        var (dialog, users) = await OpenUsersDialog();
        await users.SetEnabledCommand.ExecuteAsync(users.Users.Single(row => row.Name == "maria"));
        // Disabling a user who leaves groups behind switches the dialog to the orphans view rather
        // than the list.
        await TestProgram.WaitFor(() => users.IsOrphansShowing);
        var orphan = Assert.Single(users.Orphans);
        Assert.Contains("Maria's bench", orphan.Summary);
        // Take-over makes the administrator the group's creator and brings the list back.
        await users.TakeOverCommand.ExecuteAsync(orphan);
        await TestProgram.WaitFor(() => users.IsListShowing);
        var mine = (await client.ListGroupsAsync()).Single(group => group.Name == "Maria's bench");
        Assert.Equal("u-admin", mine.CreatedByUserId);

        // Re-enables the user and deletes the group, so later tests start from the seed's state.
        await users.SetEnabledCommand.ExecuteAsync(users.Users.Single(row => row.Name == "maria"));
        await client.DeleteGroupAsync(mine.GroupId);
        dialog.Hide();
    }

    [AvaloniaFact]
    public async Task AnotherUsersTokenIsRegenerated()
    {
        var client = await SignIn(AdminToken);
        // Created through the client, which returns the user's first token for comparison below.
        var old = await client.CreateUserAsync("pavel", null, isAdmin: false);
        var (dialog, users) = await OpenUsersDialog();
        var pavel = users.Users.Single(row => row.Name == "pavel");
        users.ShowRegenerateCommand.Execute(pavel);
        Assert.True(users.IsRegenerateShowing);
        Assert.Equal(CloudUserText.RegenerateHeading("pavel"), users.RegenerateHeading);
        await users.ConfirmRegenerateCommand.ExecuteAsync(null);
        Assert.True(users.IsBearerShowing);
        Assert.NotEqual(old.Token, users.Bearer);
        Assert.Equal(CloudTokenVerdict.Accepted, (await Probe(users.Bearer)).Verdict);
        // Regenerating must make the old token stop working, not only issue a new one.
        Assert.Equal(CloudTokenVerdict.Refused, (await Probe(old.Token)).Verdict);
        dialog.Hide();
    }

    [AvaloniaFact]
    public async Task AUserIsRemovedButNeverMyself()
    {
        var client = await SignIn(AdminToken);
        var quinn = await client.CreateUserAsync("quinn", null, isAdmin: false);
        var (dialog, users) = await OpenUsersDialog();
        var me = users.Users.Single(row => row.Name == "admin");
        // The signed-in user's own row cannot be removed, and the block gives its reason.
        Assert.False(me.CanRemove);
        Assert.Equal(CloudUserText.YouCannotRemoveYourself, me.RemoveBlockedReason);

        await users.ShowRemoveCommand.ExecuteAsync(users.Users.Single(row => row.Name == "quinn"));
        Assert.True(users.IsRemoveShowing);
        // Confirmation is sent only once IsPriced is set.
        await TestProgram.WaitFor(() => users.IsPriced);
        await users.RemoveUserCommand.ExecuteAsync(null);
        Assert.True(users.IsListShowing);
        Assert.Equal(CloudUserText.Removed("quinn"), users.Notice);
        Assert.DoesNotContain(users.Users, row => row.Name == "quinn");
        // A removed user's token is refused when probed.
        Assert.Equal(CloudTokenVerdict.Refused, (await Probe(quinn.Token)).Verdict);
        dialog.Hide();
    }

    /// <summary>Leaves the window as the test found it: service mode off again and the page it showed.</summary>
    public void Dispose() => LeaveAsFound();

    // ---- helpers ----

    /// <summary>The page the window showed, and whether service mode was off, before <see cref="ServiceMode"/> turned it on.</summary>
    private static object? _foundPage;
    /// <summary>
    /// Static, so the value is shared by every test and by other classes calling the internal
    /// helpers. ServiceMode sets it only when it is the one switching service mode on.
    /// </summary>
    private static bool _turnedServiceModeOn;

    /// <summary>Turns service mode off again if <see cref="ServiceMode"/> turned it on, and goes back to the page it found.</summary>
    internal static void LeaveAsFound()
    {
        // There is nothing to undo when service mode was already on or was never switched on here.
        if (!_turnedServiceModeOn)
        {
            return;
        }
        // Cleared first, so a later ServiceMode call records the page afresh.
        _turnedServiceModeOn = false;
        var window = TestProgram.Window;
        // The found page is restored while service mode is still on, before the taps below switch
        // it off.
        window.RootNavigation.SelectedItem = _foundPage;
        var shell = (MainWindowViewModel)window.DataContext!;
        // At most ten logo taps, stopping as soon as the shell reports service mode off. The bound
        // keeps the loop finite even if it never turns off.
        for (var tap = 0; tap < 10 && shell.IsServiceModeActive; tap++)
        {
            shell.RegisterLogoTap();
        }
    }

    /// <summary>Signs in as the administrator and opens Settings → Manage users.</summary>
    private static async Task<(UsersDialog Dialog, UsersDialogViewModel Users)> OpenUsersDialog()
    {
        // Needs the administrator, since only that user is given the Manage users action.
        await SignIn(AdminToken);
        var window = TestProgram.Window;
        await ServiceMode();
        // Settings sits among the footer items, found by the page type stored in its tag.
        window.RootNavigation.SelectedItem = window.RootNavigation.FooterMenuItems.OfType<FANavigationViewItem>()
            .Single(item => Equals(item.Tag, typeof(SettingsPage)));
        // Only a visible Manage users button counts, so the press waits until the cloud card
        // actually shows it.
        await Press(window.ContentFrame, button => Equals(button.Content, "Manage users") && button.IsEffectivelyVisible);
        var dialog = await Shown<UsersDialog>();
        var users = (UsersDialogViewModel)dialog.DataContext!;
        // The dialog is returned only once its list has loaded and it is no longer busy.
        await TestProgram.WaitFor(() => users.IsListShowing && !users.IsBusy && users.Users.Count > 0);
        return (dialog, users);
    }

    /// <summary>
    /// Builds an endpoint from the gateway URL and the given token, apart from the saved settings,
    /// so any token can be checked without signing in with it.
    /// </summary>
    private static Task<CloudTokenProbe> Probe(string token) =>
        TestProgram.Get<ICloudGatewayClient>().ProbeTokenAsync(new CloudGatewayEndpoint(new Uri(Gateway.Url), token), CancellationToken.None);

    /// <summary>
    /// Turns service mode on (ten taps on the logo), which shows the Cloud page and the cloud card in Settings, once the
    /// window has opened on its first page.
    /// </summary>
    private static async Task ServiceMode()
    {
        var window = TestProgram.Window;
        // Waits for the window's first page, so the page recorded below is a real one.
        await TestProgram.WaitFor(() => window.ContentFrame.Content is not null);
        var shell = (MainWindowViewModel)window.DataContext!;
        // Records the page only the first time this helper turns service mode on, not when it was
        // already on before the tests.
        if (!shell.IsServiceModeActive && !_turnedServiceModeOn)
        {
            _turnedServiceModeOn = true;
            _foundPage = window.RootNavigation.SelectedItem;
        }
        // Up to ten taps, stopping once the shell reports service mode active. The assertion fails
        // the test if ten taps were not enough.
        for (var tap = 0; tap < 10 && !shell.IsServiceModeActive; tap++)
        {
            shell.RegisterLogoTap();
        }
        Assert.True(shell.IsServiceModeActive);
    }

    /// <summary>
    /// The cast assumes the Cloud page is the frame's current content.
    /// </summary>
    private static CloudPage PageView() => (CloudPage)TestProgram.Window.ContentFrame.Content!;

    /// <summary>Presses the button under <paramref name="root"/> that <paramref name="which"/> picks, once it is shown, as a click would: its Click handlers run.</summary>
    private static async Task Press(Visual root, Func<Button, bool> which)
    {
        Button? button = null;
        // The predicate assigns the button it finds, so the same lookup both ends the wait and
        // hands over the button.
        await TestProgram.WaitFor(() => (button = root.GetVisualDescendants().OfType<Button>().FirstOrDefault(which)) is not null);
        // Raising ClickEvent runs the button's Click handlers with no pointer input.
        button!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>The row's Options button, and the device dialog it opens.</summary>
    private static async Task<CloudDeviceDialog> OpenDeviceDialog(CloudDeviceItem row)
    {
        // Every row has an Options button, and matching the DataContext picks this row's one.
        await Press(PageView(), button => button.DataContext == row && Equals(button.Content, "Options"));
        return await Shown<CloudDeviceDialog>();
    }

    private static bool IsShown<T>() where T : FAContentDialog => TestProgram.Window.GetVisualDescendants().OfType<T>().Any();

    private static async Task<T> Shown<T>() where T : FAContentDialog
    {
        await TestProgram.WaitFor(IsShown<T>);
        // When several dialogs of this type are open, the first in the visual tree is taken.
        return TestProgram.Window.GetVisualDescendants().OfType<T>().First();
    }

    private static async Task<string> Fetch(string url)
    {
        // A short-lived client per fetch, disposed when the method returns.
        using var http = new HttpClient();
        return await http.GetStringAsync(url);
    }

    /// <summary>The gateway's agent on the device stand-in, as a fresh install would leave it: not yet allowed to keep wireless debugging on.</summary>
    private static async Task InstallTheAgentWithoutItsGrant()
    {
        using var http = new HttpClient();
        // The agent is downloaded from the gateway into TestProgram.Home before installing.
        var apk = Path.Combine(TestProgram.Home, "agent.apk");
        await File.WriteAllBytesAsync(apk, await http.GetByteArrayAsync(Gateway.Url + "/agent.apk"));
        // Install -r replaces an existing copy, and its output must report success.
        Assert.Contains("Success", TestProgram.RunAdb($"-s emulator-5554 install -r \"{apk}\""));
        // Revoking the permission leaves the agent as a fresh install would find it.
        TestProgram.RunAdb($"-s emulator-5554 shell pm revoke {AgentPackage.Name} android.permission.WRITE_SECURE_SETTINGS");
    }

    /// <summary>Signs in, turns service mode on so the Cloud page is in the sidebar, and opens it on the gateway's lists.</summary>
    internal static async Task<CloudPageViewModel> OpenCloudPage(string token)
    {
        await SignIn(token);
        await ServiceMode();
        // Opens the page only after service mode has put it in the sidebar.
        await TestProgram.ShowPage<CloudPage>();
        var page = TestProgram.Get<CloudPageViewModel>();
        // Waits for IsLocked and for the seed device to appear in some group.
        await TestProgram.WaitFor(() => page.IsLocked && page.Groups.Any(group => group.Devices.Any(row => row.Name == "Bench phone")));
        return page;
    }

    /// <summary>
    /// Single fails the test if the seed device is missing or listed more than once.
    /// </summary>
    internal static CloudDeviceItem BenchPhone(CloudPageViewModel page) =>
        page.Groups.SelectMany(group => group.Devices).Single(row => row.Name == "Bench phone");

    /// <summary>Connects the program on the gateway stand-in with <paramref name="token"/>, unless it already is.</summary>
    internal static async Task<ICloudGatewayClient> SignIn(string token)
    {
        // Safe to call each time: Start does nothing while the gateway runs.
        Gateway.Start();
        var client = TestProgram.Get<ICloudGatewayClient>();
        await StartupConnectDone();
        // Any of three mismatches forces a save and a reconnect. For example, being connected on
        // the administrator's token when the ordinary user's is wanted fails the second check.
        if (!client.IsConnected || client.Endpoint?.UserToken != token || TestProgram.Get<ISettingsService>().Settings.CloudUserToken != token)
        {
            Save(Gateway.Url, token, enabled: true);
            var outcome = await TestProgram.Get<CloudConnectionOwner>().ConnectAsync();
            // A failed connect fails the test with the owner's message.
            Assert.True(outcome.State == CloudConnectionState.Connected, outcome.Message);
        }
        return client;
    }

    /// <summary>The program connects on what is saved as it starts; a test's own connect waits for that attempt to end.</summary>
    private static Task StartupConnectDone() =>
        TestProgram.WaitFor(() => TestProgram.Get<CloudConnectionOwner>().State != CloudConnectionState.Connecting);

    /// <summary>The content dialog titled <paramref name="title"/>, once it is on screen.</summary>
    internal static async Task<FAContentDialog> DialogShown(string title)
    {
        FAContentDialog? dialog = null;
        // Titles are compared with Equals, since a dialog's title is an object and not always a
        // string.
        await TestProgram.WaitFor(() => (dialog = TestProgram.Window.GetVisualDescendants().OfType<FAContentDialog>()
            .FirstOrDefault(shown => Equals(shown.Title, title))) is not null);
        return dialog!;
    }

    private static void Save(string? url, string? token, bool enabled)
    {
        var settings = TestProgram.Get<ISettingsService>();
        // Writes the three values together and then saves them, since the connection owner
        // connects on what is saved.
        settings.Settings.CloudGatewayUrl = url;
        settings.Settings.CloudUserToken = token;
        settings.Settings.CloudGatewayEnabled = enabled;
        settings.Save();
    }

    /// <summary>A warning or success toast with this title whose text holds <paramref name="text"/> is on screen.</summary>
    internal static bool Toasted(string title, string text) =>
        TestProgram.Window.GetVisualDescendants().OfType<NotificationCard>()
            .Any(card => card.Content is INotification toast && toast.Title == title && toast.Message?.Contains(text) == true);

    /// <summary>
    /// The gateway stand-in (stubs/cloud-gateway) on 127.0.0.1:8700, its device pointed at the device stand-in's adbd that the
    /// test program runs on 5555. Built with <c>dotnet build</c> when its sources are newer than the build, started on first
    /// use, and started again from its seed on request.
    /// </summary>
    internal static class Gateway
    {
        /// <summary>
        /// A fixed local address, used both to start the process and by every test that talks to
        /// the gateway.
        /// </summary>
        public const string Url = "http://127.0.0.1:8700";

        /// <summary>
        /// The gateway project's folder, and the assembly path the build below produces.
        /// </summary>
        private static readonly string Project = Path.Combine(TestProgram.RepoRoot, "stubs", "cloud-gateway");
        private static readonly string Built = Path.Combine(Project, "bin", "Debug", "net10.0", "cloud-gateway.dll");
        /// <summary>
        /// One process shared by all tests in the run.
        /// </summary>
        private static Process? _process;

        /// <summary>
        /// The static constructor kills the process when the test run exits, so it does not outlive
        /// the run.
        /// </summary>
        static Gateway() => AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop();

        public static void Start()
        {
            // An already running process is reused. Only a missing or exited process leads to a
            // new start.
            if (_process is { HasExited: false })
            {
                return;
            }
            // Only the project folder's top-level files are compared, and the newest write time
            // among them is taken.
            var sources = Directory.EnumerateFiles(Project).Max(File.GetLastWriteTimeUtc);
            // Rebuilds when the assembly is missing or older than those files.
            if (!File.Exists(Built) || File.GetLastWriteTimeUtc(Built) < sources)
            {
                Run("dotnet", "build stubs/cloud-gateway --nologo -v q");
            }
            // Passes the seed file, the listen address, the adbd address the gateway's device
            // uses, and a working folder under TestProgram.Home.
            _process = TestProgram.StartQuietly("dotnet",
                $"\"{Built}\" --seed stubs/cloud-gateway/seed.json --urls {Url} --adbd 127.0.0.1:5555 " +
                $"--work \"{Path.Combine(TestProgram.Home, "cloud-gateway")}\"");
            using var http = new HttpClient();
            // The process gets thirty seconds to answer its health check.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                try
                {
                    // Polls the health endpoint until it answers with a success status.
                    if (http.GetAsync(Url + "/health").Result.IsSuccessStatusCode)
                    {
                        return;
                    }
                }
                catch (Exception) when (DateTime.UtcNow < deadline && !_process.HasExited)
                {
                }
                // The catch filter swallows errors only before the deadline and while the process
                // lives. Past the deadline, a non-success answer fails this assertion.
                Assert.True(DateTime.UtcNow < deadline, "The gateway stand-in did not start.");
                // Pauses briefly between polls.
                Thread.Sleep(100);
            }
        }

        /// <summary>Starts it again from its seed, for a test that changed what the seed says (a token, a device).</summary>
        public static void Restart()
        {
            // Stop followed by Start gives a fresh process that loads its seed again.
            Stop();
            Start();
        }

        public static void Stop()
        {
            if (_process is { HasExited: false })
            {
                // Kills the whole process tree and waits for it to exit, so the port is free for a
                // restart.
                _process.Kill(entireProcessTree: true);
                _process.WaitForExit();
            }
        }

        private static void Run(string file, string arguments)
        {
            // The repository root as working directory lets the relative project path resolve, and
            // redirected output can be reported on failure.
            using var process = Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = TestProgram.RepoRoot, RedirectStandardOutput = true })!;
            // Reads all output before waiting, so a full output pipe cannot stall the build.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // A failed build fails the test and shows the build's output.
            Assert.True(process.ExitCode == 0, output);
        }
    }
}
