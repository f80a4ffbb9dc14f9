/*
 * Wraps LauncherUpdateComposition.Create for tests, on a temp data root with the options for a
 * production channel with updates on. Overrides supply the test anchor, a manifest transport and a
 * downloader over FakeUpdateServer, a not-running client detector, unlimited disk space and the
 * fixed clock. Every result is kept in _owned and disposed with the fixture, so a test may call
 * Create several times. Publish signs and serves a client release stamped with the clock's current
 * time.
 */
using Cyvaria.Launcher.Core.Configuration;
using Cyvaria.Launcher.Core.IO;
using Cyvaria.Launcher.Presentation.Composition;
using Cyvaria.Launcher.Tests.Core;
using Cyvaria.Launcher.Update;
using Cyvaria.Launcher.Update.Transport;

namespace Cyvaria.Launcher.Tests.Presentation;

/// <summary>LauncherUpdateComposition.Create on a temp data root, with a test anchor and the real transports over a fake server.</summary>
public sealed class ComposedUpdates : IDisposable
{
    private readonly List<IDisposable> _owned = [];

    public TempDirectory Temp { get; } = new();
    public TestSigner Signer { get; } = new();
    public FakeUpdateServer Server { get; } = new();
    public FixedClock Clock { get; } = new(TestManifests.Now);
    public string DataRoot => Temp.Combine("data");
    /// <summary>
    /// A new AppPaths is built on each access, always over the same two directories.
    /// </summary>
    public AppPaths Paths => new(DataRoot, Temp.Combine("install"));

    /// <summary>
    /// Tests pass an http URI or an untrusted host here. The transport override always uses
    /// FakeUpdateServer.ManifestUri, whatever these options say.
    /// </summary>
    public LauncherOptions Options(string manifestUri = "https://updates.cyvaria.test/client/manifest.json", string host = FakeUpdateServer.Host) => new()
    {
        EnableUpdates = true,
        Channel = "production",
        LauncherVersion = "1.0.0",
        DataRoot = DataRoot,
        ManifestUri = manifestUri,
        ManifestTrustedHosts = [host]
    };

    /// <summary>
    /// A null anchor falls back to the signer's anchor; a test passes its own to check how
    /// composition treats it.
    /// </summary>
    public UpdateCompositionResult Create(LauncherOptions? options = null, RootTrustAnchor? anchor = null)
    {
        options ??= Options();
        UpdateCompositionResult result = LauncherUpdateComposition.Create(
            options,
            UpdateCompositionPaths.From(Paths),
            null,
            new UpdateCompositionOverrides
            {
                Anchor = anchor ?? Signer.Anchor,
                Transport = new HttpManifestTransport(
                    new ManifestTransportOptions { ManifestUri = FakeUpdateServer.ManifestUri, AllowedHosts = [FakeUpdateServer.Host] },
                    Server),
                OwnedDownloaderFactory = () => new HttpFileDownloader(
                    new UpdateDownloadOptions { BaseUri = FakeUpdateServer.BaseUri, AllowedHosts = [FakeUpdateServer.Host], MinimumFreeSpaceBytes = 0 },
                    Server),
                ClientRunningDetector = new ClientUpdateStack.ClientRunning(),
                DiskSpaceProvider = new ClientUpdateStack.PlentyOfSpace(),
                Clock = Clock
            });
        // Kept whatever the status, so Disabled and FailedClosed results are disposed too.
        _owned.Add(result);
        return result;
    }

    public void Publish(string version, params (string Path, string Content)[] files) =>
        Signer.Publish(Server, version, Clock.UtcNow, Cyvaria.Launcher.Update.Manifests.ManifestComponents.Client, files);

    public void Dispose()
    {
        // Results are disposed before the signer and the temp directory they use.
        _owned.ForEach(owned => owned.Dispose());
        Signer.Dispose();
        Temp.Dispose();
    }
}
