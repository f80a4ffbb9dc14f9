/*
 * Tests the launcher's self-update integration and the updater service against one temp
 * installation. The constructor publishes launcher 2.0.0 over installed 1.0.0 for every test.
 * CheckAsync authenticates that release. Most tests then write a request as the launcher would and
 * run the updater composition, checking exit codes, file contents, receipts, quarantine markers
 * and health markers.
 */
using Cyvaria.Launcher.Auxiliary.SelfUpdate;
using Cyvaria.Launcher.Update;

namespace Cyvaria.Launcher.Tests.Auxiliary;

/// <summary>Jobs 7 and 10: the launcher's self-update integration and the updater service.</summary>
public sealed class SelfUpdateTests : IDisposable
{
    private readonly LauncherInstall _install = new();
    /// <summary>
    /// This starter confirms health whenever it starts a restart, so runs using it behave as if the
    /// new launcher started cleanly.
    /// </summary>
    private readonly LauncherInstall.RecordingStarter _starter;

    public SelfUpdateTests()
    {
        _starter = new LauncherInstall.RecordingStarter(_install.Paths);
        _install.Publish("2.0.0", ("Cyvaria.Launcher.exe", "launcher v2"), ("Cyvaria.Launcher.dll", "launcher lib v2"));
    }

    public void Dispose() => _install.Dispose();

    private async Task<AuthenticatedManifest> CheckAsync()
    {
        using LauncherSelfUpdateIntegration integration = _install.Integration(_starter);
        // The null-forgiving operator is used because the published 2.0.0 is newer than the
        // installed 1.0.0, so a release is expected.
        return (await integration.CheckAsync())!;
    }

    [Fact]
    public void Create_IsDisabledWithItsReasonForEachUnmetCondition()
    {
        void AssertDisabled(string reason, Cyvaria.Launcher.Core.Configuration.LauncherOptions? options = null, RootTrustAnchor? anchor = null)
        {
            using LauncherSelfUpdateIntegration integration = _install.Integration(_starter, options, anchor);
            Assert.False(integration.IsEnabled);
            Assert.Contains(reason, integration.Status);
        }

        // Each case fixes one condition at a time. The options lack EnableUpdates here, then the
        // channel is local, then the manifest URI is missing.
        AssertDisabled("disabled by configuration", new() { Channel = "production" });
        AssertDisabled("staging or production", new() { EnableUpdates = true, Channel = "local" });
        AssertDisabled("No launcher manifest URI", new() { EnableUpdates = true, Channel = "production" });
        // An anchor with no keys disables self-update while the options stay at their working
        // defaults.
        AssertDisabled("No embedded root trust key", anchor: RootTrustAnchor.FromJson("""{"keys":[]}"""));
        // A relative manifest URI is rejected, and the status reports that the integration failed
        // closed.
        AssertDisabled("failed closed", new() { EnableUpdates = true, Channel = "production", LauncherManifestUri = "launcher/manifest.json" });
        // Deletions accumulate, so these two cases run in order. Removing this file is expected to
        // make the integration report the updater as not installed.
        File.Delete(Path.Combine(_install.InstallRoot, "Cyvaria.Launcher.Core.dll"));
        AssertDisabled("updater is not installed");
        File.Delete(_install.Paths.LauncherExecutable);
        // The updater file is still missing here, yet the expected status names the installation
        // root, so the missing-executable reason must come first.
        AssertDisabled("installation root");
    }

    [Fact]
    public async Task CheckAsync_OffersOnlyANewerReleaseThatIsNotQuarantined()
    {
        AuthenticatedManifest manifest = await CheckAsync();
        Assert.Equal("2.0.0", manifest.Manifest.Version);

        Directory.CreateDirectory(_install.Paths.QuarantineRoot);
        // A quarantine marker named after the release id hides that release from the next check.
        File.WriteAllText(_install.Paths.QuarantineMarkerFor(manifest.Manifest.ReleaseId), "2.0.0");
        Assert.Null(await CheckAsync());

        // Republishing 1.0.0, the installed version, yields nothing, because only a newer release
        // is offered.
        _install.Publish("1.0.0", ("Cyvaria.Launcher.exe", "launcher v1"));
        Assert.Null(await CheckAsync());
    }

    [Fact]
    public async Task StartHandoff_CopiesTheUpdaterSavesTheRequestAndStartsTheCopy()
    {
        using LauncherSelfUpdateIntegration integration = _install.Integration(_starter);
        AuthenticatedManifest manifest = (await integration.CheckAsync())!;

        SelfUpdateHandoffResult handoff = integration.StartHandoff(manifest);

        string runFolder = Path.Combine(_install.Paths.RunRoot, handoff.RequestId);
        // The updater runtime files are copied into a run folder named after the request id, and
        // that copy is what gets started.
        Assert.All(LauncherSelfUpdatePaths.UpdaterRuntimeFiles, file => Assert.True(File.Exists(Path.Combine(runFolder, file))));
        SelfUpdateRequest request = new SelfUpdateRequestStore(_install.Paths).Load(_install.Clock.UtcNow);
        Assert.Equal((handoff.RequestId, "2.0.0", manifest.CanonicalSha256), (request.RequestId, request.Version, request.ManifestSha256));
        Assert.Equal(
            (Path.Combine(runFolder, LauncherSelfUpdatePaths.UpdaterExecutableName), $"--install-root \"{_install.InstallRoot}\""),
            Assert.Single(_starter.Starts));
    }

    [Fact]
    public void ConfirmStartup_MarksHealthOnlyForThePendingVersionAndRequest()
    {
        string requestId = SelfUpdateRequestStore.NewRequestId();
        // The pending version 1.0.0 matches the running launcher's configured version, so only the
        // request id decides the first two calls.
        PostUpdateRollback.SavePending(_install.Paths, new PendingConfirmation { RequestId = requestId, Version = "1.0.0" });
        using LauncherSelfUpdateIntegration integration = _install.Integration(_starter);

        // A restart argument carrying a different request id is refused, and no marker is written
        // for the pending request.
        Assert.False(integration.ConfirmStartup([LauncherSelfUpdateService.RestartArgument, SelfUpdateRequestStore.NewRequestId()]));
        Assert.False(File.Exists(_install.Paths.HealthMarkerFor(requestId)));
        Assert.True(integration.ConfirmStartup([LauncherSelfUpdateService.RestartArgument, requestId]));
        Assert.True(File.Exists(_install.Paths.HealthMarkerFor(requestId)));

        PostUpdateRollback.SavePending(_install.Paths, new PendingConfirmation { RequestId = requestId, Version = "2.0.0" });
        File.Delete(_install.Paths.HealthMarkerFor(requestId));
        // The pending version no longer matches the running launcher and no restart argument is
        // given, so confirmation fails.
        Assert.False(integration.ConfirmStartup([]));
    }

    [Fact]
    public async Task RunAsync_InstallsTheReleaseAndArchivesItsConfirmation()
    {
        SelfUpdateRequest request = _install.Request(await CheckAsync());

        // The run is expected to end healthy because this starter writes the health marker for the
        // request id it restarts with.
        SelfUpdateOutcome outcome = await _install.Service(_starter).RunAsync();

        Assert.Equal(SelfUpdateExitCode.Succeeded, outcome.ExitCode);
        Assert.True(outcome.HealthConfirmed);
        Assert.Equal(("launcher v2", "launcher lib v2"), (_install.Read("Cyvaria.Launcher.exe"), _install.Read("Cyvaria.Launcher.dll")));
        Assert.False(File.Exists(_install.Paths.PendingConfirmationFile));
        // On success the pending confirmation is removed and archived under the request id, and
        // the receipt moves to 2.0.0.
        Assert.True(File.Exists(Path.Combine(_install.Paths.ConfirmedRoot, request.RequestId + ".confirmed.json")));
        Assert.Contains("\"Succeeded\"", File.ReadAllText(_install.Paths.ResultFile));
        Assert.Equal("2.0.0", _install.StateStore.Load()!.Version);
    }

    [Fact]
    public async Task RunAsync_RollsBackAndQuarantinesAReleaseThatNeverConfirmsHealth()
    {
        AuthenticatedManifest manifest = await CheckAsync();
        _install.Request(manifest);
        // This starter never writes a health marker, so the restarted launcher never confirms its
        // startup.
        LauncherInstall.RecordingStarter silent = new(_install.Paths, confirmHealth: false);

        SelfUpdateOutcome outcome = await _install.Service(silent).RunAsync();

        Assert.Equal(SelfUpdateExitCode.RolledBackAfterFailedStart, outcome.ExitCode);
        // Both launcher files and the receipt are back at version 1, and the release id is
        // quarantined.
        Assert.Equal(("launcher v1", "launcher lib v1"), (_install.Read("Cyvaria.Launcher.exe"), _install.Read("Cyvaria.Launcher.dll")));
        Assert.Equal("1.0.0", _install.StateStore.Load()!.Version);
        Assert.True(PostUpdateRollback.IsQuarantined(_install.Paths, manifest.Manifest.ReleaseId));

        _install.Request(manifest);
        // A new request for the same release is refused as quarantined, even with a starter that
        // would confirm health.
        Assert.Equal(SelfUpdateExitCode.ReleaseQuarantined, (await _install.Service(_starter).RunAsync()).ExitCode);
    }

    [Fact]
    public async Task RunAsync_RefusesReplaysUnboundManifestsMissingBaselinesAndConcurrentRuns()
    {
        AuthenticatedManifest manifest = await CheckAsync();
        // A made-up hash is used in place of the canonical one, so the request is not bound to the
        // served manifest.
        _install.Request(manifest, manifestSha256: new string('0', 64));
        Assert.Equal(SelfUpdateExitCode.BindingMismatch, (await _install.Service(_starter).RunAsync()).ExitCode);
        // Running again without writing a new request is reported as a replay, so a request serves
        // only one run.
        Assert.Equal(SelfUpdateExitCode.RequestReplayed, (await _install.Service(_starter).RunAsync()).ExitCode);

        // Holding the updater lock file with no sharing makes the next run report that another run
        // is busy.
        using (new FileStream(_install.Paths.UpdaterLockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            _install.Request(manifest);
            Assert.Equal(SelfUpdateExitCode.Busy, (await _install.Service(_starter).RunAsync()).ExitCode);
        }

        File.Delete(_install.Paths.InstalledStateFile);
        // Without an installed-state receipt the run refuses to start, and the v1 launcher file is
        // left untouched.
        Assert.Equal(SelfUpdateExitCode.BaselineMissing, (await _install.Service(_starter).RunAsync()).ExitCode);
        Assert.Equal("launcher v1", _install.Read("Cyvaria.Launcher.exe"));
    }

    [Fact]
    public async Task TheLauncherLayout_RefusesPathsUnderItsReservedEntries()
    {
        // The release places a file under the launcher's own self-update folder, and the layout
        // must reject that path.
        _install.Publish("2.0.0", ("Cyvaria.Launcher.exe", "launcher v2"), (".launcher/self-update/request.json", "{}"));
        _install.Request(await CheckAsync());

        SelfUpdateOutcome outcome = await _install.Service(_starter).RunAsync();

        // The failure comes during apply and the earlier steps are rolled back, so the v1
        // executable is unchanged.
        Assert.Equal(SelfUpdateExitCode.ApplyFailedRolledBack, outcome.ExitCode);
        Assert.Contains("reserved launcher entry", outcome.Message);
        Assert.Equal("launcher v1", _install.Read("Cyvaria.Launcher.exe"));
    }
}
