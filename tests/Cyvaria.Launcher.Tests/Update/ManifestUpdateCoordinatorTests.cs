/*
 * Tests the coordinator that fetches the manifest through the HTTP transport, verifies it with a
 * key ring from the trust manager, and records the trusted time in a trust state file. The helper
 * builds the whole chain anew for each call but reuses one trust state file. State saved by one
 * call, such as the last verified time, is therefore seen by the next. The tests cover success,
 * tampering, unknown keys, a wrong channel, expiry, revocation, clock rollback, redirects, size
 * limits and retries.
 */
using System.Net;
using Cyvaria.Launcher.Update;
using Cyvaria.Launcher.Update.Manifests;
using Cyvaria.Launcher.Update.Transport;

namespace Cyvaria.Launcher.Tests.Update;

public sealed class ManifestUpdateCoordinatorTests : IDisposable
{
    private readonly TempDirectory _temp = new();
    private readonly TestSigner _signer = new();
    private readonly FakeUpdateServer _server = new();
    private readonly JsonTrustStateStore _trustStore;
    /// <summary>
    /// One file is published; the constructor signs a 2.0.0 manifest over it and serves both.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files = TestManifests.Files(("bin/game.dll", "game v2"));

    public ManifestUpdateCoordinatorTests()
    {
        _trustStore = new JsonTrustStateStore(_temp.Combine("trust-state.json"));
        _server.Publish(_signer.Envelope("2.0.0", _files, TestManifests.Now), _files);
    }

    public void Dispose()
    {
        _signer.Dispose();
        _temp.Dispose();
    }

    private Task<ManifestResolutionResult> ResolveAsync(
        DateTimeOffset? now = null, long maxResponseBytes = ManifestLimits.MaxManifestBytes, RootTrustAnchor? anchor = null,
        ManifestVersion? installed = null)
    {
        // The trust manager's clock stays fixed; only the time in the verification context moves
        // with the now argument.
        TrustManager trust = new(anchor ?? _signer.Anchor, _trustStore, new Core.FixedClock(TestManifests.Now), null);
        ManifestUpdateCoordinator coordinator = new(
            new HttpManifestTransport(
                new ManifestTransportOptions
                {
                    ManifestUri = FakeUpdateServer.ManifestUri,
                    AllowedHosts = [FakeUpdateServer.Host],
                    MaxResponseBytes = maxResponseBytes
                },
                _server,
                (_, _) => Task.CompletedTask),
            new SignedManifestVerifier(trust.CreateEffectiveKeyRing()),
            trust);
        // Verifies against the production channel, launcher version 1.0.0 and the optional
        // installed version.
        return coordinator.ResolveAsync(
            new ManifestVerificationContext("production", ManifestVersion.Parse("1.0.0"), installed, now ?? TestManifests.Now));
    }

    [Fact]
    public async Task ResolveAsync_AuthenticatesASignedManifestAndRecordsTheTrustedTime()
    {
        ManifestResolutionResult result = await ResolveAsync();

        Assert.True(result.Succeeded, result.Message);
        Assert.Equal("2.0.0", result.Manifest!.Manifest.Version);
        Assert.False(result.Manifest.IsUnsignedLocal);
        // A successful verification saves its time as the last known time.
        Assert.Equal(TestManifests.Now, _trustStore.Load()!.LastKnownUtc);

        // Both pre-release numbers exceed the 32-bit integer range, yet the manifest must still be
        // accepted over that installed version.
        _server.Publish(_signer.Envelope("2.0.0-rc.10000000000", _files, TestManifests.Now), _files);
        result = await ResolveAsync(installed: ManifestVersion.Parse("2.0.0-rc.9999999999"));
        Assert.True(result.Succeeded, result.Message);
    }

    [Fact]
    public async Task ResolveAsync_RefusesManifestsThatAreNotTrusted()
    {
        string envelope = _signer.Envelope("2.0.0", _files, TestManifests.Now);
        // Changing the version after signing leaves a well-formed envelope whose signature no
        // longer matches.
        _server.Serve("/client/manifest.json", envelope.Replace("\"2.0.0\"", "\"2.0.1\""));
        Assert.Equal(ManifestResolutionStatus.SignatureInvalid, (await ResolveAsync()).Status);

        using TestSigner stranger = new("stranger");
        // A valid signature by a key the anchor does not contain.
        _server.Serve("/client/manifest.json", stranger.Envelope("2.0.0", _files, TestManifests.Now));
        Assert.Equal(ManifestResolutionStatus.UntrustedKey, (await ResolveAsync()).Status);

        _server.Serve("/client/manifest.json", _signer.Envelope("2.0.0", _files, TestManifests.Now, channel: "staging"));
        Assert.Equal(ManifestResolutionStatus.ChannelMismatch, (await ResolveAsync()).Status);

        _server.Serve("/client/manifest.json", envelope);
        // The manifest expires 30 days after issue, so a check 31 days later must be refused.
        Assert.Equal(ManifestResolutionStatus.Expired, (await ResolveAsync(TestManifests.Now.AddDays(31))).Status);

        // The signer's key is marked revoked in the saved state, and the anchor used for this call
        // also carries a spare key.
        _trustStore.Save(TrustState.Empty with { RevokedKeyIds = [_signer.KeyId] });
        Assert.Equal(ManifestResolutionStatus.KeyRevoked, (await ResolveAsync(anchor: KeyRingWithSpare())).Status);
    }

    [Fact]
    public async Task ResolveAsync_RefusesAClockEarlierThanTheLastVerification()
    {
        // The first call records Now as the last known time, and the next call claims an hour
        // earlier.
        Assert.True((await ResolveAsync()).Succeeded);

        ManifestResolutionResult result = await ResolveAsync(TestManifests.Now.AddHours(-1));

        Assert.Equal(ManifestResolutionStatus.ClockRollback, result.Status);
        Assert.Equal(Cyvaria.Launcher.Core.Errors.LauncherErrorCode.ManifestClockRollback, result.ErrorCode);
    }

    [Fact]
    public async Task ResolveAsync_EnforcesTheTransportPolicy()
    {
        // A redirect to a host outside the allowed list must be refused.
        _server.Serve("/client/manifest.json", _ => Redirect("https://evil.example/manifest.json"));
        Assert.Equal(ManifestResolutionStatus.RedirectRejected, (await ResolveAsync()).Status);

        _server.Publish(_signer.Envelope("2.0.0", _files, TestManifests.Now), _files);
        // A 100-byte limit is smaller than the signed envelope.
        Assert.Equal(ManifestResolutionStatus.ResponseTooLarge, (await ResolveAsync(maxResponseBytes: 100)).Status);

        string envelope = _signer.Envelope("2.0.0", _files, TestManifests.Now);
        int calls = 0;
        // The first request gets 503 and the second gets the envelope, so exactly two calls means
        // one retry.
        _server.Serve("/client/manifest.json", _ => ++calls == 1
            ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(envelope) });
        Assert.True((await ResolveAsync()).Succeeded);
        Assert.Equal(2, calls);

        calls = 0;
        _server.Serve("/client/manifest.json", _ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = ++calls == 1 ? new StreamContent(new DroppedConnectionStream("{\"pay"u8.ToArray())) : new StringContent(envelope)
        });
        Assert.True((await ResolveAsync()).Succeeded);
        Assert.Equal(2, calls);
    }

    private RootTrustAnchor KeyRingWithSpare()
    {
        using TestSigner spare = new("spare");
        // AnchorJson[9..^2] drops the leading {"keys":[ and the trailing ]}, leaving one key
        // object that is spliced into the signer's keys array after a comma.
        return RootTrustAnchor.FromJson(_signer.AnchorJson.Replace("]}", "," + spare.AnchorJson[9..^2] + "]}"));
    }

    private static HttpResponseMessage Redirect(string location)
    {
        HttpResponseMessage response = new(HttpStatusCode.Found);
        response.Headers.Location = new Uri(location);
        return response;
    }
}
