/*
 * Builds the full client update pipeline for tests on a temporary data root. Installed state and
 * trust live in JSON stores under State, a TrustManager starts from the test signer's anchor, and
 * the downloader and manifest transport both go through FakeUpdateServer, feeding the transaction
 * manager and the orchestrator above it. A test publishes a signed release with Publish, drives
 * Orchestrator or Manager, and checks files with ReadClient. Clock, Faults and Running are shared,
 * settable hooks, so changing one changes what every component holding it sees.
 */
using Cyvaria.Launcher.Core.IO;
using Cyvaria.Launcher.Tests.Core;
using Cyvaria.Launcher.Update;
using Cyvaria.Launcher.Update.Manifests;
using Cyvaria.Launcher.Update.Transport;

namespace Cyvaria.Launcher.Tests;

/// <summary>
/// The client update pipeline wired as the launcher wires it, on a temp data root, the real
/// HTTP transport and downloader over <see cref="FakeUpdateServer"/>, and a test root key.
/// </summary>
public sealed class ClientUpdateStack : IDisposable
{
    public ClientUpdateStack()
    {
        // DataRoot must be set first, because ClientRoot, StateRoot and BackupRoot are computed
        // from it on every read.
        DataRoot = Temp.Combine("data");
        // Only the client folder is created here; creating it also creates DataRoot as its parent.
        Directory.CreateDirectory(ClientRoot);
        StateStore = new JsonInstalledStateStore(Path.Combine(StateRoot, "installed-state.json"));
        TrustStore = new JsonTrustStateStore(Path.Combine(StateRoot, "trust-state.json"));
        // The trust manager gets the same FixedClock as the transaction manager, so moving Clock
        // moves time for both.
        Trust = new TrustManager(Signer.Anchor, TrustStore, Clock, null);
        // A zero retry base delay lets retry paths run without waiting, AllowedHosts admits only
        // the fake server's host, and PlentyOfSpace keeps any free-space check from refusing.
        Downloader = new HttpFileDownloader(
            new UpdateDownloadOptions { BaseUri = FakeUpdateServer.BaseUri, AllowedHosts = [FakeUpdateServer.Host], RetryBaseDelay = TimeSpan.Zero },
            Server,
            (_, _) => Task.CompletedTask,
            new PlentyOfSpace());
        // The journal path appears both in the options and in the journal store, and both point at
        // the same file. The key ring is passed as a method group, so the manager calls it itself
        // when it needs a ring.
        Manager = new UpdateTransactionManager(
            new UpdateTransactionOptions
            {
                DataRoot = DataRoot,
                ClientRoot = ClientRoot,
                StagingRoot = Path.Combine(StateRoot, "staging"),
                BackupRoot = BackupRoot,
                DownloadRoot = Path.Combine(StateRoot, "downloads"),
                JournalFilePath = Path.Combine(StateRoot, "update-journal.json"),
                LockFilePath = Path.Combine(StateRoot, "update.lock"),
                ExpectedChannel = ManifestChannels.Production
            },
            Downloader,
            StateStore,
            new JsonUpdateJournalStore(Path.Combine(StateRoot, "update-journal.json")),
            Running,
            Clock,
            null,
            Faults,
            new PlentyOfSpace(),
            Trust.CreateEffectiveKeyRing);
        // The manifest verifier gets the key ring produced once by this call, unlike the manager,
        // which gets the method to call.
        Orchestrator = new LauncherUpdateOrchestrator(
            new ManifestUpdateCoordinator(
                new HttpManifestTransport(
                    new ManifestTransportOptions { ManifestUri = FakeUpdateServer.ManifestUri, AllowedHosts = [FakeUpdateServer.Host] },
                    Server,
                    (_, _) => Task.CompletedTask),
                new SignedManifestVerifier(Trust.CreateEffectiveKeyRing()),
                Trust),
            Manager,
            Trust,
            Clock,
            new UpdateOrchestrationOptions { LauncherVersion = "1.0.0" });
    }

    public TempDirectory Temp { get; } = new();
    public TestSigner Signer { get; } = new();
    public FakeUpdateServer Server { get; } = new();
    /// <summary>
    /// Starts at TestManifests.Now; tests move it forward to make plans or manifests age.
    /// </summary>
    public FixedClock Clock { get; } = new(TestManifests.Now);
    public FaultInjector Faults { get; } = new();
    /// <summary>
    /// Set Value to true to make the manager see a running client.
    /// </summary>
    public ClientRunning Running { get; } = new();
    public string DataRoot { get; }
    public string ClientRoot => Path.Combine(DataRoot, "Client");
    public string StateRoot => Path.Combine(DataRoot, "State");
    public string BackupRoot => Path.Combine(StateRoot, "backups");
    public JsonInstalledStateStore StateStore { get; }
    public JsonTrustStateStore TrustStore { get; }
    public TrustManager Trust { get; }
    public HttpFileDownloader Downloader { get; }
    public UpdateTransactionManager Manager { get; }
    public LauncherUpdateOrchestrator Orchestrator { get; }

    /// <summary>Signs and serves a client release.</summary>
    public Dictionary<string, byte[]> Publish(string version, params (string Path, string Content)[] files) =>
        Signer.Publish(Server, version, Clock.UtcNow, ManifestComponents.Client, files);

    /// <summary>
    /// Returns null when the file is absent, so a test can assert that an install removed or never
    /// wrote it.
    /// </summary>
    public string? ReadClient(string relativePath)
    {
        string path = Path.Combine(ClientRoot, relativePath);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    public void Dispose()
    {
        Downloader.Dispose();
        Signer.Dispose();
        Temp.Dispose();
    }

    /// <summary>
    /// Forwards each phase the manager reports to OnPhaseAction, which a test can set to act at a
    /// chosen phase and path; while it is null, nothing happens.
    /// </summary>
    public sealed class FaultInjector : IUpdateFaultInjector
    {
        public Action<UpdateFaultPhase, string?>? OnPhaseAction { get; set; }

        public void OnPhase(UpdateFaultPhase phase, string? relativePath = null) => OnPhaseAction?.Invoke(phase, relativePath);
    }

    public sealed class ClientRunning : IClientRunningDetector
    {
        public bool Value { get; set; }

        public bool IsRunning() => Value;
    }

    /// <summary>
    /// Reports long.MaxValue, so any free-space threshold is met.
    /// </summary>
    public sealed class PlentyOfSpace : IDiskSpaceProvider
    {
        public long GetAvailableFreeSpace(string path) => long.MaxValue;
    }
}
