/*
 * Tests the update check service built on the manifest coordinator, with trust state held in
 * memory and a fixed clock. One test puts the served file in the client folder and saves a receipt
 * derived from the same envelope, expecting up to date. The other expects disabled or
 * not-configured answers from both the manifest service and the stub service, with no request
 * reaching the server.
 */
using Cyvaria.Launcher.Core.Configuration;
using Cyvaria.Launcher.Update;
using Cyvaria.Launcher.Update.Manifests;
using Cyvaria.Launcher.Update.Transport;

namespace Cyvaria.Launcher.Tests.Update;

/// <summary>Job 8: the legacy update check.</summary>
public sealed class UpdateServiceTests : IDisposable
{
    private readonly TempDirectory _temp = new();
    private readonly TestSigner _signer = new();
    private readonly FakeUpdateServer _server = new();
    private readonly Dictionary<string, byte[]> _files = TestManifests.Files(("bin/game.dll", "game v2"));
    private readonly string _envelope;
    private readonly JsonInstalledStateStore _stateStore;

    public UpdateServiceTests()
    {
        _envelope = _signer.Envelope("2.0.0", _files, TestManifests.Now);
        _server.Publish(_envelope, _files);
        // The receipt lives in a state folder apart from the Client folder the service checks.
        _stateStore = new JsonInstalledStateStore(_temp.Combine("state", "installed-state.json"));
    }

    public void Dispose()
    {
        _signer.Dispose();
        _temp.Dispose();
    }

    private ManifestUpdateService Service(bool enableUpdates = true)
    {
        LauncherOptions options = new() { EnableUpdates = enableUpdates, Channel = "production", LauncherVersion = "1.0.0" };
        Core.FixedClock clock = new(TestManifests.Now);
        TrustManager trust = new(_signer.Anchor, new MemoryTrustStateStore(), clock, null);
        ManifestUpdateCoordinator coordinator = new(
            new HttpManifestTransport(
                new ManifestTransportOptions { ManifestUri = FakeUpdateServer.ManifestUri, AllowedHosts = [FakeUpdateServer.Host] },
                _server),
            new SignedManifestVerifier(trust.CreateEffectiveKeyRing()),
            trust);
        return new ManifestUpdateService(options, coordinator, _stateStore, clock, _temp.Combine("Client"));
    }

    [Fact]
    public async Task CheckForUpdatesAsync_IsUpToDateWhenTheReceiptMatches()
    {
        _temp.Write("Client/bin/game.dll", "game v2");
        // The receipt comes from the exact envelope being served, so its version and hashes match
        // the manifest.
        _stateStore.Save(InstalledStateReceipts.FromManifestEnvelope(_envelope, TestManifests.Now));
        using ManifestUpdateService service = Service();

        Assert.Equal(UpdateCheckStatus.UpToDate, (await service.CheckForUpdatesAsync()).Status);
    }

    [Fact]
    public async Task CheckForUpdatesAsync_AnswersDisabledOrNotConfiguredWithoutANetworkCall()
    {
        using ManifestUpdateService service = Service(enableUpdates: false);

        Assert.Equal(UpdateCheckStatus.Disabled, (await service.CheckForUpdatesAsync()).Status);
        Assert.Equal(UpdateCheckStatus.Disabled,
            (await new StubUpdateService(new LauncherOptions()).CheckForUpdatesAsync()).Status);
        Assert.Equal(UpdateCheckStatus.NotConfigured,
            (await new StubUpdateService(new LauncherOptions { EnableUpdates = true }).CheckForUpdatesAsync()).Status);
        // The server's request log stays empty, so none of these answers made a network call.
        Assert.Empty(_server.Requests);
    }
}
