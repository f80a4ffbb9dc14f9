/*
 * Runs one self-update of the launcher's own files while the launcher is closed, and records the
 * outcome. RunAsync takes an exclusive lock file, then RunLockedAsync loads and claims a
 * single-use request and waits for the launcher process to exit. It then settles any unconfirmed
 * earlier release, lets the engine recover an interrupted transaction, captures the current
 * receipt and resolves a manifest that must match the request. After that it saves the previous
 * state, applies the transaction, saves a pending confirmation, re-hashes the installed files and
 * restarts the launcher. If the restarted launcher writes no health marker in time, it is
 * terminated and the pending release is rolled back. Every outcome that gets past the lock is
 * written as JSON to the result file while the lock is still held.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cyvaria.Launcher.Core.Diagnostics;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.Time;
using Cyvaria.Launcher.Update;
using Cyvaria.Launcher.Update.Manifests;

namespace Cyvaria.Launcher.Auxiliary.SelfUpdate;

/// <summary>Replaces the launcher binaries while the launcher is closed.</summary>
/// <remarks>
/// The previous receipt is saved before the install and the pending confirmation is saved only after
/// it committed, so a crash at any point leaves an understandable state for the next start.
/// </remarks>
public sealed class LauncherSelfUpdateService
{
    /// <summary>Argument the restarted launcher is started with, so its health marker can be read.</summary>
    public const string RestartArgument = "--self-update-result";
    /// <summary>
    /// Used when the constructor gets no launcher exit timeout; the health timeout below is the
    /// fallback in the same way.
    /// </summary>
    public static readonly TimeSpan DefaultLauncherExitTimeout = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan DefaultHealthTimeout = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Paths for the install root, the lock, request, result, health marker and rollback files; all
    /// file work in this class is resolved through them.
    /// </summary>
    private readonly LauncherSelfUpdatePaths _paths;
    private readonly ManifestUpdateCoordinator _coordinator;
    private readonly UpdateTransactionManager _engine;
    private readonly IInstalledStateStore _stateStore;
    private readonly ILauncherProcessMonitor _processes;
    private readonly ILauncherRestarter _restarter;
    private readonly IClock _clock;
    private readonly ILauncherLogger? _logger;
    private readonly string _launcherVersion;
    private readonly TimeSpan _exitTimeout;
    private readonly TimeSpan _healthTimeout;

    /// <summary>
    /// Best-effort progress channel; never used for any update or rollback decision.
    /// </summary>
    public IProgress<SelfUpdateProgress>? Progress { get; set; }

    /// <summary>
    /// Progress is optional and may come from UI code, so every exception except
    /// OutOfMemoryException is swallowed here and cannot end or redirect an update.
    /// </summary>
    private void Report(SelfUpdateStage stage, string message, double? percent = null)
    {
        try
        {
            Progress?.Report(new SelfUpdateProgress(stage, message, percent));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Progress presentation must never change the update flow.
        }
    }

    /// <summary>
    /// All collaborators except the logger are required; the timeouts fall back to the public
    /// defaults.
    /// </summary>
    public LauncherSelfUpdateService(
        LauncherSelfUpdatePaths paths,
        ManifestUpdateCoordinator coordinator,
        UpdateTransactionManager engine,
        IInstalledStateStore stateStore,
        string launcherVersion,
        ILauncherProcessMonitor processes,
        ILauncherRestarter restarter,
        IClock clock,
        ILauncherLogger? logger = null,
        TimeSpan? launcherExitTimeout = null,
        TimeSpan? healthTimeout = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        _processes = processes ?? throw new ArgumentNullException(nameof(processes));
        _restarter = restarter ?? throw new ArgumentNullException(nameof(restarter));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _logger = logger;
        _exitTimeout = launcherExitTimeout ?? DefaultLauncherExitTimeout;
        _healthTimeout = healthTimeout ?? DefaultHealthTimeout;
        // Validated once here, so the ManifestVersion.Parse call in RunLockedAsync cannot fail on
        // this string.
        if (!ManifestVersion.TryParse(launcherVersion, out _))
        {
            throw new ArgumentException("The running launcher version is invalid.", nameof(launcherVersion));
        }

        _launcherVersion = launcherVersion;
        // The target tree must be the launcher layout; never infer it from the hosting launcher.
        var layout = engine.Layout;
        // The engine is only accepted when it targets the launcher install root, its data root
        // equals paths.InstallRoot (case-insensitive), and its expected component is exactly
        // "launcher". Any mismatch fails construction.
        if (layout.TargetLayout != UpdateTargetLayout.LauncherInstallRoot
            || !string.Equals(layout.DataRoot, paths.InstallRoot, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(engine.Options.ExpectedComponent, "launcher", StringComparison.Ordinal))
        {
            throw new LauncherException(
                LauncherErrorCode.UpdateIsolationViolation,
                "The self-update engine must use the launcher installation root layout.");
        }
    }

    /// <summary>Runs one self-update attempt. It never throws; the outcome is also persisted.</summary>
    public async Task<SelfUpdateOutcome> RunAsync(CancellationToken cancellationToken = default)
    {
        // The lock stream stays open across the whole run and the result write, and is disposed
        // only in the finally block further down.
        FileStream? updaterLock = null;
        SelfUpdateOutcome outcome;
        try
        {
            _paths.EnsureDirectories();
            updaterLock = TryAcquireLock(_paths.UpdaterLockFile);
            if (updaterLock is null)
            {
                // This return leaves the outer try before the result write, so a busy attempt logs
                // its outcome but does not overwrite the result file of the run that holds the
                // lock.
                return Log(new SelfUpdateOutcome(SelfUpdateExitCode.Busy, "Another self-update is already running.",
                    null, null, null, false, false, false));
            }

            outcome = await RunLockedAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as pending recovery because the transaction engine may have
            // stopped part way; the next run calls RecoverAsync before applying anything.
            outcome = new SelfUpdateOutcome(SelfUpdateExitCode.RecoveryPending,
                "The self-update was cancelled; recovery runs on the next attempt.", null, null, null, false, false, false);
        }
        catch (Exception exception)
        {
            _logger?.Log(LogLevel.Error, "Unexpected self-update failure.", exception);
            outcome = new SelfUpdateOutcome(SelfUpdateExitCode.Unexpected,
                "The self-update failed unexpectedly.", null, null, null, false, false, false);
        }

        try
        {
            // Written before the lock is released, so another attempt cannot start and write its
            // own result in between.
            WriteResult(outcome);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger?.Log(LogLevel.Warning, "The self-update result could not be written.", exception);
        }
        finally
        {
            updaterLock?.Dispose();
        }

        return Log(outcome);
    }

    /// <summary>
    /// Steps are ordered so that no file changes until the request is claimed, the launcher is
    /// gone, leftovers are settled and the manifest is verified. After the launcher has exited,
    /// every failure path still goes through RestartAsync so the user gets a launcher back.
    /// </summary>
    private async Task<SelfUpdateOutcome> RunLockedAsync(CancellationToken cancellationToken)
    {
        Report(SelfUpdateStage.WaitingForLauncher, "Waiting for the Launcher to close");
        var store = new SelfUpdateRequestStore(_paths);
        SelfUpdateRequest request;
        try
        {
            // Any LauncherException from loading the request, which is given the current time,
            // becomes RequestInvalid carrying that exception's message. No restart is attempted
            // because there is no request to read RestartLauncher from.
            request = store.Load(_clock.UtcNow);
        }
        catch (LauncherException exception)
        {
            return new SelfUpdateOutcome(SelfUpdateExitCode.RequestInvalid, exception.Message,
                null, null, null, false, false, false);
        }

        // Claiming makes each request usable once; a second run with the same request stops here
        // with RequestReplayed.
        if (!store.TryClaim(request))
        {
            return new SelfUpdateOutcome(SelfUpdateExitCode.RequestReplayed,
                "The self-update request was already used.", request.RequestId, null, null, false, false, false);
        }

        // The wait targets the process identified by both id and start time, and then the monitor
        // is also asked whether any launcher is still running. Either check failing stops the run
        // before any file is touched.
        if (!await _processes.WaitForExitAsync(
                request.LauncherProcessId, request.LauncherProcessStartUtc, _exitTimeout, cancellationToken)
            .ConfigureAwait(false)
            || _processes.IsLauncherRunning())
        {
            return new SelfUpdateOutcome(SelfUpdateExitCode.LauncherStillRunning,
                "The launcher is still running; no file was changed.",
                request.RequestId, null, null, false, false, false);
        }

        // A pending confirmation left by an earlier update is resolved before anything else,
        // so a release that never started cannot survive until the next user start.
        var leftover = ResolveLeftoverPending();
        // When a leftover release was settled, this run ends with that result, relabelled with the
        // current request id, and applies nothing new.
        if (leftover is not null)
        {
            return await RestartAsync(request, leftover with { RequestId = request.RequestId }).ConfigureAwait(false);
        }

        // Recovery completes first, so the verified tree is actually what gets replaced.
        var recovery = await _engine.RecoverAsync(cancellationToken).ConfigureAwait(false);
        // A failed recovery means the tree on disk is not known to be intact, so nothing is
        // applied on top of it.
        if (!recovery.Succeeded)
        {
            return await RestartAsync(request, new SelfUpdateOutcome(
                SelfUpdateExitCode.RecoveryPending, "An interrupted self-update could not be recovered.",
                request.RequestId, null, null, false, false, false)).ConfigureAwait(false);
        }

        ManifestVersion? floor;
        InstalledState previous;
        try
        {
            // The installed version floor is passed to the coordinator as InstalledVersion. A
            // LauncherException from this call or from the receipt capture is reported as
            // BaselineMissing.
            floor = _engine.GetInstalledVersionFloor();
            // Without a signed receipt the launcher root is not a complete product; an update would strand it.
            previous = CaptureCurrentReceipt();
        }
        catch (LauncherException)
        {
            return await RestartAsync(request, new SelfUpdateOutcome(
                SelfUpdateExitCode.BaselineMissing,
                "No signed launcher baseline receipt is installed; self-update is refused.",
                request.RequestId, null, null, false, false, false)).ConfigureAwait(false);
        }

        Report(SelfUpdateStage.Checking, "Verifying the new version");
        // Unsigned local manifests are disallowed, and the component is pinned to "launcher",
        // independent of what the request asked for.
        var resolution = await _coordinator.ResolveAsync(new ManifestVerificationContext(
            ExpectedChannel: request.Channel,
            LauncherVersion: ManifestVersion.Parse(_launcherVersion),
            InstalledVersion: floor,
            UtcNow: _clock.UtcNow,
            AllowUnsignedLocalManifest: false,
            ExpectedComponent: "launcher"), cancellationToken).ConfigureAwait(false);

        // Even a successful resolution is refused when it yields no manifest or an unsigned local
        // one.
        if (!resolution.Succeeded || resolution.Manifest is null || resolution.Manifest.IsUnsignedLocal)
        {
            return await RestartAsync(request, new SelfUpdateOutcome(
                SelfUpdateExitCode.ManifestRejected, "The launcher manifest was rejected: " + resolution.Message,
                request.RequestId, null, null, false, false, false)).ConfigureAwait(false);
        }

        var manifest = resolution.Manifest;
        // The signed manifest must describe exactly the release, version, channel and manifest
        // hash the request named.
        if (!IsBound(request, manifest))
        {
            return await RestartAsync(request, new SelfUpdateOutcome(
                SelfUpdateExitCode.BindingMismatch,
                "The published launcher manifest does not match the requested release.",
                request.RequestId, null, null, false, false, false)).ConfigureAwait(false);
        }

        // A release that failed to start before is deterministically rejected, so a broken build cannot loop.
        if (PostUpdateRollback.IsQuarantined(_paths, manifest.Manifest.ReleaseId))
        {
            return await RestartAsync(request, new SelfUpdateOutcome(
                SelfUpdateExitCode.ReleaseQuarantined,
                "This launcher release failed to start before and will not be applied again.",
                request.RequestId, manifest.Manifest.Version, null, false, false, false)).ConfigureAwait(false);
        }

        // Saved only after every rejection check has passed and before the engine writes. This way
        // a later rollback always has the receipt that was in place before this install.
        PostUpdateRollback.SavePreviousState(_paths, previous);

        // The adapter is only created when someone listens, so the transaction runs without an
        // observer otherwise.
        var apply = await _engine.ApplyAsync(manifest, transactionObserver: Progress is null
            ? null
            : new TransactionProgressAdapter(this), cancellationToken: cancellationToken).ConfigureAwait(false);

        // Nothing was changed, so no pending confirmation is written and no health check is
        // needed.
        if (apply.Status == UpdateApplyStatus.NoPatchRequired)
        {
            return await RestartAsync(request, new SelfUpdateOutcome(
                SelfUpdateExitCode.UpToDate, "The launcher is already up to date.",
                request.RequestId, manifest.Manifest.Version, null, false, false, false)).ConfigureAwait(false);
        }

        if (!apply.Succeeded)
        {
            // Counted as rolled back when the engine says so, or when it holds no pending
            // transaction. Otherwise an unfinished transaction remains and the outcome is
            // RecoveryPending.
            var rolledBack = apply.RolledBack || !_engine.HasPendingTransaction;
            return await RestartAsync(request, new SelfUpdateOutcome(
                rolledBack ? SelfUpdateExitCode.ApplyFailedRolledBack : SelfUpdateExitCode.RecoveryPending,
                (rolledBack ? "The launcher update failed and the previous version was kept: "
                    : "The launcher update failed and recovery is pending: ") + apply.Message,
                request.RequestId, null, apply.TransactionId, rolledBack, false, false)).ConfigureAwait(false);
        }

        // Committed: replace the confirmation guard so an unhealthy start can be rolled back next time.
        var pending = new PendingConfirmation
        {
            RequestId = request.RequestId,
            TransactionId = apply.TransactionId ?? string.Empty,
            ReleaseId = manifest.Manifest.ReleaseId,
            Version = manifest.Manifest.Version,
            ManifestEnvelope = manifest.Envelope,
            CommittedAtUtc = _clock.UtcNow
        };
        // Written only after the commit. If the process dies after this point, the next run finds
        // it and either archives it (health marker present) or rolls it back.
        PostUpdateRollback.SavePending(_paths, pending);

        // The installed files themselves are re-checked before anything is restarted into them.
        if (!VerifyInstalledFiles(manifest))
        {
            // A failed rollback leaves the pending confirmation in place, so
            // ResolveLeftoverPending retries it on the next run.
            var rolledBack = RollbackPending(pending);
            return await RestartAsync(request, new SelfUpdateOutcome(
                rolledBack ? SelfUpdateExitCode.ApplyFailedRolledBack : SelfUpdateExitCode.ApplyFailedPreserved,
                "The updated launcher files failed final verification.",
                request.RequestId, manifest.Manifest.Version, apply.TransactionId, rolledBack, false, false)).ConfigureAwait(false);
        }

        return await StartAndConfirmAsync(request, pending, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Succeeds only with a health marker from the restarted process. Without a restart request, it
    /// returns success and leaves the pending confirmation for the next run to settle.
    /// </summary>
    private async Task<SelfUpdateOutcome> StartAndConfirmAsync(
        SelfUpdateRequest request, PendingConfirmation pending, CancellationToken cancellationToken)
    {
        var success = new SelfUpdateOutcome(SelfUpdateExitCode.Succeeded, "The launcher was updated.",
            request.RequestId, pending.Version, pending.TransactionId, false, false, false);
        if (!request.RestartLauncher)
        {
            return success;
        }

        int processId;
        try
        {
            Report(SelfUpdateStage.Restarting, "Reopening the Launcher");
            // The restarted launcher gets the restart flag plus the request id, which it uses to
            // find the health marker path that is waited on below.
            processId = _restarter.Start(_paths.LauncherExecutable, RestartArgument + " " + request.RequestId,
                _paths.InstallRoot);
        }
        catch (Exception exception) when (IsStartFailure(exception))
        {
            _logger?.Log(LogLevel.Warning, "The updated launcher could not be started.", exception);
            // A zero id marks a failed start, which later skips both the health wait and the
            // terminate call and goes straight to rollback.
            processId = 0;
        }

        // For example, a start that returns id 4120 but writes no marker within the health timeout
        // ends up unhealthy, just like a start that threw.
        var healthy = processId > 0;
        if (healthy)
        {
            healthy = await _processes.WaitForHealthAsync(
                _paths.HealthMarkerFor(request.RequestId), processId, _healthTimeout, cancellationToken).ConfigureAwait(false);
        }

        if (healthy)
        {
            // Archiving removes the pending confirmation, so a later run will not roll this
            // release back.
            PostUpdateRollback.ArchivePending(_paths, pending, "confirmed");
            return success with { Restarted = true, HealthConfirmed = true };
        }

        if (processId > 0)
        {
            // The unhealthy process is terminated before the rollback rewrites the files it was
            // started from.
            _processes.Terminate(processId);
        }

        // When the rollback fails, no launcher is restarted, and the outcome reports
        // StartRollbackFailed with RolledBack false.
        if (!RollbackPending(pending))
        {
            return new SelfUpdateOutcome(SelfUpdateExitCode.StartRollbackFailed,
                "The updated launcher did not start and could not be rolled back.",
                request.RequestId, pending.Version, pending.TransactionId, false, false, false);
        }

        var rolledBackOutcome = new SelfUpdateOutcome(SelfUpdateExitCode.RolledBackAfterFailedStart,
            "The updated launcher did not confirm a healthy start; the previous version was restored.",
            request.RequestId, pending.Version, pending.TransactionId, true, false, false);
        // This restart uses RestartAsync, which passes no arguments and does not wait for health,
        // because the restored release is the previously installed one.
        return await RestartAsync(request, rolledBackOutcome).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when nothing is pending or the pending release proved healthy; in those cases
    /// the caller goes on with the normal update.
    /// </summary>
    private SelfUpdateOutcome? ResolveLeftoverPending()
    {
        var pending = PostUpdateRollback.LoadPending(_paths);
        if (pending is null)
        {
            return null;
        }

        // The marker for the pending request id is the only proof of a healthy start that this
        // method checks.
        if (File.Exists(_paths.HealthMarkerFor(pending.RequestId)))
        {
            // The release confirmed a healthy start; the pending confirmation can go.
            PostUpdateRollback.ArchivePending(_paths, pending, "confirmed");
            return null;
        }

        if (!RollbackPending(pending))
        {
            return new SelfUpdateOutcome(SelfUpdateExitCode.StartRollbackFailed,
                "A previous unconfirmed launcher release could not be rolled back.",
                pending.RequestId, pending.Version, pending.TransactionId, false, false, false);
        }

        return new SelfUpdateOutcome(SelfUpdateExitCode.RolledBackAfterFailedStart,
            "A previous launcher release never confirmed a healthy start and was rolled back.",
            pending.RequestId, pending.Version, pending.TransactionId, true, false, false);
    }

    /// <summary>
    /// Builds a rollback over the engine's layout and the state store and logs each reported error
    /// as a warning. It archives the pending confirmation only on success, so a failed rollback
    /// stays pending for a retry.
    /// </summary>
    private bool RollbackPending(PendingConfirmation pending)
    {
        var rollback = new PostUpdateRollback(_paths, _engine.Layout, _stateStore);
        var result = rollback.Rollback(pending);
        foreach (var error in result.Errors)
        {
            _logger?.Log(LogLevel.Warning, "Post-update rollback: " + error);
        }

        if (result.Succeeded)
        {
            PostUpdateRollback.ArchivePending(_paths, pending, "rolled-back");
        }

        return result.Succeeded;
    }

    /// <summary>
    /// Prefers the stored installed state. Failing that, it builds a receipt from the recovery
    /// manifest envelope stamped with the current time. With neither, it throws StateInvalid, which
    /// the caller reports as BaselineMissing.
    /// </summary>
    private InstalledState CaptureCurrentReceipt()
    {
        var current = _stateStore.Load();
        if (current is not null)
        {
            return current;
        }

        var recovery = _stateStore.GetRecoveryManifest()
            ?? throw new LauncherException(LauncherErrorCode.StateInvalid, "No launcher receipt is installed.");
        return InstalledStateReceipts.FromManifestEnvelope(recovery, _clock.UtcNow);
    }

    /// <summary>
    /// All fields compare ordinally except the manifest SHA-256, which ignores case so upper- and
    /// lower-case hex strings of the same hash match.
    /// </summary>
    private static bool IsBound(SelfUpdateRequest request, AuthenticatedManifest manifest) =>
        string.Equals(manifest.Manifest.ReleaseId, request.ReleaseId, StringComparison.Ordinal)
        && string.Equals(manifest.Manifest.Version, request.Version, StringComparison.Ordinal)
        && string.Equals(manifest.Manifest.Channel, request.Channel, StringComparison.Ordinal)
        && string.Equals(ManifestComponents.EffectiveComponent(manifest.Manifest), "launcher", StringComparison.Ordinal)
        && string.Equals(manifest.CanonicalSha256, request.ManifestSha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks existence and size first, so a wrong-sized file fails without being hashed. The first
    /// mismatch ends the loop, and a manifest with no files passes.
    /// </summary>
    private bool VerifyInstalledFiles(AuthenticatedManifest manifest)
    {
        foreach (var file in manifest.Manifest.Files)
        {
            var path = UpdateIsolationPolicy.ResolveTargetPath(_engine.Layout, file.Path);
            if (!File.Exists(path) || new FileInfo(path).Length != file.SizeBytes)
            {
                return false;
            }

            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Convert.ToHexString yields upper-case hex, so the case-insensitive comparison is
            // what lets a lower-case manifest hash match.
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Restarts the launcher with no arguments and does not wait for health; used for every outcome
    /// that does not need confirmation.
    /// </summary>
    private Task<SelfUpdateOutcome> RestartAsync(SelfUpdateRequest request, SelfUpdateOutcome outcome)
    {
        if (!request.RestartLauncher)
        {
            return Task.FromResult(outcome);
        }

        try
        {
            Report(SelfUpdateStage.Restarting, "Reopening the Launcher");
            _restarter.Start(_paths.LauncherExecutable, string.Empty, _paths.InstallRoot);
            return Task.FromResult(outcome with { Restarted = true });
        }
        catch (Exception exception) when (IsStartFailure(exception))
        {
            _logger?.Log(LogLevel.Error, "The launcher could not be restarted after the self-update.", exception);
            // Only a success or up-to-date outcome is turned into RestartFailed; any other outcome
            // keeps its own exit code, and the restart failure is only logged.
            return Task.FromResult(outcome.ExitCode is SelfUpdateExitCode.Succeeded or SelfUpdateExitCode.UpToDate
                ? outcome with
                {
                    ExitCode = SelfUpdateExitCode.RestartFailed,
                    Message = outcome.Message + " The launcher could not be restarted."
                }
                : outcome);
        }
    }

    /// <summary>
    /// Exceptions counted as an ordinary start failure; any other exception propagates to RunAsync
    /// and becomes Unexpected.
    /// </summary>
    private static bool IsStartFailure(Exception exception) =>
        exception is InvalidOperationException or Win32Exception or IOException or UnauthorizedAccessException;

    /// <summary>
    /// The anonymous object is serialized with default options, so keys keep their declared casing:
    /// schemaVersion in lower camel case, the rest in Pascal case. The exit code is written both as
    /// its number and as its name.
    /// </summary>
    private void WriteResult(SelfUpdateOutcome outcome)
    {
        var result = new
        {
            schemaVersion = 1,
            outcome.RequestId,
            ExitCode = (int)outcome.ExitCode,
            ExitCodeName = outcome.ExitCode.ToString(),
            outcome.Message,
            outcome.Version,
            outcome.TransactionId,
            outcome.RolledBack,
            outcome.Restarted,
            outcome.HealthConfirmed,
            CompletedAtUtc = _clock.UtcNow
        };

        var path = _paths.ResultFile;
        // A unique temporary name next to the result file means a crash mid-write leaves at most a
        // stray temporary file, never a half-written result.
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        // UTF8Encoding(false) writes the JSON without a byte-order mark.
        File.WriteAllText(temporary, JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }),
            new UTF8Encoding(false));
        ResilientFileReplace.Move(temporary, path);
    }

    /// <summary>
    /// Success and up-to-date log at Information and every other exit code at Warning; the outcome
    /// is returned unchanged so calls can wrap it.
    /// </summary>
    private SelfUpdateOutcome Log(SelfUpdateOutcome outcome)
    {
        _logger?.Log(outcome.ExitCode is SelfUpdateExitCode.Succeeded or SelfUpdateExitCode.UpToDate
                ? LogLevel.Information
                : LogLevel.Warning,
            "Launcher self-update finished.",
            properties: new Dictionary<string, object?>
            {
                ["exitCode"] = outcome.ExitCode.ToString(),
                ["requestId"] = outcome.RequestId,
                ["version"] = outcome.Version,
                ["rolledBack"] = outcome.RolledBack,
                ["healthConfirmed"] = outcome.HealthConfirmed
            });
        return outcome;
    }

    /// <summary>
    /// FileShare.None makes a second opener fail with an IOException, which becomes null, meaning
    /// busy. DeleteOnClose removes the lock file when the stream is disposed. An
    /// UnauthorizedAccessException is not caught here and reaches RunAsync as an unexpected
    /// failure.
    /// </summary>
    private static FileStream? TryAcquireLock(string path)
    {
        try
        {
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1,
                FileOptions.DeleteOnClose);
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps transaction phases onto the coarser self-update stages and sends them through the
    /// owner's exception-swallowing Report.
    /// </summary>
    private sealed class TransactionProgressAdapter : IUpdateTransactionObserver
    {
        private readonly LauncherSelfUpdateService _owner;

        public TransactionProgressAdapter(LauncherSelfUpdateService owner) => _owner = owner;

        public void OnProgress(UpdateTransactionProgress progress)
        {
            // Byte progress becomes a percentage, for example 50 of 200 bytes gives 25.0; with
            // zero or negative total bytes the percent is null.
            var percent = progress.TotalBytes <= 0
                ? (double?)null
                : 100.0 * progress.CompletedBytes / progress.TotalBytes;

            // Phases not listed here produce no progress report.
            switch (progress.Phase)
            {
                // Verification is shown to the user as part of the downloading stage.
                case UpdateTransactionPhase.Downloading:
                case UpdateTransactionPhase.Verifying:
                    _owner.Report(SelfUpdateStage.Downloading,
                        progress.TotalFiles > 0
                            ? $"Downloading files ({progress.CompletedFiles} of {progress.TotalFiles})"
                            : "Downloading files",
                        percent);
                    break;
                case UpdateTransactionPhase.Committing:
                    // Committing is always reported at 100 percent, whatever the byte counts say.
                    _owner.Report(SelfUpdateStage.Installing, "Installing the new version", 100);
                    break;
                case UpdateTransactionPhase.RollingBack:
                    _owner.Report(SelfUpdateStage.Installing, "Restoring the previous version");
                    break;
            }
        }
    }
}
