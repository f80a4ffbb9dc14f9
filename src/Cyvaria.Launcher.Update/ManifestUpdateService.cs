/*
 * Implements the update check. It stops early when updates are disabled or the launcher version
 * does not parse, loads the installed state, builds a verification context, and resolves the
 * manifest through the coordinator. After that it converts the manifest for callers and asks the
 * planner to compare it with the installed files. Expected failures become Failed results carrying
 * a message; only LauncherException is caught from the state store and the planner. Disposing the
 * service disposes the coordinator.
 */
using Cyvaria.Launcher.Core.Configuration;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.Time;
using Cyvaria.Launcher.Update.Manifests;

namespace Cyvaria.Launcher.Update;

/// <summary>
/// Checks for updates using the authenticated metadata path and the existing update planner.
/// </summary>
/// <remarks>
/// <see cref="CheckForUpdatesAsync"/> always begins with the complete signed-manifest
/// pipeline: authenticated fetch, manifest authentication and trust-state validation.
/// The manifest is converted to the legacy <see cref="UpdateManifest"/> contract only
/// after that pipeline succeeds, and is then planned against the installed state.
/// </remarks>
public sealed class ManifestUpdateService : IUpdateService, IDisposable
{
    private readonly LauncherOptions _options;
    private readonly ManifestUpdateCoordinator _coordinator;
    private readonly IInstalledStateStore _stateStore;
    private readonly IClock _clock;
    private readonly string _clientRoot;
    private readonly UpdatePlanner _planner;

    public ManifestUpdateService(
        LauncherOptions options,
        ManifestUpdateCoordinator coordinator,
        IInstalledStateStore stateStore,
        IClock clock,
        string clientRoot,
        UpdatePlanner? planner = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));

        // A blank or whitespace-only root is rejected here, before the planner receives it.
        if (string.IsNullOrWhiteSpace(clientRoot))
        {
            throw new ArgumentException(
                "A client root directory is required.",
                nameof(clientRoot));
        }

        _clientRoot = clientRoot;
        _planner = planner ?? new UpdatePlanner();
    }

    public async Task<UpdateCheckResult> CheckForUpdatesAsync(
        CancellationToken cancellationToken = default)
    {
        if (!_options.EnableUpdates)
        {
            return new UpdateCheckResult(
                UpdateCheckStatus.Disabled,
                "Updates are not enabled in this build.");
        }

        // A malformed launcher version fails the check before any state load or network request.
        if (!ManifestVersion.TryParse(_options.LauncherVersion, out var launcherVersion))
        {
            return new UpdateCheckResult(
                UpdateCheckStatus.Failed,
                "The launcher version is not a valid semantic version.");
        }

        InstalledState? installed;

        try
        {
            installed = _stateStore.Load();
        }
        catch (LauncherException exception)
        {
            return new UpdateCheckResult(UpdateCheckStatus.Failed, exception.Message);
        }

        // Stays null when nothing is installed or the stored version does not parse, and is passed
        // into the context as the previous version.
        ManifestVersion? previousVersion = null;

        if (installed is not null
            && ManifestVersion.TryParse(installed.Version, out var parsedPreviousVersion))
        {
            previousVersion = parsedPreviousVersion;
        }

        // The clock is read once here, so every time check during resolution uses the same
        // instant. The expected component is fixed to "client".
        var context = new ManifestVerificationContext(
            _options.Channel,
            launcherVersion,
            previousVersion,
            _clock.UtcNow,
            AllowUnsignedLocalManifest: _options.AllowUnsignedLocalManifest,
            ExpectedComponent: "client");

        var resolution = await _coordinator
            .ResolveAsync(context, cancellationToken)
            .ConfigureAwait(false);

        if (!resolution.Succeeded)
        {
            return new UpdateCheckResult(
                UpdateCheckStatus.Failed,
                resolution.Message);
        }

        // The converted manifest is only returned to callers; the planner works from the
        // authenticated manifest.
        var manifest = SignedManifestAdapter
            .ToUpdateManifest(resolution.Manifest!.Manifest);

        try
        {
            var plan = _planner.CreatePlan(
                resolution.Manifest,
                installed,
                _clientRoot);

            // A plan with 0 files to write gives UpToDate, and a plan with 3 gives
            // UpdateAvailable. Both results carry the converted manifest and the plan.
            return plan.FilesToWrite == 0
                ? new UpdateCheckResult(
                    UpdateCheckStatus.UpToDate,
                    "The client is up to date.",
                    manifest,
                    plan)
                : new UpdateCheckResult(
                    UpdateCheckStatus.UpdateAvailable,
                    "An update is available.",
                    manifest,
                    plan);
        }
        catch (LauncherException exception)
        {
            return new UpdateCheckResult(
                UpdateCheckStatus.Failed,
                exception.Message);
        }
    }

    public void Dispose()
    {
        _coordinator.Dispose();
    }
}
