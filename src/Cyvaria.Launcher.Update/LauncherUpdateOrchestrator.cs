/*
 * Runs the check, apply and recover operations for launcher updates. Each public operation first
 * tries a one-slot semaphore without waiting, so a second concurrent call gets a busy result
 * instead of queuing. A check can first recover a pending transaction. It then resolves and plans
 * a manifest, and when files need writing it stores one plan token holding the manifest, plan,
 * trust fingerprint, client root and issue time. Apply accepts only that exact stored token
 * instance and revalidates it. It then passes the manifest to the transaction manager with a guard
 * that revalidates again before commit and an observer that maps transaction phases to
 * orchestration states. All state changes go through Publish, which records the current state and
 * raises the events.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Cyvaria.Launcher.Core.Diagnostics;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.Time;
using Cyvaria.Launcher.Update.Manifests;

namespace Cyvaria.Launcher.Update;

/// <summary>
/// Update state machine. It owns no file mutation logic itself: validation,
/// trust, downloads, transactional apply, rollback, and crash recovery are
/// delegated to their dedicated layers while this type enforces the operation
/// lifecycle, a non-reentrant gate, immutable plan identity, and events.
/// </summary>
public sealed class LauncherUpdateOrchestrator : IUpdateOrchestrator
{
    /// <summary>
    /// Shared by check, apply and recover. A zero-timeout wait means only one of them runs at a
    /// time, and each releases it in its finally block.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards only _state. Publish reads and swaps the state under this lock but raises events
    /// after leaving it.
    /// </summary>
    private readonly object _stateGate = new();
    private readonly ManifestUpdateCoordinator _coordinator;
    private readonly UpdateTransactionManager _manager;
    private readonly TrustManager? _trust;
    private readonly IClock _clock;
    private readonly UpdateOrchestrationOptions _options;
    private readonly ILauncherLogger? _logger;
    private UpdateOrchestrationState _state;
    /// <summary>
    /// The only token ApplyAsync accepts, compared by reference. Reads and writes go through
    /// Volatile so callers on other threads see the latest token.
    /// </summary>
    private UpdatePlanToken? _token;
    /// <summary>
    /// Incremented with Interlocked for each issued token, so later checks produce higher sequence
    /// numbers.
    /// </summary>
    private long _sequence;

    /// <summary>Creates the orchestrator with explicit trust, policy, and time sources.</summary>
    public LauncherUpdateOrchestrator(
        ManifestUpdateCoordinator coordinator,
        UpdateTransactionManager transactionManager,
        TrustManager? trustManager = null,
        IClock? clock = null,
        UpdateOrchestrationOptions? options = null,
        ILauncherLogger? logger = null)
    {
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _manager = transactionManager ?? throw new ArgumentNullException(nameof(transactionManager));
        _trust = trustManager;
        _clock = clock ?? SystemClock.Instance;
        _options = options ?? new UpdateOrchestrationOptions();
        _logger = logger;
        // A zero or negative plan lifetime fails construction with ArgumentException.
        if (_options.PlanMaxAge <= TimeSpan.Zero)
        {
            throw new ArgumentException("The plan lifetime must be positive.", nameof(options));
        }

        // Protected roots are checked against the layout here and again at the end of every
        // RevalidateForApply call.
        UpdateIsolationPolicy.ValidateProtectedPaths(_manager.Layout, _options.ProtectedRoots);
    }

    /// <summary>Raised for every state transition.</summary>
    public event EventHandler<UpdateStateChangedEventArgs>? StateChanged;

    /// <summary>Raised for every progress update.</summary>
    public event EventHandler<UpdateProgressEventArgs>? ProgressChanged;

    /// <summary>Raised when an update or recovery attempt terminates unsuccessfully.</summary>
    public event EventHandler<UpdateFailedEventArgs>? Failed;

    /// <summary>Raised when an update or recovery attempt terminates successfully.</summary>
    public event EventHandler<UpdateCompletedEventArgs>? Completed;

    /// <inheritdoc />
    public UpdateOrchestrationState CurrentState
    {
        get
        {
            lock (_stateGate)
            {
                return _state;
            }
        }
    }

    /// <inheritdoc />
    public UpdatePlanToken? CurrentToken => Volatile.Read(ref _token);

    /// <inheritdoc />
    public bool HasPendingRecovery => _manager.HasPendingTransaction;

    /// <inheritdoc />
    public async Task<UpdateOrchestrationResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        // A zero timeout returns false at once when the gate is held. This wait sits outside the
        // try, so a cancellation thrown here reaches the caller instead of becoming a Failed
        // result.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            // Busy publishes nothing, so the running operation's state and events are left
            // untouched.
            return Busy("Another update operation is already in progress.");
        }

        try
        {
            // Clearing first makes any token from an earlier check stale as soon as a new check
            // starts, even if this check then fails.
            Volatile.Write(ref _token, null);
            // Recovery runs only when the option is set and a transaction is pending. A failed
            // recovery ends the check, and a None error code is replaced by UpdateRollbackFailed
            // so the failure always carries a code.
            if (_options.RecoverBeforeCheck && _manager.HasPendingTransaction)
            {
                Publish(new UpdateProgress(UpdateOrchestrationState.Recovering, "Recovering an interrupted update before checking."));
                var pendingRecovery = await _manager.RecoverAsync(cancellationToken).ConfigureAwait(false);
                if (pendingRecovery.Status == UpdateRecoveryStatus.Failed)
                {
                    return Fail(
                        pendingRecovery.ErrorCode == LauncherErrorCode.None
                            ? LauncherErrorCode.UpdateRollbackFailed
                            : pendingRecovery.ErrorCode,
                        pendingRecovery.Message,
                        recovery: pendingRecovery);
                }
            }

            Publish(new UpdateProgress(UpdateOrchestrationState.Checking, "Checking for updates."));
            ManifestVerificationContext context;
            // BuildVerificationContext throws LauncherException for unparsable versions, which is
            // turned into a Failed result here.
            try
            {
                context = BuildVerificationContext();
            }
            catch (LauncherException exception)
            {
                return Fail(exception.Code, exception.Message);
            }

            var resolution = await _coordinator.ResolveAsync(context, cancellationToken).ConfigureAwait(false);
            if (!resolution.Succeeded)
            {
                return Fail(resolution.ErrorCode, resolution.Message);
            }

            // A succeeded resolution is taken to carry a manifest.
            var manifest = resolution.Manifest!;
            UpdatePlan plan;
            try
            {
                plan = await _manager.PlanAsync(manifest, cancellationToken).ConfigureAwait(false);
            }
            catch (LauncherException exception)
            {
                return Fail(exception.Code, exception.Message);
            }

            // With nothing to write, no token is issued, and the check reports Completed with the
            // plan but no token.
            if (plan.FilesToWrite == 0)
            {
                Volatile.Write(ref _token, null);
                var current = new UpdateProgress(
                    UpdateOrchestrationState.Completed,
                    "The client is up to date.",
                    manifest.Manifest.Version);
                Publish(current);
                return new UpdateOrchestrationResult(
                    UpdateOrchestrationState.Completed,
                    current.Message,
                    Plan: plan);
            }

            // The trust fingerprint is captured at planning so RevalidateForApply can detect later
            // trust changes. Without a trust manager the snapshot is UpdateTrustSnapshot.Empty.
            var trust = _trust?.CaptureSnapshot() ?? UpdateTrustSnapshot.Empty;
            var token = new UpdatePlanToken(
                Interlocked.Increment(ref _sequence),
                manifest,
                plan,
                trust,
                _manager.Layout.ClientRoot,
                _clock.UtcNow,
                _options.PlanMaxAge);
            // The token is stored before Publish, so event handlers reading CurrentToken already
            // see it.
            Volatile.Write(ref _token, token);
            var available = new UpdateProgress(
                UpdateOrchestrationState.UpdateAvailable,
                "An update is available.",
                manifest.Manifest.Version,
                CompletedFiles: 0,
                TotalFiles: plan.FilesToWrite,
                CompletedBytes: 0,
                TotalBytes: plan.BytesToWrite);
            Publish(available);
            _logger?.Log(
                LogLevel.Information,
                "An authenticated update is available.",
                properties: new Dictionary<string, object?>
                {
                    ["version"] = manifest.Manifest.Version,
                    ["releaseId"] = manifest.Manifest.ReleaseId,
                    ["filesToWrite"] = plan.FilesToWrite,
                });
            return new UpdateOrchestrationResult(
                UpdateOrchestrationState.UpdateAvailable,
                available.Message,
                token,
                plan);
        }
        catch (OperationCanceledException)
        {
            return Fail(LauncherErrorCode.Cancelled, "The update check was cancelled.");
        }
        catch (LauncherException exception)
        {
            return Fail(exception.Code, exception.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task<UpdateOrchestrationResult> ApplyAsync(UpdatePlanToken token, CancellationToken cancellationToken = default)
    {
        // A null token is rejected without taking the gate and without publishing, so the state
        // does not change.
        if (token is null)
        {
            return Rejected(LauncherErrorCode.UpdatePlanStale, "The update plan is no longer valid. Check for updates again.");
        }

        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return Busy("Another update operation is already in progress.");
        }

        try
        {
            // Validation runs while holding the gate, so no check can replace the token between
            // validation and the start of apply.
            var validation = ValidateToken(token);
            if (validation is not null)
            {
                return validation;
            }

            Publish(new UpdateProgress(
                UpdateOrchestrationState.Downloading,
                "Starting the update.",
                token.Version,
                TotalFiles: token.Plan.FilesToWrite,
                TotalBytes: token.Plan.BytesToWrite));

            var observer = new OrchestrationObserver(this, token);
            var guard = new PlanGuard(this, token);
            // Passing plan: null leaves planning to the manager. The token's plan supplies only
            // the totals published here and serves as the fallback for counts below. The guard's
            // revalidation runs a second time just before commit.
            var result = await _manager.ApplyAsync(token.Manifest, plan: null, cancellationToken, guard, observer).ConfigureAwait(false);
            if (result.Succeeded)
            {
                // The token is cleared only on success, so a token that has been applied can't be
                // applied again.
                Volatile.Write(ref _token, null);
                // File counts prefer the manager's result plan. Byte counts always come from the
                // token's plan.
                var completed = new UpdateProgress(
                    UpdateOrchestrationState.Completed,
                    result.Message,
                    token.Version,
                    TransactionId: result.TransactionId,
                    CompletedFiles: result.Plan?.FilesToWrite ?? token.Plan.FilesToWrite,
                    TotalFiles: result.Plan?.FilesToWrite ?? token.Plan.FilesToWrite,
                    CompletedBytes: token.Plan.BytesToWrite,
                    TotalBytes: token.Plan.BytesToWrite);
                Publish(completed, applyResult: result);
                return new UpdateOrchestrationResult(
                    UpdateOrchestrationState.Completed,
                    result.Message,
                    Apply: result,
                    Plan: result.Plan,
                    ErrorCode: result.ErrorCode);
            }

            // A failure reporting None is given UpdateCommitFailed. The token is left in place, so
            // the same token can be retried while it still passes revalidation.
            return Fail(
                result.ErrorCode == LauncherErrorCode.None ? LauncherErrorCode.UpdateCommitFailed : result.ErrorCode,
                result.Message,
                token,
                result);
        }
        catch (OperationCanceledException)
        {
            return Fail(LauncherErrorCode.Cancelled, "The update was cancelled.", token);
        }
        catch (LauncherException exception)
        {
            return Fail(exception.Code, exception.Message, token);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task<UpdateOrchestrationResult> RecoverAsync(CancellationToken cancellationToken = default)
    {
        // Recovery shares the gate with check and apply, so it cannot overlap either one.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return Busy("Another update operation is already in progress.");
        }

        try
        {
            Publish(new UpdateProgress(UpdateOrchestrationState.Recovering, "Recovering an interrupted update."));
            var recovery = await _manager.RecoverAsync(cancellationToken).ConfigureAwait(false);
            if (recovery.Status == UpdateRecoveryStatus.Failed)
            {
                // As in the check path, a recovery failure with a None code is given
                // UpdateRollbackFailed.
                return Fail(
                    recovery.ErrorCode == LauncherErrorCode.None ? LauncherErrorCode.UpdateRollbackFailed : recovery.ErrorCode,
                    recovery.Message,
                    recovery: recovery);
            }

            // A successful recovery drops any outstanding token, so a new check is needed before
            // the next apply.
            Volatile.Write(ref _token, null);
            var completed = new UpdateProgress(UpdateOrchestrationState.Completed, recovery.Message, TransactionId: recovery.TransactionId);
            Publish(completed, recoveryResult: recovery);
            return new UpdateOrchestrationResult(
                UpdateOrchestrationState.Completed,
                recovery.Message,
                Recovery: recovery,
                ErrorCode: recovery.ErrorCode);
        }
        catch (OperationCanceledException)
        {
            return Fail(LauncherErrorCode.Cancelled, "Recovery was cancelled.");
        }
        catch (LauncherException exception)
        {
            return Fail(exception.Code, exception.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Builds the context from the current options, clock and manager floor on every call, so
    /// revalidation sees installed-version changes made after planning.
    /// </summary>
    private ManifestVerificationContext BuildVerificationContext()
    {
        // An invalid launcher version is reported as a configuration error. An installed version
        // is optional, but if present and unparsable it is a state error.
        if (!ManifestVersion.TryParse(_options.LauncherVersion, out var launcherVersion))
        {
            throw new LauncherException(LauncherErrorCode.ConfigurationInvalid, "The launcher version is not a valid semantic version.");
        }

        ManifestVersion? installedVersion = null;
        if (!string.IsNullOrWhiteSpace(_options.InstalledVersion))
        {
            if (!ManifestVersion.TryParse(_options.InstalledVersion, out var parsedInstalled))
            {
                throw new LauncherException(LauncherErrorCode.StateInvalid, "The installed version is not a valid semantic version.");
            }

            installedVersion = parsedInstalled;
        }

        // The version floor is the higher of the configured installed version and the manager's
        // installed floor.
        return new ManifestVerificationContext(
            _manager.Options.ExpectedChannel,
            launcherVersion,
            MaxVersion(installedVersion, _manager.GetInstalledVersionFloor()),
            _clock.UtcNow,
            _options.AllowUnsignedLocal,
            _manager.Options.ExpectedComponent);
    }

    private static ManifestVersion? MaxVersion(ManifestVersion? left, ManifestVersion? right)
    {
        // Null counts as lowest, and a tie returns left. For example, left 1.2.0 with right 1.3.0
        // gives 1.3.0; left null gives right; right null gives left.
        return left is null ? right : right is not null && left.Value < right.Value ? right : left;
    }

    private UpdateOrchestrationResult? ValidateToken(UpdatePlanToken token)
    {
        // Reference equality means a token from an older check is rejected even if its contents
        // are identical.
        if (!ReferenceEquals(Volatile.Read(ref _token), token))
        {
            return Rejected(
                LauncherErrorCode.UpdatePlanStale,
                "The update plan is no longer valid. Check for updates again.");
        }

        try
        {
            RevalidateForApply(token);
            return null;
        }
        catch (LauncherException exception)
        {
            return Fail(exception.Code, exception.Message, token);
        }
    }

    /// <summary>
    /// Called by ValidateToken before apply starts and by PlanGuard before commit. It reports
    /// problems by throwing LauncherException, which ValidateToken turns into a result.
    /// </summary>
    internal void RevalidateForApply(UpdatePlanToken token)
    {
        if (!ReferenceEquals(Volatile.Read(ref _token), token))
        {
            throw new LauncherException(
                LauncherErrorCode.UpdatePlanStale,
                "The update plan is no longer valid. Check for updates again.");
        }

        var now = _clock.UtcNow;
        // One minute of clock skew is allowed. A token issued at T passes when now is T minus 30
        // seconds, but is rejected when now is T minus 90 seconds, because T is later than now
        // plus one minute.
        if (token.IssuedAtUtc > now.AddMinutes(1))
        {
            throw new LauncherException(LauncherErrorCode.ManifestClockRollback, "The system clock moved backwards while the update was planned.");
        }

        if (now > token.ValidUntilUtc)
        {
            throw new LauncherException(LauncherErrorCode.UpdatePlanStale, "The update plan expired. Check for updates again.");
        }

        // Client roots are compared case-insensitively, so differences in path casing alone do not
        // make the token stale.
        if (!string.Equals(token.ClientRoot, _manager.Layout.ClientRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new LauncherException(LauncherErrorCode.UpdatePlanStale, "The update plan belongs to a different client root.");
        }

        var manifest = token.Manifest.Manifest;
        var context = BuildVerificationContext();
        // Any validator issue fails the plan. A downgrade issue maps to ManifestDowngrade and
        // every other issue maps to ManifestInvalid.
        var issues = new SignedManifestValidator().Validate(manifest, context);
        if (issues.Count > 0)
        {
            throw new LauncherException(
                issues.Any(i => i.Code == ManifestIssueCode.DowngradeRejected)
                    ? LauncherErrorCode.ManifestDowngrade
                    : LauncherErrorCode.ManifestInvalid,
                "The update plan no longer satisfies the current installed version or manifest policy.");
        }

        // An unset expiry counts as expired, as does one equal to now.
        if (manifest.ExpiresAtUtc == default || manifest.ExpiresAtUtc <= now)
        {
            throw new LauncherException(LauncherErrorCode.ManifestExpired, "The manifest expired before the update was applied.");
        }

        if (!string.Equals(manifest.Product, "CYVARIA", StringComparison.Ordinal))
        {
            throw new LauncherException(LauncherErrorCode.ManifestInvalid, "The manifest product is not CYVARIA.");
        }

        if (!string.Equals(manifest.Channel, _manager.Options.ExpectedChannel, StringComparison.Ordinal))
        {
            throw new LauncherException(LauncherErrorCode.ManifestChannelMismatch, "The manifest channel does not match this launcher.");
        }

        if (!string.Equals(ManifestComponents.EffectiveComponent(manifest), _manager.Options.ExpectedComponent, StringComparison.Ordinal))
        {
            throw new LauncherException(LauncherErrorCode.ManifestInvalid, "The manifest component does not match this launcher update path.");
        }

        if (!ManifestVersion.TryParse(manifest.Version, out _))
        {
            throw new LauncherException(LauncherErrorCode.ManifestInvalid, "The manifest version is invalid.");
        }

        if (!string.Equals(token.Plan.Version, manifest.Version, StringComparison.Ordinal))
        {
            throw new LauncherException(
                LauncherErrorCode.UpdatePlanStale,
                "The update plan does not match the authenticated manifest.");
        }

        // The canonical payload is hashed again and compared as lowercase hex with the hash
        // recorded at planning, so a manifest whose contents changed after planning is rejected.
        if (!string.Equals(Convert.ToHexString(
                    SHA256.HashData(ManifestCanonicalizer.WritePayloadBytes(manifest))).ToLowerInvariant(),
                token.Manifest.CanonicalSha256,
                StringComparison.Ordinal))
        {
            throw new LauncherException(
                LauncherErrorCode.UpdatePlanStale,
                "The authenticated manifest changed after planning.");
        }

        // The trust checks run only when a trust manager was supplied. Fingerprint drift makes the
        // plan stale, while a revoked key or a clock earlier than the last trusted time fail with
        // their own codes.
        if (_trust is not null)
        {
            if (!string.Equals(_trust.CaptureSnapshot().Fingerprint, token.Trust.Fingerprint, StringComparison.Ordinal))
            {
                throw new LauncherException(LauncherErrorCode.UpdatePlanStale, "The trust state changed after planning. Check for updates again.");
            }

            if (_trust.IsRevoked(manifest.KeyId))
            {
                throw new LauncherException(LauncherErrorCode.ManifestKeyRevoked, "The manifest was signed by a revoked key.");
            }

            if (!_trust.IsClockConsistent(now))
            {
                throw new LauncherException(LauncherErrorCode.ManifestClockRollback, "The system clock is earlier than the last trusted time.");
            }
        }

        UpdateIsolationPolicy.ValidateProtectedPaths(_manager.Layout, _options.ProtectedRoots);
    }

    /// <summary>
    /// StateChanged fires only when the state actually differs, while ProgressChanged fires on
    /// every call. Failed or Completed is then raised according to the new state.
    /// </summary>
    private void Publish(
        UpdateProgress progress,
        UpdateApplyResult? applyResult = null,
        UpdateRecoveryResult? recoveryResult = null)
    {
        UpdateOrchestrationState previous;
        lock (_stateGate)
        {
            previous = _state;
            _state = progress.State;
        }

        if (previous != progress.State)
        {
            StateChanged?.Invoke(this, new UpdateStateChangedEventArgs(previous, progress.State, progress.Message));
        }

        ProgressChanged?.Invoke(this, new UpdateProgressEventArgs(progress));
        if (progress.State == UpdateOrchestrationState.Failed)
        {
            Failed?.Invoke(
                this,
                new UpdateFailedEventArgs(
                    progress.State,
                    progress.Message,
                    progress.ErrorCode,
                    applyResult,
                    recoveryResult));
        }
        else if (progress.State == UpdateOrchestrationState.Completed)
        {
            Completed?.Invoke(this, new UpdateCompletedEventArgs(progress, applyResult));
        }
    }

    /// <summary>
    /// Publishes a Failed progress, raising the Failed event, and returns a Failed result carrying
    /// the token, apply result and recovery result when given.
    /// </summary>
    private UpdateOrchestrationResult Fail(
        LauncherErrorCode errorCode,
        string message,
        UpdatePlanToken? token = null,
        UpdateApplyResult? apply = null,
        UpdateRecoveryResult? recovery = null)
    {
        Publish(
            new UpdateProgress(
                UpdateOrchestrationState.Failed,
                message,
                token?.Version,
                apply?.TransactionId,
                ErrorCode: errorCode),
            apply,
            recovery);
        return new UpdateOrchestrationResult(
            UpdateOrchestrationState.Failed,
            message,
            token,
            apply?.Plan,
            apply,
            recovery,
            errorCode);
    }

    /// <summary>
    /// Busy and Rejected results publish nothing, so they change neither the state nor any event.
    /// </summary>
    private static UpdateOrchestrationResult Busy(string message) =>
        new(UpdateOrchestrationState.Failed, message, ErrorCode: LauncherErrorCode.UpdateTransactionBusy);

    private static UpdateOrchestrationResult Rejected(LauncherErrorCode errorCode, string message, UpdatePlanToken? token = null) =>
        new(UpdateOrchestrationState.Failed, message, token, ErrorCode: errorCode);

    /// <summary>
    /// Before commit, checks that the manager is committing the very manifest instance held by the
    /// token, then runs the full revalidation against the current time and trust. Any problem is
    /// thrown as LauncherException.
    /// </summary>
    private sealed class PlanGuard : IUpdateTransactionGuard
    {
        private readonly LauncherUpdateOrchestrator _owner;
        private readonly UpdatePlanToken _token;

        public PlanGuard(LauncherUpdateOrchestrator owner, UpdatePlanToken token)
        {
            _owner = owner;
            _token = token;
        }

        public void OnBeforeCommit(AuthenticatedManifest manifest)
        {
            if (!ReferenceEquals(manifest, _token.Manifest))
            {
                throw new LauncherException(
                    LauncherErrorCode.UpdatePlanStale,
                    "The update plan does not match the authenticated manifest.");
            }

            _owner.RevalidateForApply(_token);
        }
    }

    /// <summary>
    /// Forwards transaction progress to Publish, tagging each update with the token's version.
    /// </summary>
    private sealed class OrchestrationObserver : IUpdateTransactionObserver
    {
        private readonly LauncherUpdateOrchestrator _owner;
        private readonly UpdatePlanToken _token;

        public OrchestrationObserver(LauncherUpdateOrchestrator owner, UpdatePlanToken token)
        {
            _owner = owner;
            _token = token;
        }

        public void OnProgress(UpdateTransactionProgress progress)
        {
            if (progress.Phase == UpdateTransactionPhase.Completed)
            {
                // The Completed phase is skipped because ApplyAsync publishes its own Completed
                // progress. Forwarding it as well would raise Completed twice.
                return;
            }

            // Rolling back is reported as Recovering, and any phase not listed maps to Applying.
            var state = progress.Phase switch
            {
                UpdateTransactionPhase.Planning => UpdateOrchestrationState.Checking,
                UpdateTransactionPhase.Downloading => UpdateOrchestrationState.Downloading,
                UpdateTransactionPhase.Verifying => UpdateOrchestrationState.Verifying,
                UpdateTransactionPhase.Committing => UpdateOrchestrationState.Applying,
                UpdateTransactionPhase.RollingBack => UpdateOrchestrationState.Recovering,
                UpdateTransactionPhase.Recovering => UpdateOrchestrationState.Recovering,
                _ => UpdateOrchestrationState.Applying,
            };

            _owner.Publish(
                new UpdateProgress(
                    state,
                    progress.Message,
                    _token.Version,
                    progress.TransactionId,
                    progress.RelativePath,
                    progress.CompletedFiles,
                    progress.TotalFiles,
                    progress.CompletedBytes,
                    progress.TotalBytes));
        }
    }
}
