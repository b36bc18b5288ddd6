/*
 * Tests the cloud rules as pure functions on values built in place, plus the connection owner
 * running against a settings file and a gateway faked by Fake<T>. Fake<T> routes every interface
 * call through one function, so a test scripts the gateway by method name and changes its answers
 * between calls through captured variables. Most tests start from Device() and vary one field with
 * a with-expression, so each expected text traces back to that change.
 */
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Core.Settings;

namespace UndergroundTool2.Tests.Core;

/// <summary>The rules the cloud jobs rest on: what a connect came to, a probe's verdict, holds, row texts, audiences, guards, search.</summary>
public class CloudRulesTests
{
    /// <summary>
    /// Shared identity: the fake gateway hands it out on a successful connect and the token probe
    /// reports it as owner, so expected texts name maria.
    /// </summary>
    private static readonly CloudIdentity Maria = new("u-maria", "maria", false);

    [Fact]
    public async Task ConnectionOwner_SaysWhatAConnectCameToFromTheSwitchTheSavedCredentialAndTheGateway()
    {
        // A new temporary directory per run means the settings file starts absent, so only the
        // values set below drive the owner.
        var settings = new SettingsService(Path.Combine(Directory.CreateTempSubdirectory("ut2-cloud-").FullName, "settings.json"),
            NullLogger<SettingsService>.Instance);
        Exception? failure = null;
        CloudIdentity? signedIn = null;
        // The lambda reads failure and signedIn at call time, so later lines change what the next
        // ConnectAsync sees; a successful connect stores Maria in signedIn, so the CurrentUser
        // getter returns null until then.
        var gateway = Fake<ICloudGatewayClient>.Of((method, _) => method.Name switch
        {
            nameof(ICloudGatewayClient.ConnectAsync) when failure is not null => Task.FromException(failure),
            nameof(ICloudGatewayClient.ConnectAsync) => Task.FromResult(signedIn = Maria),
            "get_CurrentUser" => signedIn,
            _ => null,
        });
        var owner = new CloudConnectionOwner(gateway, Fake<ICloudBridgeService>.Of((_, _) => null), settings, NullLogger<CloudConnectionOwner>.Instance);

        settings.Settings.CloudGatewayEnabled = false;
        Assert.Equal(new CloudConnectionOutcome(CloudConnectionState.Offline, "Cloud is switched off, so nothing was connected."),
            await owner.ConnectAsync());

        settings.Settings.CloudGatewayEnabled = true;
        // An ftp address with a token is reported exactly like a missing address and token.
        settings.Settings.CloudGatewayUrl = "ftp://gw.example";
        settings.Settings.CloudUserToken = "ut2.maria.1";
        Assert.Equal(new CloudConnectionOutcome(CloudConnectionState.Offline,
            "There is no gateway address and token saved, so there is nothing to connect to."), await owner.ConnectAsync());

        settings.Settings.CloudGatewayUrl = "http://127.0.0.1:8700";
        failure = new CloudGatewayException("This gateway does not know that token.");
        // The gateway exception's message becomes the outcome text unchanged, and the state is
        // LostConnection rather than Offline.
        Assert.Equal(new CloudConnectionOutcome(CloudConnectionState.LostConnection, "This gateway does not know that token."),
            await owner.ConnectAsync());
        // No user has signed in yet, so NoLongerConnected falls back to the plain "Not connected:"
        // prefix before the failure message.
        Assert.Equal("Not connected: This gateway does not know that token.", CloudUserText.NoLongerConnected(owner.LastKnownUser, owner.Failure));

        failure = null;
        Assert.Equal(new CloudConnectionOutcome(CloudConnectionState.Connected, "Signed in as maria"), await owner.ConnectAsync());
        Assert.Equal(Maria, owner.LastKnownUser);

        // A gateway that cannot be reached is retried in the background until cloud is switched off.
        failure = new SocketException((int)SocketError.ConnectionRefused);
        // A refused socket also gives LostConnection; since maria signed in before, the failure
        // text now names the account that was lost.
        Assert.Equal(CloudConnectionState.LostConnection, (await owner.ConnectAsync()).State);
        Assert.StartsWith("No longer signed in as maria: ", CloudUserText.NoLongerConnected(owner.LastKnownUser, owner.Failure));
        Assert.Equal(CloudConnectionState.Offline, (await owner.SetEnabledAsync(false)).State);
        Assert.Equal(CloudConnectionState.Offline, owner.State);
    }

    /// <summary>
    /// Columns: verdict, whether the connection is encrypted, whether the probe admits the token,
    /// and the card text. Unidentified still admits; a blank TooOld reason reads as no reason
    /// given; a refusal gets a full stop added; an unencrypted NoAnswer appends NotEncrypted.
    /// </summary>
    [Theory]
    [InlineData(CloudTokenVerdict.Accepted, true, true, "The gateway accepted the token. It belongs to maria.")]
    [InlineData(CloudTokenVerdict.Unidentified, true, true, "The gateway accepted the token. It does not say which account the token belongs to.")]
    [InlineData(CloudTokenVerdict.Refused, true, false, "The gateway refused the token: This gateway does not know that token.")]
    [InlineData(CloudTokenVerdict.TooOld, true, false, "The gateway answered, but it is running an older build than this application: no reason was given.")]
    [InlineData(CloudTokenVerdict.NoAnswer, false, false, "The gateway did not answer: Connection refused. " + CloudConnectionText.NotEncrypted)]
    public void TokenProbe_VerdictDecidesAdmissionAndWhatTheCardSays(CloudTokenVerdict verdict, bool encrypted, bool accepted, string said)
    {
        var probe = verdict switch
        {
            CloudTokenVerdict.Accepted => CloudTokenProbe.Answered(Maria),
            CloudTokenVerdict.Unidentified => CloudTokenProbe.Answered(null),
            CloudTokenVerdict.Refused => CloudTokenProbe.Refused("This gateway does not know that token"),
            CloudTokenVerdict.TooOld => CloudTokenProbe.TooOld("  "),
            _ => CloudTokenProbe.NoAnswer("Connection refused"),
        };
        Assert.Equal(verdict, probe.Verdict);
        Assert.Equal(accepted, probe.Accepted);
        Assert.Equal(said, CloudConnectionText.Probe(probe, encrypted));
    }

    /// <summary>
    /// Columns: who holds the device, the caller's name, and the expected holder; a null caller
    /// sees Nobody even when admin holds the device.
    /// </summary>
    [Theory]
    [InlineData(null, "maria", CloudDeviceHolder.Nobody)]
    [InlineData("maria", "maria", CloudDeviceHolder.Me)]
    [InlineData("admin", "maria", CloudDeviceHolder.SomebodyElse)]
    [InlineData("admin", null, CloudDeviceHolder.Nobody)]
    public void DeviceHold_OnlySomebodyElsesSessionBlocksAVerb(string? inUseBy, string? caller, CloudDeviceHolder holder)
    {
        var device = Device() with { InUseBy = inUseBy };
        var who = caller is null ? null : Maria;
        Assert.Equal(holder, CloudDeviceHold.For(device, who));
        // Every verb is checked: Blocks returns null when the verb may run and a message naming
        // the holder otherwise.
        foreach (var verb in Enum.GetValues<CloudDeviceVerb>())
        {
            var blocked = CloudDeviceHold.Blocks(verb, device, who);
            Assert.Equal(holder == CloudDeviceHolder.SomebodyElse, blocked is not null);
            Assert.True(blocked is null || blocked.StartsWith("admin has a session open on this device"));
        }
    }

    /// <summary>
    /// Columns: Android release, blocker, Mode, whether the agent can serve a session, and the
    /// text. Release 10 with no blocker reads as No ADB; Mode T, or nothing known, falls back to
    /// the generic adb text.
    /// </summary>
    [Theory]
    [InlineData("10", null, "W", true, "No ADB, reachable through agent")]
    [InlineData("10", null, "W", false, "No ADB, and this agent version cannot serve a session")]
    [InlineData("14", CloudDeviceBlocker.WirelessDebuggingOff, "W", true, "Wireless debugging is off, reachable through agent")]
    [InlineData("14", CloudDeviceBlocker.NoWifi, "W", false, "Not on Wi-Fi")]
    [InlineData("14", CloudDeviceBlocker.PairingLost, "W", false, "Not paired")]
    [InlineData("14", CloudDeviceBlocker.PairingLost, "T", false, "adb is not reachable on the device")]
    [InlineData(null, null, null, false, "adb is not reachable on the device")]
    public void BlockerText_NamesTheCauseAndTheAgentRoute(string? release, CloudDeviceBlocker? blocker, string? mode, bool agent, string text)
    {
        var device = Device() with { AdbdReachable = false, AndroidRelease = release, Blocker = blocker, Mode = mode, SyntheticAvailable = agent };
        Assert.Equal(text, CloudBlockerText.For(device));
    }

    [Fact]
    public void LastHeardText_IsSaidOnceForAnOfflineDeviceInItsOwnWordsWhereItGaveThem()
    {
        // Expected texts reuse Stamp's own output, so the test fixes the wording around the time,
        // not its format.
        var seen = DateTimeOffset.Now.AddMinutes(-5);
        var stamp = CloudLastHeardText.Stamp(seen);
        var offline = Device() with { Online = false, LastSeen = seen };

        // An offline device with no reason appends the stamp to the label; a departure reason
        // replaces the label with the device's own wording.
        Assert.Equal($"Offline, last heard {stamp}", CloudLastHeardText.For("Offline", offline));
        Assert.Equal($"The device said it was shutting down at {stamp}",
            CloudLastHeardText.For("Offline", offline with { OfflineReason = CloudDepartureText.Shutdown }));
        Assert.Equal($"Remote access was switched off on the device at {stamp}",
            CloudLastHeardText.For("Offline", offline with { OfflineReason = CloudDepartureText.Stopped }));
        // Without LastSeen, when disabled, or once online, the label comes back as given.
        Assert.Equal("Offline", CloudLastHeardText.For("Offline", offline with { LastSeen = null }));
        Assert.Equal("Access ended by the owner", CloudLastHeardText.For("Access ended by the owner", offline with { Disabled = true }));
        Assert.Equal("Available", CloudLastHeardText.For("Available", offline with { Online = true }));
        Assert.True(CloudLastHeardText.IsSaid(offline));
        Assert.False(CloudLastHeardText.IsSaid(offline with { Online = true }));
    }

    [Fact]
    public void GroupAudience_ReadsAGroupAsThePickerShowsItAndOffersEveryoneWhoCouldSeeIt()
    {
        var me = new CloudIdentity("u-admin", "admin", true);
        CloudGroupMember[] onlyMe = [new() { UserId = "u-admin", Name = "admin" }];
        CloudGroupMember[] withGone = [.. onlyMe, new() { UserId = "u-gone", Name = "gone" }];
        // Unmanaged reads as Everyone; Managed with only the caller as member reads as OnlyMe;
        // Managed with anyone else reads as Chosen.
        var shared = new CloudGroup { GroupId = Guid.NewGuid(), Name = "Bench", Visibility = CloudGroupVisibility.Unmanaged };
        var mine = shared with { Visibility = CloudGroupVisibility.Managed, Members = onlyMe };
        var chosen = shared with { Visibility = CloudGroupVisibility.Managed, Members = withGone };

        Assert.Equal(CloudAudienceChoice.Everyone, CloudGroupAudience.Of(shared, me));
        Assert.Equal(CloudAudienceChoice.OnlyMe, CloudGroupAudience.Of(mine, me));
        Assert.Equal(CloudAudienceChoice.Chosen, CloudGroupAudience.Of(chosen, me));
        Assert.True(CloudGroupAudience.SameAudience(chosen, chosen with { Members = [.. withGone.Reverse()] }));
        Assert.False(CloudGroupAudience.SameAudience(mine, chosen));

        CloudUser[] users =
        [
            new() { UserId = "u-maria", Name = "maria", Enabled = true },
            new() { UserId = "u-off", Name = "off", Enabled = false },
            new() { UserId = "u-admin", Name = "admin", IsAdmin = true },
        ];
        // Seed puts admin, the caller, first although listed last, then maria, then gone, a member
        // who is no longer a user; the user with Enabled false is left out while admin with
        // Enabled unset stays. The last flag is Chosen, set for group members.
        Assert.Equal(
            new CloudAudienceCandidate[] { new("u-admin", "admin", true, true), new("u-maria", "maria", false, false), new("u-gone", "gone", false, true) },
            CloudGroupAudience.Seed(chosen, users, me));
        // The unmanaged group, with no members set, yields just admin, preselected, and maria, not
        // preselected.
        Assert.Equal(new[] { true, false }, CloudGroupAudience.Seed(shared, users, me).Select(candidate => candidate.Chosen));
    }

    [Fact]
    public void UserGuards_RefuseMyselfAndTheLastEnabledAdministrator()
    {
        var me = new CloudIdentity("u-admin", "admin", true);
        var admin = new CloudUser { UserId = "u-admin", Name = "admin", IsAdmin = true, Enabled = true };
        var olga = new CloudUser { UserId = "u-olga", Name = "olga", IsAdmin = true, Enabled = null };
        var maria = new CloudUser { UserId = "u-maria", Name = "maria", IsAdmin = false, Enabled = true };
        // olga's Enabled is null and she counts as an enabled admin in the checks below, while
        // disabledAdmin, with false, does not.
        var disabledAdmin = olga with { Enabled = false };

        // Self-disabling gets the self message although admin is also the last enabled
        // administrator here, so the self check wins.
        Assert.Equal(CloudUserText.YouCannotDisableYourself, CloudUserGuards.Disabling(admin, me, [admin, maria]));
        Assert.Equal(CloudUserText.YouCannotRemoveYourself, CloudUserGuards.Removing(admin, me));
        Assert.Equal(CloudUserText.LastAdminCannotBeDemoted, CloudUserGuards.Demoting(admin, [admin, maria, disabledAdmin]));
        Assert.Null(CloudUserGuards.Demoting(admin, [admin, olga]));
        Assert.Equal(CloudUserText.LastAdminCannotBeDisabled, CloudUserGuards.Disabling(olga, me, [maria, olga]));
        Assert.Null(CloudUserGuards.Disabling(olga, me, [admin, olga]));
        // A non-administrator can be disabled even when no administrator is in the list.
        Assert.Null(CloudUserGuards.Disabling(maria, me, [maria]));
        Assert.Null(CloudUserGuards.Removing(maria, me));
    }

    [Fact]
    public void SearchTerm_IsTrimmedCaseBlindAndBlankFindsEverything()
    {
        var device = Device();
        // Of trims the term; IsActive is false for whitespace only, and Carries is false for null
        // text.
        Assert.False(CloudSearchTerm.IsActive(" \t"));
        Assert.Equal("pixel", CloudSearchTerm.Of("  pixel "));
        Assert.False(CloudSearchTerm.Carries(null, "x"));
        // Matching is trimmed and case-blind and covers the device id (bench-), model (pixel) and
        // manufacturer (google); a blank term matches everything.
        Assert.True(CloudDeviceSearch.Matches(device, null, "  "));
        Assert.True(CloudDeviceSearch.Matches(device, null, " PIXEL "));
        Assert.True(CloudDeviceSearch.Matches(device, null, "bench-"));
        Assert.True(CloudDeviceSearch.Matches(device, null, "google"));
        // The second argument adds searchable text: workb matches only when Workbench is passed.
        Assert.True(CloudDeviceSearch.Matches(device, "Workbench", "workb"));
        Assert.False(CloudDeviceSearch.Matches(device, null, "workb"));
        Assert.Equal("No device matches “tablet”.", CloudDeviceSearch.NothingMatches(" tablet "));
        var maria = new CloudUser { UserId = "u-maria", Name = "maria", DisplayName = "Maria Rossi" };
        Assert.True(CloudUserSearch.Matches(maria, "ROSSI"));
        Assert.False(CloudUserSearch.Matches(maria, "u-maria"));
    }

    /// <summary>
    /// Baseline device, online and reachable over ADB; tests derive variants from it with
    /// with-expressions.
    /// </summary>
    private static CloudDevice Device() => new()
    {
        DeviceId = "bench-phone",
        Name = "Bench phone",
        Online = true,
        AdbdReachable = true,
        Manufacturer = "Google",
        Model = "Pixel 7",
        AndroidRelease = "14",
        Mode = "W",
    };

    /// <summary>An interface whose every member answers through one function; a value type it leaves unanswered is its default.</summary>
    public class Fake<T> : DispatchProxy where T : class
    {
        private Func<MethodInfo, object?[]?, object?> _answer = (_, _) => null;

        public static T Of(Func<MethodInfo, object?[]?, object?> answer)
        {
            // DispatchProxy.Create returns a generated proxy deriving from Fake<T>, so casting
            // through object reaches the private field.
            var fake = Create<T, Fake<T>>();
            ((Fake<T>)(object)fake)._answer = answer;
            return fake;
        }

        /// <summary>
        /// When the function answers null, a plain Task member gets a completed task and a
        /// value-type member its default; void and reference returns, Task&lt;T&gt; included, get
        /// null, so an awaited Task&lt;T&gt; member needs an answer.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            _answer(method!, args)
            ?? (method!.ReturnType == typeof(Task) ? Task.CompletedTask
                : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null);
    }
}
