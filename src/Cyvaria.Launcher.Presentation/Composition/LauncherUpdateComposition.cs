using Cyvaria.Launcher.Core.Configuration;
using Cyvaria.Launcher.Core.Diagnostics;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.Time;
using Cyvaria.Launcher.Update;
using Cyvaria.Launcher.Update.Manifests;
using Cyvaria.Launcher.Update.Transport;

namespace Cyvaria.Launcher.Presentation.Composition;

/// <summary>
/// Composes the authenticated update domain into the presentation layer.
///
/// The policy is deliberately fail-closed:
///
/// - when updates are not enabled through <see cref="LauncherOptions.EnableUpdates"/>,
///   or without a validated credential-free HTTPS endpoint whose host is in the
///   allowlist, the launcher keeps <see cref="StubUpdateService"/> without
///   instantiating HTTP, parsing or verification — therefore playing never
///   depends on manifest availability;
/// - without a configured root trust anchor, or with an empty effective key ring,
///   <see cref="UpdateCompositionStatus.Disabled"/> is returned;
/// - any expected failure while building the chain returns a closed state with
///   no update service, publishing only a generic message — never an internal
///   path, URI, serial number or stack trace.
/// </summary>
public static class LauncherUpdateComposition
{
    /// <summary>
    /// Builds the authenticated chain:
    /// signed manifest → trust-ring verification → plan → download → verify
    /// hash/size → staging → atomic swap with rollback → journal/recovery →
    /// single-instance process lock.
    /// </summary>
    public static UpdateCompositionResult Create(
        LauncherOptions options,
        UpdateCompositionPaths paths,
        ILauncherLogger? logger = null,
        UpdateCompositionOverrides? overrides = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(paths);

        if (!options.EnableUpdates)
        {
            return Disabled(options, "Updates are disabled by configuration.", logger);
        }

        if (!TryValidateEndpoint(options, out var manifestUri, out var hosts, out var endpointError))
        {
            return Disabled(options, endpointError, logger);
        }

        ManifestUpdateCoordinator? coordinator = null;
        IDisposable? ownedResources = null;

        try
        {
            IClock clock = overrides?.Clock ?? SystemClock.Instance;

            // --- Embedded root of trust -----------------------------------
            RootTrustAnchor anchor = overrides?.Anchor ?? RootTrustAnchor.LoadEmbedded();
            if (!anchor.IsConfigured)
            {
                // Fail-closed: without an approved root of trust no remote
                // backend is composed.
                return Disabled(
                    options,
                    "No embedded root trust key is configured; authenticated updates stay disabled.",
                    logger);
            }

            if (logger is not null)
            {
                logger.Log(LogLevel.Information, "Root trust anchor loaded.", properties: new Dictionary<string, object?>
                {
                    ["keyCount"] = anchor.KeyCount,
                    ["fingerprints"] = string.Join(",", anchor.Fingerprints.Select(pair => pair.Key + ":" + pair.Value[..16])),
                });
            }

            ITrustStateStore trustStateStore = overrides?.TrustStateStore
                ?? new JsonTrustStateStore(Path.Combine(paths.StateRoot, "trust-state.json"));

            var trustManager = new TrustManager(anchor, trustStateStore, clock, logger);
            TrustedKeyRing ring = trustManager.CreateEffectiveKeyRing();

            if (ring.Count == 0)
            {
                // With no effective root key left the product fails closed
                // instead of silently trusting nothing.
                return Disabled(
                    options,
                    "The effective trust ring is empty; authenticated updates stay disabled.",
                    logger);
            }

            var verifier = new SignedManifestVerifier(ring);

            // --- Authenticated manifest transport -------------------------
            IManifestTransport transport = overrides?.Transport ?? new HttpManifestTransport(
                new ManifestTransportOptions
                {
                    ManifestUri = manifestUri!,
                    AllowedHosts = hosts,
                    Timeout = TimeSpan.FromSeconds(options.ManifestTimeoutSeconds),
                    MaxAttempts = options.ManifestMaxAttempts,
                    MaxRedirects = options.ManifestMaxRedirects,
                    MaxResponseBytes = options.ManifestMaxResponseBytes,
                });

            coordinator = new ManifestUpdateCoordinator(transport, verifier, trustManager, logger);

            // --- Persisted installed state --------------------------------
            IInstalledStateStore stateStore = overrides?.InstalledStateStore
                ?? new JsonInstalledStateStore(paths.InstalledStateFile);

            // A corrupt version state must not be reported as "not installed":
            // that would make the next apply a silent downgrade. The failure
            // is propagated and the product fails closed.
            InstalledState? installedState;
            try
            {
                installedState = stateStore.Load();
            }
            catch (LauncherException error)
            {
                logger?.Log(
                    LogLevel.Warning,
                    "The installed state could not be read; updates fail closed and the original state is preserved.",
                    error);
                throw;
            }

            UpdateTransactionOptions transactionOptions = new()
            {
                DataRoot = paths.DataRoot,
                ClientRoot = paths.ClientRoot,
                StagingRoot = Path.Combine(paths.StateRoot, "staging"),
                BackupRoot = Path.Combine(paths.StateRoot, "backups"),
                DownloadRoot = Path.Combine(paths.StateRoot, "downloads"),
                JournalFilePath = Path.Combine(paths.StateRoot, "update-journal.json"),
                LockFilePath = Path.Combine(paths.StateRoot, "update.lock"),
                ExpectedChannel = options.Channel,
                ProtectedRoots = overrides?.ProtectedRoots ?? UpdateProtectedPaths.Default,
            };

            IUpdateFileDownloader downloader = overrides?.Downloader
                ?? overrides?.OwnedDownloaderFactory?.Invoke()
                ?? new HttpFileDownloader(new UpdateDownloadOptions
                {
                    BaseUri = ValidateDownloadBaseUri(
                        overrides?.DownloadBaseUri
                            ?? (string.IsNullOrWhiteSpace(options.UpdateDownloadBaseUri)
                                ? new Uri(manifestUri!, ".")
                                : new Uri(options.UpdateDownloadBaseUri, UriKind.Absolute)),
                        hosts),
                    Addressing = options.ContentAddressedDownloads
                        ? UpdateDownloadAddressing.ContentAddressed
                        : UpdateDownloadAddressing.Flat,
                    AllowedHosts = hosts,
                    Timeout = TimeSpan.FromSeconds(options.ManifestTimeoutSeconds),
                    MaxAttempts = options.ManifestMaxAttempts,
                    MaxRedirects = options.ManifestMaxRedirects,
                });

            // A downloader composed from options or produced by
            // OwnedDownloaderFactory is owned by the composition and is
            // released when composition is replaced, exactly like the
            // manifest transport. A downloader injected through Downloader
            // belongs to its owner and is not disposed here.
            if (overrides?.Downloader is null)
            {
                ownedResources = downloader as IDisposable;
            }

            IUpdateJournalStore journalStore = overrides?.JournalStore
                ?? new JsonUpdateJournalStore(transactionOptions.JournalFilePath);

            IClientRunningDetector clientRunningDetector = overrides?.ClientRunningDetector
                ?? new ProcessClientRunningDetector(
                    new[] { options.Client.DirectXExecutable, options.Client.OpenGlExecutable });

            var transactionManager = new UpdateTransactionManager(
                transactionOptions,
                downloader,
                stateStore,
                journalStore,
                clientRunningDetector,
                clock,
                logger,
                overrides?.FaultInjector ?? NoOpUpdateFaultInjector.Instance,
                overrides?.DiskSpaceProvider ?? new DriveDiskSpaceProvider(),
                trustManager.CreateEffectiveKeyRing);

            UpdateOrchestrationOptions orchestrationOptions = new()
            {
                LauncherVersion = options.LauncherVersion,
                InstalledVersion = installedState?.Version,
                AllowUnsignedLocal = options.AllowUnsignedLocalManifest,
                PlanMaxAge = overrides?.PlanMaxAge ?? TimeSpan.FromMinutes(10),
                ProtectedRoots = overrides?.ProtectedRoots ?? UpdateProtectedPaths.Default,
                RecoverBeforeCheck = overrides?.RecoverBeforeCheck ?? true,
            };

            var orchestrator = new LauncherUpdateOrchestrator(
                coordinator,
                transactionManager,
                trustManager,
                clock,
                orchestrationOptions,
                logger);

            var manifestService = new ManifestUpdateService(
                options,
                coordinator,
                stateStore,
                clock,
                paths.ClientRoot);

            logger?.Log(
                LogLevel.Information,
                "The authenticated update pipeline was composed.",
                properties: new Dictionary<string, object?> { ["channel"] = options.Channel, ["rootKeys"] = ring.Count });

            return new UpdateCompositionResult(
                UpdateCompositionStatus.Composed,
                "The authenticated update pipeline is composed.",
                manifestService,
                orchestrator,
                ownedResources);
        }
        catch (Exception error) when (
            error is LauncherException or UriFormatException or ArgumentException
            or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            coordinator?.Dispose();
            ownedResources?.Dispose();

            logger?.Log(LogLevel.Error, "The authenticated update stack could not be composed; updates stay disabled.", error);

            return FailedClosed(options, "The update stack could not be composed; updates stay disabled.");
        }
    }

    /// <summary>
    /// Validates the manifest endpoint and the NORMALIZED host allowlist. The endpoint URI must
    /// be an absolute HTTPS URI without user info or fragment and its host must be in the
    /// allowlist — otherwise the process falls back to <see cref="StubUpdateService"/> with no
    /// update HTTP handler instantiated. The same hosts bound the download layer.
    /// </summary>
    private static bool TryValidateEndpoint(
        LauncherOptions options,
        out Uri? manifestUri,
        out IReadOnlyList<string> hosts,
        out string error)
    {
        manifestUri = null;
        hosts = Array.Empty<string>();

        if (string.IsNullOrWhiteSpace(options.ManifestUri)
            || !Uri.TryCreate(options.ManifestUri, UriKind.Absolute, out Uri? candidate)
            || candidate.Scheme != Uri.UriSchemeHttps
            || !candidate.IsDefaultPort
            || !string.IsNullOrEmpty(candidate.UserInfo)
            || candidate.Fragment.Length > 0)
        {
            error = "The manifest endpoint is not a valid credential-free HTTPS URI.";
            return false;
        }

        try
        {
            hosts = ManifestUriPolicy.NormalizeHosts(options.ManifestTrustedHosts);
        }
        catch (LauncherException configurationError)
        {
            error = configurationError.Message;
            return false;
        }

        if (hosts.Count == 0)
        {
            error = "The manifest host allowlist is empty; authenticated updates stay disabled.";
            return false;
        }

        if (!hosts.Contains(candidate.Host, StringComparer.OrdinalIgnoreCase))
        {
            error = "The manifest host is not present in the allowlist; authenticated updates stay disabled.";
            return false;
        }

        manifestUri = candidate;
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Validates the operator-supplied download namespace. The base must be a credential-free
    /// HTTPS URI with an allowed host and a directory in which relative package names resolve by
    /// plain concatenation; a missing trailing slash is added so relative resolution cannot
    /// silently drop the last path segment.
    /// </summary>
    private static Uri ValidateDownloadBaseUri(Uri baseUri, IReadOnlyList<string> hosts)
    {
        ManifestUriPolicy.EnsureAllowed(baseUri, hosts, "baseUri");

        if (baseUri.Query.Length > 0 || baseUri.Fragment.Length > 0)
        {
            throw new LauncherException(LauncherErrorCode.ConfigurationInvalid, "The download base URI must not contain a query or fragment.");
        }

        string absolute = baseUri.AbsoluteUri;
        return absolute.EndsWith("/", StringComparison.Ordinal)
            ? baseUri
            : new Uri(absolute + "/", UriKind.Absolute);
    }

    private static UpdateCompositionResult Disabled(LauncherOptions options, string message, ILauncherLogger? logger = null)
    {
        if (logger is not null)
        {
            logger.Log(LogLevel.Warning, message);
        }

        return new UpdateCompositionResult(
            UpdateCompositionStatus.Disabled,
            message,
            new StubUpdateService(options),
            null,
            null);
    }

    private static UpdateCompositionResult FailedClosed(LauncherOptions options, string message)
    {
        return new UpdateCompositionResult(
            UpdateCompositionStatus.FailedClosed,
            message,
            new StubUpdateService(options),
            null,
            null);
    }
}
