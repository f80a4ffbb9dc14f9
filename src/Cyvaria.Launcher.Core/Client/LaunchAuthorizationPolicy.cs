/*
 * Decides whether the client may be launched and keeps launches and update work from overlapping.
 * LaunchAuthorizationPolicy combines configuration flags, an optional update state and a
 * per-renderer executable check into a LaunchAuthorizationResult, and gets its lease from an
 * IClientOperationCoordinator. ClientOperationCoordinator guards both launches and updates with
 * one semaphore of count one, so no two lease holders overlap. BasicClientIntegrityVerifier only
 * checks that the executable exists and is non-empty.
 */
using Cyvaria.Launcher.Core.Configuration;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.IO;

namespace Cyvaria.Launcher.Core.Client;

/// <summary>
/// Denials carry the error code and message that ClientProcessLauncher rethrows as a
/// LauncherException; Allow uses LauncherErrorCode.None and an empty reason.
/// </summary>
public readonly record struct LaunchAuthorizationResult(
    bool IsAllowed,
    LauncherErrorCode ErrorCode,
    string Reason)
{
    public static LaunchAuthorizationResult Allow() =>
        new(true, LauncherErrorCode.None, string.Empty);

    public static LaunchAuthorizationResult Deny(LauncherErrorCode errorCode, string reason) =>
        new(false, errorCode, reason);
}

public interface ILaunchAuthorizationPolicy
{
    bool TryAcquireLaunch(out IDisposable? lease);
    LaunchAuthorizationResult Evaluate(ClientLaunchRequest? request = null);
}

public interface IClientOperationCoordinator
{
    bool TryAcquireLaunch(out IDisposable lease);
    Task<IDisposable> AcquireUpdateAsync(CancellationToken cancellationToken = default);
}

public interface IClientIntegrityVerifier
{
    LaunchAuthorizationResult Verify(string executablePath, string relativePath);
}

public sealed class BasicClientIntegrityVerifier : IClientIntegrityVerifier
{
    public LaunchAuthorizationResult Verify(string executablePath, string relativePath)
    {
        try
        {
            // The relative path is not used. A pass means the file exists and has at least one
            // byte, and access errors while reading its metadata become a denial instead of an
            // exception.
            FileInfo executable = new(executablePath);
            return executable.Exists && executable.Length > 0
                ? LaunchAuthorizationResult.Allow()
                : LaunchAuthorizationResult.Deny(
                    LauncherErrorCode.IntegrityFailure,
                    "The CYVARIA client executable is empty or unavailable.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return LaunchAuthorizationResult.Deny(
                LauncherErrorCode.IntegrityFailure,
                "The CYVARIA client executable could not be verified.");
        }
    }
}

public sealed class ClientOperationCoordinator : IClientOperationCoordinator, IDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public bool TryAcquireLaunch(out IDisposable lease)
    {
        // Wait(0) tests the gate without blocking, so a launch fails at once while another launch
        // or an update holds it.
        if (!_gate.Wait(0))
        {
            // A no-op lease still fills the out parameter, so callers can dispose it without
            // checking the result.
            lease = NoOpLease.Instance;
            return false;
        }

        lease = new GateLease(_gate);
        return true;
    }

    public async Task<IDisposable> AcquireUpdateAsync(CancellationToken cancellationToken = default)
    {
        // Updates wait for the gate until it is free; cancelling the token ends the wait with an
        // OperationCanceledException.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new GateLease(_gate);
    }

    public void Dispose()
    {
        _gate.Dispose();
    }

    private sealed class GateLease : IDisposable
    {
        private SemaphoreSlim? _gate;

        public GateLease(SemaphoreSlim gate)
        {
            _gate = gate;
        }

        public void Dispose()
        {
            // Interlocked.Exchange clears the field as it reads it, so only the first Dispose
            // releases the semaphore, even across threads. A second release would push the count
            // past its maximum of one and throw.
            Interlocked.Exchange(ref _gate, null)?.Release();
        }
    }

    private sealed class NoOpLease : IDisposable
    {
        public static NoOpLease Instance { get; } = new();
        public void Dispose()
        {
        }
    }
}

public sealed class LaunchAuthorizationPolicy : ILaunchAuthorizationPolicy
{
    private readonly LauncherOptions _options;
    private readonly IAppPaths _paths;
    private readonly IClientExecutableResolver _resolver;
    private readonly IClientIntegrityVerifier _integrityVerifier;
    private readonly IClientOperationCoordinator _coordinator;
    private readonly IUpdateLaunchState? _updateState;

    public LaunchAuthorizationPolicy(
        LauncherOptions options,
        IAppPaths paths,
        IClientExecutableResolver resolver,
        IClientIntegrityVerifier integrityVerifier,
        IClientOperationCoordinator coordinator,
        IUpdateLaunchState? updateState = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        _integrityVerifier = integrityVerifier ?? throw new ArgumentNullException(nameof(integrityVerifier));
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _updateState = updateState;
    }

    public bool TryAcquireLaunch(out IDisposable? lease)
    {
        return _coordinator.TryAcquireLaunch(out lease);
    }

    public LaunchAuthorizationResult Evaluate(ClientLaunchRequest? request = null)
    {
        // Checks run in a fixed order and the first failure wins, so a disabled launch is reported
        // before any update or file problem.
        if (!_options.EnableClientLaunch)
        {
            return LaunchAuthorizationResult.Deny(
                LauncherErrorCode.ClientLaunchDisabled,
                "Client launch is disabled in configuration.");
        }

        // With updates off, launch is allowed only in homologation mode on the local channel.
        // Example: EnableUpdates false, EnableHomologationClientLaunch true and Channel "LOCAL"
        // passes, while any other channel is denied.
        if (!_options.EnableUpdates
            && (!_options.EnableHomologationClientLaunch
                || !string.Equals(_options.Channel, "local", StringComparison.OrdinalIgnoreCase)))
        {
            return LaunchAuthorizationResult.Deny(
                LauncherErrorCode.ConfigurationInvalid,
                "Client launch is not authorized by the homologation configuration.");
        }

        // With updates on, an update state is required, and the default policy built by
        // ClientProcessLauncher has none, so that policy always denies here.
        if (_options.EnableUpdates && _updateState is null)
        {
            return LaunchAuthorizationResult.Deny(
                LauncherErrorCode.ConfigurationInvalid,
                "Client launch requires the configured update policy.");
        }

        // An operation in progress, a pending recovery, and a failed or pending mandatory update
        // each block launch, checked in that order.
        if (_updateState is not null)
        {
            if (_updateState.IsOperationInProgress)
            {
                return LaunchAuthorizationResult.Deny(
                    LauncherErrorCode.UpdateTransactionBusy,
                    "An update operation is in progress.");
            }

            if (_updateState.HasPendingRecovery)
            {
                return LaunchAuthorizationResult.Deny(
                    LauncherErrorCode.UpdateRequired,
                    "An interrupted update must be recovered before launching.");
            }

            if (_updateState.HasFailedMandatoryUpdate || _updateState.IsMandatoryUpdatePending)
            {
                return LaunchAuthorizationResult.Deny(
                    LauncherErrorCode.UpdateRequired,
                    "A mandatory update must be completed before launching.");
            }
        }

        // A null request asks whether any configured renderer could start; a non-null request
        // checks only its own renderer.
        return request is null
            ? EvaluateAnyConfiguredExecutable()
            : EvaluateExecutable(request.Renderer);
    }

    private LaunchAuthorizationResult EvaluateAnyConfiguredExecutable()
    {
        LaunchAuthorizationResult preferred = EvaluateExecutable(_options.Client.PreferredRenderer);
        if (preferred.IsAllowed)
        {
            return preferred;
        }

        // If the preferred renderer fails, the other one is tried. When both fail, the fallback's
        // denial is returned and the preferred one's reason is dropped.
        ClientRenderer fallback = _options.Client.PreferredRenderer == ClientRenderer.DirectX
            ? ClientRenderer.OpenGl
            : ClientRenderer.DirectX;

        return EvaluateExecutable(fallback);
    }

    private LaunchAuthorizationResult EvaluateExecutable(ClientRenderer renderer)
    {
        try
        {
            string executablePath = _resolver.Resolve(_paths.ClientRoot, renderer);
            string relativePath = _resolver.GetConfiguredFileName(renderer);
            return _integrityVerifier.Verify(executablePath, relativePath);
        }
        catch (LauncherException exception)
        {
            // Resolver failures such as a missing file or a rejected path become denials with the
            // same code and message; exceptions of other types are not caught here.
            return LaunchAuthorizationResult.Deny(exception.Code, exception.Message);
        }
    }
}
