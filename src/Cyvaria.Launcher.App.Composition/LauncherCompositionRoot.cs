/*
 * Builds the launcher's object graph in two variants: a default one driven by a local JSON
 * settings file beside the executable, and a staging one rooted in a Staging folder with fixed
 * options. Both variants create paths, a file logger, an error handler, an installed-state store
 * and one operation coordinator. They then pick an update service and orchestrator, wrap any
 * orchestrator around that coordinator, and hand the result to the launch authorization policy
 * that guards the client process launcher. The root keeps every piece it owns and releases them in
 * Dispose, with the logger released after the rest.
 */
using System;
using System.IO;
using Cyvaria.Launcher.Auxiliary;
using Cyvaria.Launcher.Auxiliary.SelfUpdate;
using Cyvaria.Launcher.Core.Client;
using Cyvaria.Launcher.Core.Configuration;
using Cyvaria.Launcher.Core.Diagnostics;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.IO;
using Cyvaria.Launcher.Core.Time;
using Cyvaria.Launcher.Presentation.Composition;
using Cyvaria.Launcher.Update;
using Cyvaria.Launcher.Update.Authorization;

namespace Cyvaria.Launcher.App.Composition;

/// <summary>Runtime-neutral assembly for the launcher application root.</summary>
public sealed class LauncherCompositionRoot : IDisposable
{
    /// <summary>
    /// Kept as the concrete type so Dispose can release it; callers only see it through the
    /// ILauncherLogger property.
    /// </summary>
    private readonly FileLauncherLogger _logger;
    /// <summary>
    /// Set only when a real or staging update composition was built; Dispose then disposes this
    /// instead of the update service on its own.
    /// </summary>
    private readonly UpdateCompositionResult? _updateComposition;
    /// <summary>
    /// Null whenever no orchestrator was composed, which is why Dispose uses a null-conditional
    /// call.
    /// </summary>
    private readonly OrchestratorLaunchState? _launchState;
    /// <summary>
    /// The same instance is passed to the coordinated orchestrator and to the launch authorization
    /// policy, so update runs and client launches see one shared coordinator; this root owns it and
    /// disposes it.
    /// </summary>
    private readonly ClientOperationCoordinator _operationCoordinator;

    /// <summary>Launcher self-update composition; disabled by default.</summary>
    public LauncherSelfUpdateComposition LauncherSelfUpdate { get; } = LauncherSelfUpdateComposition.Disabled;

    /// <summary>
    /// Private so instances come only from the factory methods, which pass collaborators already
    /// wired to each other; the constructor itself only stores them.
    /// </summary>
    private LauncherCompositionRoot(LauncherOptions options, IAppPaths paths, FileLauncherLogger logger, IErrorHandler errorHandler, IClientProcessLauncher clientLauncher, ILaunchAuthorizationPolicy launchAuthorizationPolicy, IUpdateService updateService, IInstalledStateStore installedStateStore, IUpdateOrchestrator? updateOrchestrator, UpdateCompositionStatus updateStatus, string updateStatusMessage, UpdateCompositionResult? updateComposition, OrchestratorLaunchState? launchState, ClientOperationCoordinator operationCoordinator, LauncherSelfUpdateIntegration selfUpdate)
    {
        SelfUpdate = selfUpdate;
        Options = options;
        Paths = paths;
        _logger = logger;
        _updateComposition = updateComposition;
        _launchState = launchState;
        _operationCoordinator = operationCoordinator;
        ErrorHandler = errorHandler;
        ClientLauncher = clientLauncher;
        LaunchAuthorizationPolicy = launchAuthorizationPolicy;
        UpdateService = updateService;
        InstalledStateStore = installedStateStore;
        UpdateOrchestrator = updateOrchestrator;
        UpdateStatus = updateStatus;
        UpdateStatusMessage = updateStatusMessage;
    }

    /// <summary>Validated launcher options.</summary>
    public LauncherOptions Options { get; }

    /// <summary>Launcher self-update integration: the check, the handoff to the updater and the startup confirmation.</summary>
    public LauncherSelfUpdateIntegration SelfUpdate { get; }

    /// <summary>Application data paths.</summary>
    public IAppPaths Paths { get; }

    /// <summary>File-based launcher logger.</summary>
    public ILauncherLogger Logger => _logger;

    /// <summary>Local launcher error handler.</summary>
    public IErrorHandler ErrorHandler { get; }

    /// <summary>Isolated client process composition with the update authorization guard.</summary>
    public IClientProcessLauncher ClientLauncher { get; }

    /// <summary>Explicit product and update decision for client launch.</summary>
    public ILaunchAuthorizationPolicy LaunchAuthorizationPolicy { get; }

    /// <summary>Product update service used by the launcher shell.</summary>
    public IUpdateService UpdateService { get; }

    /// <summary>Installed-state atomic authoritative store.</summary>
    public IInstalledStateStore InstalledStateStore { get; }

    /// <summary>Composed update orchestrator when real or custom updates are enabled.</summary>
    public IUpdateOrchestrator? UpdateOrchestrator { get; }

    /// <summary>Product status resolved during composition.</summary>
    public UpdateCompositionStatus UpdateStatus { get; }

    /// <summary>A concise product-safe status message.</summary>
    public string UpdateStatusMessage { get; }

    /// <summary>Creates the default composition.</summary>
    public static LauncherCompositionRoot CreateDefault(IUpdateOrchestrator? updateOrchestratorOverride = null, bool disableRealUpdates = false)
    {
        // Settings are read from a file next to the executable, not from the data root, since the
        // data root itself may come from these settings.
        string configPath = Path.Combine(AppContext.BaseDirectory, "appsettings.local.json");
        LauncherOptions options = new LauncherOptionsLoader().Load(configPath);
        // A null, empty or whitespace DataRoot falls back to the default data root; the install
        // root below ignores the options and always sits under local application data.
        string dataRoot = string.IsNullOrWhiteSpace(options.DataRoot)
            ? AppPaths.GetDefaultDataRoot()
            : options.DataRoot;
        string installRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Cyvaria Launcher");

        IAppPaths paths = new AppPaths(dataRoot, installRoot);
        // Directories are created before the logger gets LogsDirectory and the state store gets
        // InstalledStateFile.
        paths.EnsureDirectories();

        FileLauncherLogger logger = new FileLauncherLogger(
            paths.LogsDirectory,
            options.MinimumLogLevel,
            options.LogRetentionDays,
            SystemClock.Instance);
        IErrorHandler errorHandler = new ErrorHandler(logger, SystemClock.Instance);
        JsonInstalledStateStore installedStateStore = new JsonInstalledStateStore(paths.InstalledStateFile);
        ClientOperationCoordinator operationCoordinator = new ClientOperationCoordinator();
        UpdateCompositionResult? updateComposition = null;
        IUpdateService updateService;
        IUpdateOrchestrator? updateOrchestrator = null;
        // These defaults describe the disabled case; both branches below replace the message, but
        // only the real composition branch changes the status.
        UpdateCompositionStatus updateStatus = UpdateCompositionStatus.Disabled;
        string updateStatusMessage = "Updates are disabled by configuration.";

        // Demo mode or a caller-supplied orchestrator skips the real update composition and uses a
        // stub service built from options. If both are given, the message reports demo mode, yet
        // the override is still used as the orchestrator and the status stays Disabled.
        if (disableRealUpdates || updateOrchestratorOverride is not null)
        {
            updateService = new StubUpdateService(options);
            updateStatusMessage = disableRealUpdates
                ? "Updates are disabled in demo mode."
                : "A custom update orchestrator is composed.";
            updateOrchestrator = updateOrchestratorOverride;
        }
        else
        {
            // The real composition supplies the service, orchestrator, status and message
            // together, and is kept so Dispose can release it as one unit.
            updateComposition = LauncherUpdateComposition.Create(
                options,
                UpdateCompositionPaths.From(paths),
                logger,
                overrides: null);
            updateService = updateComposition.UpdateService;
            updateOrchestrator = updateComposition.Orchestrator;
            updateStatus = updateComposition.Status;
            updateStatusMessage = updateComposition.Message;
        }

        // Whichever orchestrator was chosen, override or real, is wrapped so its work goes through
        // the shared operation coordinator.
        if (updateOrchestrator is not null)
        {
            updateOrchestrator = new CoordinatedUpdateOrchestrator(updateOrchestrator, operationCoordinator);
        }

        // Launch state exists only alongside an orchestrator; with none, the policy receives null.
        OrchestratorLaunchState? launchState = updateOrchestrator is null
            ? null
            : new OrchestratorLaunchState(updateOrchestrator);
        // One resolver instance is shared by the authorization policy and the process launcher, so
        // both resolve the client executable the same way.
        ClientExecutableResolver executableResolver = new ClientExecutableResolver(options.Client);
        InstalledStateClientIntegrityVerifier integrityVerifier = new(installedStateStore);
        LaunchAuthorizationPolicy launchAuthorizationPolicy = new(
            options,
            paths,
            executableResolver,
            integrityVerifier,
            operationCoordinator,
            launchState);
        ClientProcessLauncher clientLauncher = new ClientProcessLauncher(
            options,
            paths,
            executableResolver,
            new SystemProcessStarter(),
            logger,
            launchAuthorizationPolicy);

        // In the stub branch updateComposition is still null here, so Dispose will fall back to
        // disposing the stub service if it is disposable.
        return new LauncherCompositionRoot(
            options,
            paths,
            logger,
            errorHandler,
            clientLauncher,
            launchAuthorizationPolicy,
            updateService,
            installedStateStore,
            updateOrchestrator,
            updateStatus,
            updateStatusMessage,
            updateComposition,
            launchState,
            operationCoordinator,
            LauncherSelfUpdateIntegration.Create(options, AppContext.BaseDirectory, logger));
    }

    /// <summary>Creates the isolated first-run staging composition used by live homologation.</summary>
    public static LauncherCompositionRoot CreateStaging()
    {
        // All staging data, install files and the public key path live under a Staging folder
        // beside the executable, apart from the default data root.
        string stagingRoot = Path.Combine(AppContext.BaseDirectory, "Staging");
        string stagingData = Path.Combine(stagingRoot, "data");
        string install = Path.Combine(stagingRoot, "install");
        string publicKeyPath = Path.Combine(stagingRoot, "public-key.json");

        AppPaths paths = new(stagingData, install);
        paths.EnsureDirectories();

        // Options are fixed in code rather than loaded: updates and client launch are on,
        // homologation client launch and unsigned local manifests are off, and the manifest is
        // trusted only from the staging host.
        LauncherOptions options = new()
        {
            ProductName = "CYVARIA Launcher STAGING",
            Slogan = "CYVARIA Launcher STAGING",
            Channel = "staging",
            ManifestUri = StagingClientHomologationComposition.StagingManifestUri,
            ManifestTrustedHosts = new[] { StagingClientHomologationComposition.StagingHost },
            EnableUpdates = true,
            EnableClientLaunch = true,
            EnableHomologationClientLaunch = false,
            LauncherVersion = "0.1.0",
            AllowUnsignedLocalManifest = false,
            DataRoot = stagingData
        };

        // Staging always logs at Information level and keeps 7 days of logs, whatever the default
        // settings say.
        FileLauncherLogger logger = new(
            paths.LogsDirectory,
            LogLevel.Information,
            7,
            SystemClock.Instance);

        ErrorHandler errorHandler = new(logger, SystemClock.Instance);
        JsonInstalledStateStore installedStateStore = new(paths.InstalledStateFile);
        ClientOperationCoordinator operationCoordinator = new();

        // Declared outside the try so the catch can dispose a composition that was built before a
        // later step threw.
        UpdateCompositionResult? composition = null;
        try
        {
            composition = StagingClientHomologationComposition.Create(
                new StagingClientHomologationOptions(
                    true,
                    stagingRoot,
                    publicKeyPath,
                    paths.DataRoot,
                    paths.ClientRoot,
                    paths.StateRoot,
                    paths.InstalledStateFile,
                    options.ManifestUri,
                    StagingClientHomologationComposition.StagingDownloadBaseUri,
                    options.LauncherVersion,
                    StagingClientHomologationComposition.StagingKeyId,
                    StagingClientHomologationComposition.StagingKeySha256),
                logger);

            // Same wrapping as the default path: the staging orchestrator, when present, shares
            // the operation coordinator with the authorization policy.
            CoordinatedUpdateOrchestrator? orchestrator = composition.Orchestrator is null
                ? null
                : new CoordinatedUpdateOrchestrator(composition.Orchestrator, operationCoordinator);
            OrchestratorLaunchState? launchState = orchestrator is null ? null : new OrchestratorLaunchState(orchestrator);
            ClientExecutableResolver executableResolver = new(options.Client);
            InstalledStateClientIntegrityVerifier integrityVerifier = new(installedStateStore);
            LaunchAuthorizationPolicy launchAuthorizationPolicy = new(
                options,
                paths,
                executableResolver,
                integrityVerifier,
                operationCoordinator,
                launchState);
            ClientProcessLauncher clientLauncher = new(
                options,
                paths,
                executableResolver,
                new SystemProcessStarter(),
                logger,
                launchAuthorizationPolicy);

            return new LauncherCompositionRoot(
                options,
                paths,
                logger,
                errorHandler,
                clientLauncher,
                launchAuthorizationPolicy,
                composition.UpdateService,
                installedStateStore,
                orchestrator,
                composition.Status,
                composition.Message,
                composition,
                launchState,
                operationCoordinator,
                LauncherSelfUpdateIntegration.Create(options, AppContext.BaseDirectory, logger));
        }
        catch
        {
            // On any failure this releases what the method created that needs disposing, namely
            // the composition if it exists, the coordinator and the logger, and then rethrows the
            // original exception.
            composition?.Dispose();
            operationCoordinator.Dispose();
            logger.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Creates an explicit disposable staging self-update composition using Authenticode-only verification.
    /// </summary>
    public static LauncherSelfUpdateHomologation CreateHomologationSelfUpdate(LauncherSelfUpdateHomologationOptions options, IAuxiliaryAuthenticodeVerifier authenticode, ILauncherSelfUpdateLifecycle lifecycle) =>
        LauncherSelfUpdateHomologation.Create(options, authenticode, lifecycle);

    /// <inheritdoc />
    public void Dispose()
    {
        // Teardown runs self-update first, then launch state, then update components and the
        // coordinator, so the logger is released after everything it was handed to.
        SelfUpdate.Dispose();
        _launchState?.Dispose();
        // When a composition exists, its update service is not disposed separately; the
        // composition is disposed in its place.
        if (_updateComposition is not null)
        {
            _updateComposition.Dispose();
        }
        else if (UpdateService is IDisposable disposableUpdateService)
        {
            disposableUpdateService.Dispose();
        }

        _operationCoordinator.Dispose();
        _logger.Dispose();
    }
}
