/*
 * Tests update composition through ComposedUpdates. A published release is reported by the
 * composed service. An http manifest URI, a host outside the trusted list or a key-less anchor
 * leaves updates Disabled with a stub service and no orchestrator. A corrupt installed-state file
 * makes composition fail closed without rewriting it. The staging anchor loader accepts only the
 * pinned key id and hash.
 */
using Cyvaria.Launcher.Presentation.Composition;
using Cyvaria.Launcher.Update;

namespace Cyvaria.Launcher.Tests.Presentation;

public sealed class UpdateCompositionTests : IDisposable
{
    private readonly ComposedUpdates _updates = new();

    public void Dispose() => _updates.Dispose();

    [Fact]
    public async Task Create_ComposesTheAuthenticatedPipelineWhoseCheckReportsTheUpdate()
    {
        // Published before Create, so the first check already sees version 2.0.0.
        _updates.Publish("2.0.0", ("Cyvaria_DX.exe", "client v2"));

        UpdateCompositionResult result = _updates.Create();

        Assert.Equal(UpdateCompositionStatus.Composed, result.Status);
        Assert.True(result.IsComposed);
        UpdateCheckResult check = await result.UpdateService!.CheckForUpdatesAsync();
        Assert.Equal((UpdateCheckStatus.UpdateAvailable, "2.0.0"), (check.Status, check.Manifest!.Version));
    }

    [Fact]
    public void Create_StaysDisabledWithoutASafeEndpointOrATrustAnchor()
    {
        // The http scheme alone is enough to keep updates disabled.
        Assert.Equal(UpdateCompositionStatus.Disabled,
            _updates.Create(_updates.Options(manifestUri: "http://updates.cyvaria.test/client/manifest.json")).Status);
        // The trusted-host list does not contain the manifest URI's host.
        Assert.Equal(UpdateCompositionStatus.Disabled, _updates.Create(_updates.Options(host: "mirror.cyvaria.test")).Status);
        // An anchor with an empty key list gives nothing to verify against, and composition still
        // returns Disabled rather than throwing.
        UpdateCompositionResult noAnchor = _updates.Create(anchor: RootTrustAnchor.FromJson("""{"keys":[]}"""));
        Assert.Equal(UpdateCompositionStatus.Disabled, noAnchor.Status);
        Assert.IsType<StubUpdateService>(noAnchor.UpdateService);
        Assert.Null(noAnchor.Orchestrator);
    }

    [Fact]
    public void Create_FailsClosedOnACorruptReceipt()
    {
        Directory.CreateDirectory(_updates.Paths.StateRoot);
        // Unparseable installed state.
        File.WriteAllText(_updates.Paths.InstalledStateFile, "{ corrupt");

        UpdateCompositionResult result = _updates.Create();

        Assert.Equal(UpdateCompositionStatus.FailedClosed, result.Status);
        Assert.Null(result.Orchestrator);
        // Failing closed leaves the corrupt file exactly as it was.
        Assert.Equal("{ corrupt", File.ReadAllText(_updates.Paths.InstalledStateFile));
    }

    [Fact]
    public void LoadStagingAnchor_AcceptsOnlyThePinnedLabKey()
    {
        using TestSigner lab = new("cyvaria-lab-test");
        string sha256 = TestManifests.Sha256(lab.PublicKey);
        // Writes a key document with the lab key's real id and public key and whatever hash the
        // caller declares.
        string KeyDocument(string name, string declaredSha256) => _updates.Temp.Write(name, System.Text.Json.JsonSerializer.Serialize(new
        {
            keyId = lab.KeyId,
            algorithm = "ECDSA-P256-SHA256",
            publicKey = lab.PublicKeyBase64,
            sha256 = declaredSha256
        }));
        string path = KeyDocument("public-key.json", sha256);

        // Arguments are the document path, the expected key id and the expected hash. The anchor
        // records that hash under the key id.
        RootTrustAnchor anchor = StagingClientHomologationComposition.LoadStagingAnchor(path, lab.KeyId, sha256);

        Assert.Equal(sha256, anchor.Fingerprints[lab.KeyId]);
        // Any other expected key id is refused.
        Assert.Throws<InvalidOperationException>(() => StagingClientHomologationComposition.LoadStagingAnchor(path, "other-key", sha256));
        // In the forged document the declared and expected hashes agree with each other but not
        // with the key bytes. The loader therefore compares against the key itself and reports
        // that the hash does not match.
        string forged = KeyDocument("forged-key.json", new string('0', 64));
        InvalidOperationException error = Assert.Throws<InvalidOperationException>(
            () => StagingClientHomologationComposition.LoadStagingAnchor(forged, lab.KeyId, new string('0', 64)));
        Assert.Contains("hash does not match", error.Message);
    }
}
