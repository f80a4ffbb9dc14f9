/*
 * Decides once, in Create, whether launcher self-update can run, then serves three jobs on that
 * decision: checking for a newer signed launcher release, confirming that a freshly updated
 * launcher started, and handing off to the updater process. Create runs its gates in a fixed order
 * (configuration, distribution channel, manifest URI, launcher executable, updater files, trust
 * anchor, URI policy) and the first failing gate yields an instance whose coordinator is null and
 * whose Status holds the reason. A null coordinator is the disabled state: CheckAsync then returns
 * null and StartHandoff throws. Dispose releases the coordinator, so the instance owns it.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Cyvaria.Launcher.Core.Configuration;
using Cyvaria.Launcher.Core.Diagnostics;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.Time;
using Cyvaria.Launcher.Update;
using Cyvaria.Launcher.Update.Manifests;
using Cyvaria.Launcher.Update.Transport;

namespace Cyvaria.Launcher.Auxiliary.SelfUpdate;

public sealed class LauncherSelfUpdateIntegration : IDisposable
{
    private readonly LauncherSelfUpdatePaths _paths;
    private readonly LauncherOptions _options;
    private readonly ManifestUpdateCoordinator? _coordinator;
    private readonly IUpdaterProcessStarter _starter;
    private readonly IClock _clock;
    private readonly ILauncherLogger? _logger;

    private LauncherSelfUpdateIntegration(
        LauncherSelfUpdatePaths paths,
        LauncherOptions options,
        ManifestUpdateCoordinator? coordinator,
        string status,
        IUpdaterProcessStarter starter,
        IClock clock,
        ILauncherLogger? logger)
    {
        _paths = paths;
        _options = options;
        _coordinator = coordinator;
        // Holds either the reason from the first failed gate in Create or the message that
        // self-update is available.
        Status = status;
        _starter = starter;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// True only for an instance built after every gate in Create passed.
    /// </summary>
    public bool IsEnabled => _coordinator is not null;
    public string Status { get; }

    public static LauncherSelfUpdateIntegration Create(
        LauncherOptions options,
        string installRoot,
        ILauncherLogger? logger = null,
        RootTrustAnchor? anchorOverride = null,
        IManifestTransport? transportOverride = null,
        IUpdaterProcessStarter? starter = null,
        IClock? clock = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        var paths = LauncherSelfUpdatePaths.For(installRoot);
        IClock effectiveClock = clock ?? SystemClock.Instance;
        var effectiveStarter = starter ?? new SystemUpdaterProcessStarter();
        // The disabled instances share the same paths, starter and clock, so ConfirmStartup still
        // works when checking for updates is off.
        LauncherSelfUpdateIntegration Disabled(string reason) =>
            new(paths, options, null, reason, effectiveStarter, effectiveClock, logger);

        if (!options.EnableUpdates)
        {
            return Disabled("Launcher self-update is disabled by configuration.");
        }

        if (!ManifestChannels.IsDistribution(options.Channel))
        {
            return Disabled("Launcher self-update requires the staging or production channel.");
        }

        if (string.IsNullOrWhiteSpace(options.LauncherManifestUri))
        {
            return Disabled("No launcher manifest URI is configured.");
        }

        // Running from anywhere other than the given install root disables self-update, because
        // the executable is looked for only at that root.
        if (!File.Exists(paths.LauncherExecutable))
        {
            return Disabled("The launcher is not running from its installation root.");
        }

        // Every listed updater file must exist; the first one missing disables self-update.
        foreach (var file in LauncherSelfUpdatePaths.UpdaterRuntimeFiles)
        {
            if (!File.Exists(Path.Combine(paths.InstallRoot, file)))
            {
                return Disabled("The launcher updater is not installed.");
            }
        }

        var anchor = anchorOverride ?? RootTrustAnchor.LoadEmbedded();
        if (!anchor.IsConfigured)
        {
            return Disabled("No embedded root trust key is configured.");
        }

        try
        {
            // Hosts are normalized and the manifest URI is checked against them before any trust
            // state or transport is built, so a disallowed URI never reaches the network.
            var trustedHosts = ManifestUriPolicy.NormalizeHosts(options.ManifestTrustedHosts);
            var manifestUri = new Uri(options.LauncherManifestUri!, UriKind.Absolute);
            ManifestUriPolicy.EnsureAllowed(manifestUri, trustedHosts, nameof(options.LauncherManifestUri));

            var trust = new TrustManager(
                anchor,
                new JsonTrustStateStore(Path.Combine(paths.StateRoot, "trust-state.json")),
                effectiveClock,
                logger);
            // A supplied transport is used as is, and the timeout, attempt, redirect and size
            // limits from options apply only to the HTTP transport built here.
            IManifestTransport transport = transportOverride ?? new HttpManifestTransport(new ManifestTransportOptions
            {
                ManifestUri = manifestUri,
                AllowedHosts = trustedHosts,
                Timeout = TimeSpan.FromSeconds(options.ManifestTimeoutSeconds),
                MaxAttempts = options.ManifestMaxAttempts,
                MaxRedirects = options.ManifestMaxRedirects,
                MaxResponseBytes = options.ManifestMaxResponseBytes
            });
            var coordinator = new ManifestUpdateCoordinator(
                transport,
                new SignedManifestVerifier(trust.CreateEffectiveKeyRing()),
                trust,
                logger);

            return new LauncherSelfUpdateIntegration(
                paths,
                options,
                coordinator,
                "Launcher self-update is available.",
                effectiveStarter,
                effectiveClock,
                logger);
        }
        catch (Exception exception) when (exception is LauncherException or UriFormatException)
        {
            // Only LauncherException and UriFormatException become a disabled instance; any other
            // exception escapes Create.
            return Disabled("Launcher self-update failed closed: " + exception.Message);
        }
    }

    /// <summary>
    /// Returns true only when a pending confirmation exists, its version equals the running
    /// launcher version by ordinal comparison, and any restart request id in args matches the
    /// pending one; it then writes a health marker holding the current UTC time in round-trip
    /// format. With no restart argument in args the pending record alone is enough. IO, access,
    /// JSON and LauncherException failures are logged and give false.
    /// </summary>
    public bool ConfirmStartup(IReadOnlyList<string> args)
    {
        try
        {
            if (!File.Exists(_paths.PendingConfirmationFile))
            {
                return false;
            }

            var pending = PostUpdateRollback.LoadPending(_paths);
            if (pending is null
                || !string.Equals(pending.Version, _options.LauncherVersion, StringComparison.Ordinal))
            {
                return false;
            }

            var observedRequestId = TryGetRequestId(args);
            if (observedRequestId is not null
                && !string.Equals(observedRequestId, pending.RequestId, StringComparison.Ordinal))
            {
                // A restart for a different request is not this release's first start.
                return false;
            }

            // The marker name comes from the pending record's request id, not from args, so both
            // sides agree on one file.
            var marker = _paths.HealthMarkerFor(pending.RequestId);
            Directory.CreateDirectory(_paths.HealthRoot);
            File.WriteAllText(marker, _clock.UtcNow.ToString("O") + Environment.NewLine);
            return true;
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or LauncherException
            or JsonException)
        {
            _logger?.Log(LogLevel.Error, "The launcher could not confirm a healthy start.", exception);
            return false;
        }
    }

    public async Task<AuthenticatedManifest?> CheckAsync(CancellationToken cancellationToken = default)
    {
        if (_coordinator is null)
        {
            return null;
        }

        // The running version is the floor an offer must exceed and the starting value for the
        // highest known version.
        var current = ManifestVersion.Parse(_options.LauncherVersion);
        ManifestVersion? highest = current;
        var installed = new JsonInstalledStateStore(_paths.InstalledStateFile).Load();
        // HighestVersion is preferred over Version, and it only ever raises the bound: with
        // current 1.2.0 and a recorded 1.3.0, highest becomes 1.3.0; a recorded 1.1.0 leaves it at
        // 1.2.0.
        if (installed is not null
            && ManifestVersion.TryParse(installed.HighestVersion ?? installed.Version, out var installedHighest)
            && installedHighest > current)
        {
            // A recorded rollback must not return to the rejected release.
            highest = installedHighest;
        }

        // Unsigned local manifests are refused here and the manifest must name the launcher
        // component on the configured channel.
        var result = await _coordinator.ResolveAsync(
                new ManifestVerificationContext(
                    _options.Channel,
                    current,
                    highest,
                    _clock.UtcNow,
                    AllowUnsignedLocalManifest: false,
                    ExpectedComponent: "launcher"),
                cancellationToken)
            .ConfigureAwait(false);

        if (!result.Succeeded || result.Manifest is null)
        {
            _logger?.Log(LogLevel.Warning, "No launcher update applied: " + result.Message);
            return null;
        }

        var manifest = result.Manifest;
        // A verified manifest is still dropped when its version cannot be parsed, is not strictly
        // newer (current 2.0.0 offered 2.0.0 gives null), or its release id is quarantined.
        if (!ManifestVersion.TryParse(manifest.Manifest.Version, out var offered)
            || offered <= current
            || PostUpdateRollback.IsQuarantined(_paths, manifest.Manifest.ReleaseId))
        {
            return null;
        }

        return manifest;
    }

    /// <summary>
    /// Throws UpdateDisabled on a disabled instance instead of returning a result.
    /// </summary>
    public SelfUpdateHandoffResult StartHandoff(AuthenticatedManifest manifest)
    {
        if (_coordinator is null)
        {
            throw new LauncherException(LauncherErrorCode.UpdateDisabled, "Launcher self-update is disabled.");
        }

        // The current process id and its start time, converted to UTC with a zero offset, are
        // passed to the handoff together.
        using var current = Process.GetCurrentProcess();
        var handoff = new SelfUpdateHandoff(_paths, _starter, _clock);
        return handoff.Start(
            manifest,
            current.Id,
            new DateTimeOffset(current.StartTime.ToUniversalTime(), TimeSpan.Zero),
            true);
    }

    public void Dispose() => _coordinator?.Dispose();

    /// <summary>
    /// Returns the value after the first restart argument; the loop stops one short of the end, so
    /// a trailing flag with no value gives null. For ["-x", restart flag, "abc"] the result is
    /// "abc".
    /// </summary>
    private static string? TryGetRequestId(IReadOnlyList<string> args)
    {
        for (var index = 0; index + 1 < args.Count; index++)
        {
            if (string.Equals(args[index], LauncherSelfUpdateService.RestartArgument, StringComparison.Ordinal))
            {
                return args[index + 1];
            }
        }

        return null;
    }
}
