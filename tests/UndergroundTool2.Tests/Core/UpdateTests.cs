/*
 * Checks the update path from manifest parsing through ManifestUpdateService to
 * UpdateCoordinator's phases. Site is an HttpMessageHandler that serves the current Manifest text
 * for any URL ending in /latest.json and a 404 for anything else, recording every URL so the tests
 * can show what was or wasn't fetched. Service builds a real ManifestUpdateService over that
 * handler with running version 1.0.0. FakeUpdates sits under the coordinator instead: its Next and
 * Outcome delegates pick each check's result or exception, and Checks counts the calls.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using UndergroundTool2.Core;
using UndergroundTool2.Core.Processes;
using UndergroundTool2.Core.Settings;
using UndergroundTool2.Core.Update;

namespace UndergroundTool2.Tests.Core;

public class UpdateTests
{
    /// <summary>
    /// Only a three-part published version strictly above the running one counts as newer. A two-
    /// or four-part version never does, even when equal in value, and an unparsable running version
    /// makes nothing newer.
    /// </summary>
    [Theory]
    [InlineData("1.1.0", "1.0.0", true)]
    [InlineData("1.0.0", "1.0.0", false)]
    [InlineData("1.0", "1.0.0", false)]
    [InlineData("0.9.9", "1.0.0", false)]
    [InlineData("1.0.0.5", "1.0.0", false)]
    [InlineData("1.0.1", "unknown", false)]
    public void Manifest_IsNewerOnlyWhenItsTripleIsAbove(string published, string running, bool newer)
    {
        Assert.Equal(newer, ReleaseManifest.Parse($$"""{"version":"{{published}}"}""").IsNewerThan(running));
    }

    [Fact]
    public void Manifest_ReadsWebJsonAndRefusesAMissingOrUnparsableVersion()
    {
        // Property names match regardless of case, and the windows object becomes the installer. A
        // missing notes field becomes empty, a missing version or a JSON null throws
        // JsonException, and a prerelease suffix throws FormatException.
        var manifest = ReleaseManifest.Parse("""{"Version":"1.2.3","NOTES":"n","windows":{"file":"a.msi","sha256":"ab"}}""");
        Assert.Equal(new ReleaseManifest("1.2.3", "n", new ManifestInstaller("a.msi", "ab")), manifest);
        Assert.Equal("", ReleaseManifest.Parse("""{"version":"1.2.3"}""").Notes);
        Assert.Throws<JsonException>(() => ReleaseManifest.Parse("""{"notes":"n"}"""));
        Assert.Throws<FormatException>(() => ReleaseManifest.Parse("""{"version":"1.2.0-beta"}"""));
        Assert.Throws<JsonException>(() => ReleaseManifest.Parse("null"));
    }

    [Fact]
    public async Task Service_AsksNothingUnpackagedAndRefusesWhatAnMsiCannotInstall()
    {
        var site = new Site();
        // With InstallKind.None the check returns null without making any request.
        Assert.Null(await Service(site, InstallKind.None).CheckForUpdateAsync());
        Assert.Empty(site.Asked);

        site.Manifest = """{"version":"1.1.0"}""";
        // A manifest with no windows installer is refused for an MSI install but accepted for a
        // deb one. The single URL requested shows that only latest.json under the feed base is
        // fetched.
        await Assert.ThrowsAsync<InvalidDataException>(() => Service(site, InstallKind.Msi).CheckForUpdateAsync());
        Assert.Equal("http://feed/dir/latest.json", site.Asked.Single());
        Assert.NotNull(await Service(site, InstallKind.Deb).CheckForUpdateAsync());

        var staging = Path.Combine(Directory.CreateTempSubdirectory("ut2-update-").FullName, "update");
        // The installer name climbs out of the staging folder, so DownloadAsync refuses it, and
        // the final assertion shows that no .msi URL was ever requested.
        site.Manifest = """{"version":"1.1.0","windows":{"file":"../x.msi","sha256":"00"}}""";
        var msi = Service(site, InstallKind.Msi, staging);
        var update = await msi.CheckForUpdateAsync();
        await Assert.ThrowsAsync<InvalidDataException>(() => msi.DownloadAsync(update!));
        // An update whose version differs from the one checked, and an install with nothing
        // downloaded, both throw InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => msi.DownloadAsync(update! with { Version = "1.2.0" }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => msi.InstallAsync());
        Assert.DoesNotContain(site.Asked, url => url.EndsWith(".msi"));
    }

    [Fact]
    public async Task Coordinator_PhasesFollowTheCheckAndTheUpdate()
    {
        var updates = new FakeUpdates();
        var settings = new SettingsService(Path.Combine(Directory.CreateTempSubdirectory("ut2-settings-").FullName, "s.json"), NullLogger<SettingsService>.Instance);
        var coordinator = new UpdateCoordinator(updates, settings, NullLogger<UpdateCoordinator>.Instance);
        Assert.Equal(UpdatePhase.Unchecked, coordinator.Phase);

        // With startup checks turned off, CheckAtStartupAsync returns null without calling the
        // service.
        settings.Settings.CheckUpdatesAtStartup = false;
        Assert.Null(await coordinator.CheckAtStartupAsync(CancellationToken.None));
        Assert.Equal(0, updates.Checks);

        // A check that throws returns false and leaves the phase unchanged; null means UpToDate
        // and an update means Available.
        updates.Next = () => throw new HttpRequestException("down");
        Assert.False(await coordinator.CheckAsync(CancellationToken.None));
        Assert.Equal(UpdatePhase.Unchecked, coordinator.Phase);
        updates.Next = () => null;
        Assert.True(await coordinator.CheckAsync(CancellationToken.None));
        Assert.Equal(UpdatePhase.UpToDate, coordinator.Phase);
        updates.Next = () => new AvailableUpdate("1.1.0");
        Assert.True(await coordinator.CheckAsync(CancellationToken.None));
        Assert.Equal(UpdatePhase.Available, coordinator.Phase);
        // Once a check has run, the startup check does not ask the service again: Checks stays at
        // 3, one for each manual check above.
        settings.Settings.CheckUpdatesAtStartup = true;
        Assert.Null(await coordinator.CheckAtStartupAsync(CancellationToken.None));
        Assert.Equal(3, updates.Checks);

        var installed = 0;
        coordinator.Installed += (_, _) => installed++;
        // A cancelled install still returns true and keeps Available, an install that throws
        // returns false, and only the Installed outcome raises Installed, exactly once.
        updates.Outcome = () => InstallOutcome.Cancelled;
        Assert.True(await coordinator.UpdateNowAsync(CancellationToken.None));
        Assert.Equal(UpdatePhase.Available, coordinator.Phase);
        updates.Outcome = () => throw new InvalidOperationException("apt");
        Assert.False(await coordinator.UpdateNowAsync(CancellationToken.None));
        Assert.Equal(UpdatePhase.Available, coordinator.Phase);
        updates.Outcome = () => InstallOutcome.Installed;
        Assert.True(await coordinator.UpdateNowAsync(CancellationToken.None));
        Assert.Equal(1, installed);

        // When updates are not supported, CheckAsync still reports success, the startup check
        // returns null and the phase is Unsupported.
        var unsupported = new UpdateCoordinator(new FakeUpdates { IsSupported = false }, settings, NullLogger<UpdateCoordinator>.Instance);
        Assert.True(await unsupported.CheckAsync(CancellationToken.None));
        Assert.Null(await unsupported.CheckAtStartupAsync(CancellationToken.None));
        Assert.Equal(UpdatePhase.Unsupported, unsupported.Phase);
    }

    /// <summary>
    /// Staging defaults to the system temp folder when a test does not pass its own.
    /// </summary>
    private static ManifestUpdateService Service(Site site, InstallKind kind, string? staging = null) => new(
        site, new ProcessRunner(NullLogger<ProcessRunner>.Instance), kind, "http://feed/dir/", "1.0.0",
        staging ?? Path.GetTempPath(), NullLogger<ManifestUpdateService>.Instance);

    /// <summary>An update site that serves <see cref="Manifest"/> as latest.json and records what was asked.</summary>
    private sealed class Site : HttpMessageHandler
    {
        public string Manifest { get; set; } = "";
        public List<string> Asked { get; } = [];

        /// <summary>
        /// The response depends only on whether the path ends in /latest.json, so every request
        /// stays inside the handler.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Asked.Add(request.RequestUri!.ToString());
            return Task.FromResult(request.RequestUri.AbsolutePath.EndsWith("/latest.json")
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Manifest) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    private sealed class FakeUpdates : IUpdateService
    {
        public bool IsSupported { get; init; } = true;
        public int Checks { get; private set; }
        /// <summary>
        /// Next and Outcome are invoked on every call, so a test can switch the result, or make the
        /// call throw, between steps.
        /// </summary>
        public Func<AvailableUpdate?> Next { get; set; } = () => null;
        public Func<InstallOutcome> Outcome { get; set; } = () => InstallOutcome.Installed;

        public Task<AvailableUpdate?> CheckForUpdateAsync(CancellationToken cancellationToken = default)
        {
            Checks++;
            return Task.FromResult(Next());
        }

        public Task DownloadAsync(AvailableUpdate update, IProgress<int>? progress = null, CancellationToken cancellationToken = default) =>
            Task.CompletedTask;

        public Task<InstallOutcome> InstallAsync() => Task.FromResult(Outcome());
    }
}
