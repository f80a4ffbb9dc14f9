/*
 * Builds a launcher installation in a temp folder and wires up the real self-update classes around
 * it. The constructor writes placeholder updater files and the v1 launcher files, then saves a
 * receipt from a v1 envelope signed by the test signer. Integration gives the launcher-side
 * composition and Service gives the updater-side one. Both use the same fake server, clock, anchor
 * and install root, so a release published through Publish can be checked, handed off and
 * installed within one test.
 */
using Cyvaria.Launcher.Auxiliary.SelfUpdate;
using Cyvaria.Launcher.Core.Configuration;
using Cyvaria.Launcher.Tests.Core;
using Cyvaria.Launcher.Update;
using Cyvaria.Launcher.Update.Manifests;
using Cyvaria.Launcher.Update.Transport;

namespace Cyvaria.Launcher.Tests.Auxiliary;

/// <summary>
/// A launcher installation on a temp folder, with a signed v1 receipt, its update server and the
/// self-update pieces composed as the launcher and the updater program compose them.
/// </summary>
public sealed class LauncherInstall : IDisposable
{
    /// <summary>
    /// Used as the process id of a launcher that has already exited. Request writes it into every
    /// request, and RecordingStarter returns it for every start.
    /// </summary>
    public const int GoneProcessId = int.MaxValue;

    public LauncherInstall()
    {
        // Property initializers run before this body, so Temp, Signer, Server and Clock already
        // exist here.
        InstallRoot = Temp.Combine("install");
        Directory.CreateDirectory(InstallRoot);
        Paths = LauncherSelfUpdatePaths.For(InstallRoot);
        foreach (string file in LauncherSelfUpdatePaths.UpdaterRuntimeFiles)
        {
            // The content is only placeholder text. These files just need to exist for the updater
            // to count as installed.
            File.WriteAllText(Path.Combine(InstallRoot, file), "updater part " + file);
        }

        Dictionary<string, byte[]> v1 = TestManifests.Files((LauncherSelfUpdatePaths.LauncherExecutableName, "launcher v1"), ("Cyvaria.Launcher.dll", "launcher lib v1"));
        foreach ((string path, byte[] content) in v1)
        {
            File.WriteAllBytes(Path.Combine(InstallRoot, path), content);
        }

        StateStore = new JsonInstalledStateStore(Paths.InstalledStateFile);
        // The receipt is built from a signed v1 envelope, so the installed baseline is version
        // 1.0.0 with exactly these two files.
        StateStore.Save(InstalledStateReceipts.FromManifestEnvelope(Envelope("1.0.0", v1), Clock.UtcNow));
    }

    public TempDirectory Temp { get; } = new();
    public TestSigner Signer { get; } = new();
    public FakeUpdateServer Server { get; } = new();
    public FixedClock Clock { get; } = new(TestManifests.Now);
    public string InstallRoot { get; }
    public LauncherSelfUpdatePaths Paths { get; }
    public JsonInstalledStateStore StateStore { get; }

    /// <summary>
    /// Updates are enabled on the production channel with a launcher manifest URI and a trusted
    /// host set, so every check the integration makes passes unless a test supplies other options.
    /// </summary>
    public LauncherOptions Options { get; init; } = new()
    {
        EnableUpdates = true,
        Channel = ManifestChannels.Production,
        LauncherVersion = "1.0.0",
        LauncherManifestUri = FakeUpdateServer.ManifestUri.AbsoluteUri,
        ManifestTrustedHosts = [FakeUpdateServer.Host]
    };

    public string Envelope(string version, IReadOnlyDictionary<string, byte[]> files) =>
        Signer.Envelope(version, files, Clock.UtcNow, component: ManifestComponents.Launcher);

    /// <summary>Signs and serves a launcher release.</summary>
    public void Publish(string version, params (string Path, string Content)[] files) =>
        Signer.Publish(Server, version, Clock.UtcNow, ManifestComponents.Launcher, files);

    public LauncherSelfUpdateIntegration Integration(IUpdaterProcessStarter starter, LauncherOptions? options = null, RootTrustAnchor? anchor = null) =>
        LauncherSelfUpdateIntegration.Create(options ?? Options, InstallRoot, null, anchor ?? Signer.Anchor, Transport(), starter, Clock);

    /// <summary>The updater program's composition.</summary>
    public LauncherSelfUpdateService Service(ILauncherRestarter restarter)
    {
        // The trust state file lives under the updater's state root and starts empty, so the
        // effective key ring is just the signer's anchor keys.
        TrustManager trust = new(Signer.Anchor, new JsonTrustStateStore(Path.Combine(Paths.StateRoot, "trust-state.json")), Clock, null);
        HttpFileDownloader downloader = new(
            new UpdateDownloadOptions { BaseUri = FakeUpdateServer.BaseUri, AllowedHosts = [FakeUpdateServer.Host], MinimumFreeSpaceBytes = 0 },
            Server);
        UpdateTransactionManager engine = new(
            Paths.CreateTransactionOptions(Options.Channel, 0),
            downloader,
            StateStore,
            new JsonUpdateJournalStore(Paths.JournalFile),
            new ProcessClientRunningDetector([LauncherSelfUpdatePaths.LauncherExecutableName]),
            Clock,
            null,
            null,
            null,
            trust.CreateEffectiveKeyRing);
        return new LauncherSelfUpdateService(
            Paths,
            new ManifestUpdateCoordinator(Transport(), new SignedManifestVerifier(trust.CreateEffectiveKeyRing()), trust),
            engine,
            StateStore,
            Options.LauncherVersion,
            new SystemLauncherProcessMonitor(),
            restarter,
            Clock,
            null,
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(1));
    }

    /// <summary>Writes the request the launcher would write for the release, from a launcher that has exited.</summary>
    public SelfUpdateRequest Request(AuthenticatedManifest manifest, string? manifestSha256 = null)
    {
        SelfUpdateRequest request = new()
        {
            RequestId = SelfUpdateRequestStore.NewRequestId(),
            InstallRoot = InstallRoot,
            LauncherProcessId = GoneProcessId,
            Channel = manifest.Manifest.Channel,
            ReleaseId = manifest.Manifest.ReleaseId,
            Version = manifest.Manifest.Version,
            ManifestSha256 = manifestSha256 ?? manifest.CanonicalSha256,
            CreatedAtUtc = Clock.UtcNow,
            RestartLauncher = true
        };
        // The request store writes into the updater's folders, which may not exist yet in a fresh
        // install.
        Paths.EnsureDirectories();
        new SelfUpdateRequestStore(Paths).Save(request, Clock.UtcNow);
        return request;
    }

    public string Read(string relativePath) => File.ReadAllText(Path.Combine(InstallRoot, relativePath));

    public void Dispose()
    {
        Signer.Dispose();
        Temp.Dispose();
    }

    /// <summary>
    /// Each call builds a new transport over the same fake server, restricted to that server's
    /// host.
    /// </summary>
    private HttpManifestTransport Transport() =>
        new(new ManifestTransportOptions { ManifestUri = FakeUpdateServer.ManifestUri, AllowedHosts = [FakeUpdateServer.Host] }, Server);

    /// <summary>Records starts; as the restarted launcher would, it confirms health when asked to.</summary>
    public sealed class RecordingStarter(LauncherSelfUpdatePaths paths, bool confirmHealth = true) : IUpdaterProcessStarter, ILauncherRestarter
    {
        public List<(string Executable, string Arguments)> Starts { get; } = [];

        public int Start(string executablePath, string arguments, string workingDirectory)
        {
            Starts.Add((executablePath, arguments));
            // Restart arguments are the restart flag followed by the request id. For example,
            // "<flag> abc" writes the health marker for request "abc", as a restarted launcher
            // confirming startup would.
            string[] parts = arguments.Split(' ');
            if (confirmHealth && parts[0] == LauncherSelfUpdateService.RestartArgument)
            {
                Directory.CreateDirectory(paths.HealthRoot);
                File.WriteAllText(paths.HealthMarkerFor(parts[1]), "ok");
            }

            // Every start reports the exited-process id, so the service never waits on a real
            // process.
            return GoneProcessId;
        }
    }
}
