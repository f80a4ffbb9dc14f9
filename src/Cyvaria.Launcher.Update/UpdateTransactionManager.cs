/*
 * Enums for the transaction's phases, plan actions, journal and per-file states, recovery outcomes
 * and target layouts, plus the manager that runs an update as a journaled state machine.
 * ApplyAsync checks its preconditions first: the client is not running, the lock file is held
 * exclusively, no journal is pending, the signature verifies against the current key ring, and the
 * size and free space fit. It then stages every non-skipped file and commits the files one at a
 * time. Each step is written to the journal before and after it acts, so a crash leaves an exact
 * record of where it stopped. RollBack walks that record backwards, both for failures inside
 * ApplyAsync and, through RecoverAsync, for journals left by an earlier process. Journals are
 * immutable records that are replaced with `with`, so every state change goes through Save or
 * SaveFile by ref.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Cyvaria.Launcher.Core.Diagnostics;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.IO;
using Cyvaria.Launcher.Core.Time;
using Cyvaria.Launcher.Update.Manifests;

namespace Cyvaria.Launcher.Update;

public enum UpdateTransactionPhase
{
    Planning,
    Downloading,
    Verifying,
    Committing,
    RollingBack,
    Recovering,
    Completed
}

public enum UpdatePlanAction
{
    Install,
    Update,
    Skip
}

/// <summary>
/// ApplyAsync persists Staging → Staged → Committing → Completed; the initial Prepared journal is
/// only held in memory, because the first write already stores Staging. Rollback moves through
/// RollingBack to RolledBack, or to RollbackFailed when it throws.
/// </summary>
public enum UpdateJournalState
{
    Prepared,
    Staging,
    Staged,
    Committing,
    Completed,
    RollingBack,
    RolledBack,
    RollbackFailed,
    Failed
}

/// <summary>
/// Commit moves each file through BackingUp → BackedUp → Installing → Installed. RollBack takes
/// Installing, Installed or Restoring files through Restoring → Restored.
/// </summary>
public enum UpdateJournalFileState
{
    Pending,
    Staged,
    BackingUp,
    BackedUp,
    Installing,
    Installed,
    Restoring,
    Restored,
    Skipped
}

public enum UpdateRecoveryStatus
{
    NoRecoveryNeeded,
    RolledBack,
    Completed,
    Failed
}

/// <summary>
/// Passed to UpdateIsolationPolicy through Layout.TargetLayout to decide which manifest paths may
/// be written.
/// </summary>
public enum UpdateTargetLayout
{
    ClientSubdirectory,
    LauncherInstallRoot
}

/// <summary>
/// Installs an authenticated manifest transactionally: downloads and verifies into staging,
/// backs up each replaced file, commits under a journal, writes the installed-state receipt,
/// and rolls back (or recovers after a crash) from the journal and its backups.
/// </summary>
public sealed class UpdateTransactionManager
{
    private readonly IUpdateFileDownloader _downloader;
    private readonly IInstalledStateStore _stateStore;
    private readonly IUpdateJournalStore _journalStore;
    private readonly IClientRunningDetector _clientRunning;
    private readonly IClock _clock;
    private readonly ILauncherLogger? _logger;
    /// <summary>
    /// Called at named points (before download, before backup, before receipt and so on); the no-op
    /// default is used when none is supplied.
    /// </summary>
    private readonly IUpdateFaultInjector _faults;
    private readonly IDiskSpaceProvider _diskSpace;
    /// <summary>
    /// A factory rather than a ring, so SignatureStillTrusted reads the current keys on each apply.
    /// A key removed after authentication then makes ApplyAsync refuse.
    /// </summary>
    private readonly Func<TrustedKeyRing> _keyRingProvider;

    public UpdateTransactionManager(
        UpdateTransactionOptions options,
        IUpdateFileDownloader downloader,
        IInstalledStateStore installedStateStore,
        IUpdateJournalStore journalStore,
        IClientRunningDetector clientRunningDetector,
        IClock clock,
        ILauncherLogger? logger,
        IUpdateFaultInjector? faultInjector,
        IDiskSpaceProvider? diskSpaceProvider,
        Func<TrustedKeyRing> keyRingProvider)
    {
        Options = options ?? throw new ArgumentNullException(nameof(options));
        // Validated once here; every root, the lock file path and the target layout used below
        // come from this Layout.
        Layout = UpdateIsolationPolicy.Validate(options);
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _stateStore = installedStateStore ?? throw new ArgumentNullException(nameof(installedStateStore));
        _journalStore = journalStore ?? throw new ArgumentNullException(nameof(journalStore));
        _clientRunning = clientRunningDetector ?? throw new ArgumentNullException(nameof(clientRunningDetector));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _logger = logger;
        _faults = faultInjector ?? NoOpUpdateFaultInjector.Instance;
        _diskSpace = diskSpaceProvider ?? new DriveDiskSpaceProvider();
        _keyRingProvider = keyRingProvider ?? throw new ArgumentNullException(nameof(keyRingProvider));
    }

    public UpdateTransactionOptions Options { get; }

    public UpdateTransactionLayout Layout { get; }

    /// <summary>A journal exists that is neither completed nor rolled back.</summary>
    public bool HasPendingTransaction
    {
        get
        {
            try
            {
                // A null journal fails the property pattern, so having no journal reports false.
                return _journalStore.Load() is { State: not (UpdateJournalState.Completed or UpdateJournalState.RolledBack) };
            }
            catch (LauncherException)
            {
                // A journal that cannot be read counts as pending, so ApplyAsync refuses rather
                // than overwriting it.
                return true;
            }
        }
    }

    /// <summary>The highest version the receipt has ever recorded; null without a receipt.</summary>
    public ManifestVersion? GetInstalledVersionFloor()
    {
        InstalledState? receipt = _stateStore.Load();
        if (receipt is null)
        {
            return null;
        }

        // HighestVersion is preferred and Version is the fallback; for example Version 1.2.0 with
        // HighestVersion 1.5.0 gives a floor of 1.5.0. An unparseable value throws instead of
        // returning null.
        return ManifestVersion.TryParse(receipt.HighestVersion ?? receipt.Version, out var floor)
            ? floor
            : throw new LauncherException(LauncherErrorCode.StateInvalid, "The installed version is not a valid semantic version.");
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. Channel and component use ordinal
    /// comparison, so a difference in case alone is rejected.
    /// </summary>
    public Task<UpdatePlan> PlanAsync(AuthenticatedManifest manifest, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        cancellationToken.ThrowIfCancellationRequested();
        SignedManifest signed = manifest.Manifest;
        if (!string.Equals(signed.Channel, Options.ExpectedChannel, StringComparison.Ordinal))
        {
            throw new LauncherException(LauncherErrorCode.ManifestChannelMismatch, "The manifest channel does not match this update path.");
        }

        if (!string.Equals(ManifestComponents.EffectiveComponent(signed), Options.ExpectedComponent, StringComparison.Ordinal))
        {
            throw new LauncherException(LauncherErrorCode.ManifestInvalid, "The manifest component does not match this update path.");
        }

        if (signed.Files.Any(file => !UpdateIsolationPolicy.IsTargetPathAllowed(Layout.TargetLayout, file.Path)))
        {
            throw new LauncherException(LauncherErrorCode.UpdateIsolationViolation, "The manifest targets a reserved launcher entry.");
        }

        // The current receipt is passed with the null-forgiving operator, so it may be null when
        // nothing is installed; ApplyAsync later drops the Skip items from the plan.
        return Task.FromResult(new UpdatePlanner().CreatePlan(manifest, _stateStore.Load()!, Layout.ClientRoot));
    }

    public async Task<UpdateApplyResult> ApplyAsync(
        AuthenticatedManifest manifest,
        UpdatePlan? plan = null,
        CancellationToken cancellationToken = default,
        IUpdateTransactionGuard? guard = null,
        IUpdateTransactionObserver? transactionObserver = null)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Checks run cheapest first and each returns a Failed result with its own error code
        // instead of throwing.
        if (_clientRunning.IsRunning())
        {
            return Refused(LauncherErrorCode.UpdateClientRunning, "Close the CYVARIA client before updating.");
        }

        using FileStream? updateLock = TryLock();
        // The using keeps the exclusive lock across every await below; it is released only when
        // ApplyAsync returns.
        if (updateLock is null)
        {
            return Refused(LauncherErrorCode.UpdateTransactionBusy, "Another update transaction is in progress.");
        }

        // Checked after taking the lock, so no other process can start a transaction between this
        // check and the first journal write.
        if (HasPendingTransaction)
        {
            return Refused(LauncherErrorCode.UpdateTransactionBusy, "An interrupted update must be recovered first.");
        }

        // Unsigned local manifests have no envelope signature to recheck and skip this step.
        if (!manifest.IsUnsignedLocal && !SignatureStillTrusted(manifest))
        {
            return Refused(LauncherErrorCode.SignatureInvalid, "The manifest signature is no longer trusted.");
        }

        InstalledState? previous;
        try
        {
            // A plan supplied by the caller is used as given; otherwise it is built here. A
            // LauncherException from planning or from loading the receipt becomes a refusal with
            // that exception's code.
            plan ??= await PlanAsync(manifest, cancellationToken).ConfigureAwait(false);
            previous = _stateStore.Load();
        }
        catch (LauncherException exception)
        {
            return Refused(exception.Code, exception.Message);
        }

        if (plan.BytesToWrite > Options.MaxTransactionBytes)
        {
            return Refused(LauncherErrorCode.UpdateSizeLimitExceeded, "The update exceeds the transaction size limit.");
        }

        // Checked before disk space, so an up-to-date install needs no free space and writes no
        // journal.
        if (plan.FilesToWrite == 0)
        {
            return new UpdateApplyResult(UpdateApplyStatus.NoPatchRequired, "The files are already up to date.", plan);
        }

        // The staging volume must hold the new bytes plus a reserve; for example, 500 MB to write
        // with a 1 GB reserve needs at least 1.5 GB free.
        if (_diskSpace.GetAvailableFreeSpace(Layout.StagingRoot) < plan.BytesToWrite + Options.MinimumFreeSpaceBytes)
        {
            return Refused(LauncherErrorCode.UpdateDiskSpaceInsufficient, "There is not enough free disk space for the update.");
        }

        // The "N" format gives 32 hex digits without dashes; the ID names this transaction's
        // staging and backup subfolders and the temporary restore files.
        string transactionId = Guid.NewGuid().ToString("N");
        DateTimeOffset now = _clock.UtcNow;
        // Only Install and Update items enter the journal, so commit and rollback never see
        // skipped files.
        UpdatePlanItem[] items = plan.Items.Where(item => item.Action != UpdatePlanAction.Skip).ToArray();
        // The previous envelope lets rollback rewrite the old receipt; an empty string records
        // that there was none. Expected hashes are lowercased to match HashOf, which returns
        // lowercase hex.
        UpdateJournal journal = new()
        {
            TransactionId = transactionId,
            State = UpdateJournalState.Prepared,
            CreatedAtUtc = now,
            UpdatedAtUtc = now,
            ReleaseId = manifest.Manifest.ReleaseId,
            ManifestSha256 = manifest.CanonicalSha256,
            ManifestEnvelope = manifest.Envelope,
            PreviousManifestEnvelope = previous?.ManifestEnvelope ?? string.Empty,
            Version = manifest.Manifest.Version,
            Channel = manifest.Manifest.Channel,
            ClientRoot = Layout.ClientRoot,
            StagingRoot = Path.Combine(Layout.StagingRoot, transactionId),
            BackupRoot = Path.Combine(Layout.BackupRoot, transactionId),
            Files = items.Select(item => new UpdateJournalFile
            {
                RelativePath = item.RelativePath,
                ExpectedSha256 = item.Sha256.ToLowerInvariant(),
                ExpectedSizeBytes = item.SizeBytes,
                Action = item.Action,
                StagedRelativePath = item.RelativePath
            }).ToArray()
        };
        Progress progress = new(transactionObserver, transactionId, items.Length, plan.BytesToWrite);
        // Set just before the first Commit. A failure while staging, or from the guard, therefore
        // only discards staging and the journal, while a failure once committing has begun goes
        // through RollBack.
        bool changed = false;
        try
        {
            Save(ref journal, UpdateJournalState.Staging);
            await StageAsync(journal, progress, cancellationToken).ConfigureAwait(false);
            Save(ref journal, UpdateJournalState.Staged);

            // A guard may throw here to abort; the catch still sees changed as false, so no
            // rollback runs.
            guard?.OnBeforeCommit(manifest);
            Save(ref journal, UpdateJournalState.Committing);
            progress.Reset(UpdateTransactionPhase.Committing);
            for (int index = 0; index < journal.Files.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                changed = true;
                Commit(ref journal, index);
                progress.Advance("Installing files.", journal.Files[index]);
            }

            // The receipt is written before the journal says Completed. A crash between the two
            // leaves Committing, and recovery then rolls back and replaces this receipt, which it
            // recognises because both carry the same `now` timestamp.
            _faults.OnPhase(UpdateFaultPhase.BeforeReceipt);
            _stateStore.Save(CreateReceipt(manifest, previous, now));
            Save(ref journal, UpdateJournalState.Completed);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return Fail(journal, changed, exception, progress);
        }

        // Backups are kept after success; PruneBackups excludes this transaction's set and trims
        // older ones.
        _journalStore.Clear();
        DeleteDirectory(journal.StagingRoot);
        PruneBackups(transactionId);
        progress.Report(UpdateTransactionPhase.Completed, "The update was installed.");
        _logger?.Log(LogLevel.Information, "An update transaction was committed.", properties: new Dictionary<string, object?>
        {
            ["transactionId"] = transactionId,
            ["version"] = journal.Version,
            ["files"] = items.Length
        });
        return new UpdateApplyResult(UpdateApplyStatus.Applied, "The update was installed.", plan, items.Length, transactionId);
    }

    /// <summary>Finishes or rolls back a transaction that an earlier run left behind.</summary>
    public Task<UpdateRecoveryResult> RecoverAsync(CancellationToken cancellationToken = default)
    {
        // RecoverAsync takes the same lock file as ApplyAsync, so recovery and an apply cannot run
        // at once.
        cancellationToken.ThrowIfCancellationRequested();
        using FileStream? updateLock = TryLock();
        if (updateLock is null)
        {
            return Task.FromResult(new UpdateRecoveryResult(UpdateRecoveryStatus.Failed, "Another update transaction is in progress.", null, LauncherErrorCode.UpdateTransactionBusy));
        }

        UpdateJournal? journal;
        try
        {
            journal = _journalStore.Load();
        }
        catch (LauncherException exception)
        {
            // A journal that cannot be read is reported as a rollback failure and left on disk.
            return Task.FromResult(new UpdateRecoveryResult(UpdateRecoveryStatus.Failed, exception.Message, null, LauncherErrorCode.UpdateRollbackFailed));
        }

        if (journal is null)
        {
            return Task.FromResult(new UpdateRecoveryResult(UpdateRecoveryStatus.NoRecoveryNeeded, "No interrupted update was found."));
        }

        // A Completed journal means the crash came after the receipt was written, so only cleanup
        // remains.
        if (journal.State == UpdateJournalState.Completed)
        {
            _journalStore.Clear();
            DeleteDirectory(journal.StagingRoot);
            return Task.FromResult(new UpdateRecoveryResult(UpdateRecoveryStatus.Completed, "The interrupted update had completed.", journal.TransactionId));
        }

        try
        {
            // Every other state is rolled back, including Staging, RolledBack and RollbackFailed.
            // Files whose install never started are skipped, so for an early state this only
            // clears the journal and staging.
            RollBack(ref journal);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return Task.FromResult(new UpdateRecoveryResult(UpdateRecoveryStatus.Failed, "The interrupted update could not be rolled back: " + exception.Message, journal.TransactionId, LauncherErrorCode.UpdateRollbackFailed));
        }

        return Task.FromResult(new UpdateRecoveryResult(UpdateRecoveryStatus.RolledBack, "The interrupted update was rolled back.", journal.TransactionId));
    }

    private async Task StageAsync(UpdateJournal journal, Progress progress, CancellationToken cancellationToken)
    {
        progress.Reset(UpdateTransactionPhase.Downloading);
        foreach (UpdateJournalFile file in journal.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _faults.OnPhase(UpdateFaultPhase.BeforeDownload, file.RelativePath);
            // Each file is staged at its own relative path under this transaction's staging
            // folder, which Commit later moves from.
            string staged = SafePath.CombineUnderRoot(journal.StagingRoot, file.RelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
            UpdateFileDownloadResult download = await _downloader.DownloadAsync(
                new UpdateFileDownloadRequest(
                    file.RelativePath,
                    _downloader.ResolveSourceUri(file.RelativePath, file.ExpectedSha256),
                    file.ExpectedSha256,
                    file.ExpectedSizeBytes,
                    staged),
                cancellationToken).ConfigureAwait(false);
            // A cancelled download is turned into OperationCanceledException so Fail reports the
            // Cancelled code instead of a download error.
            if (download.Status == UpdateFileDownloadStatus.Cancelled)
            {
                throw new OperationCanceledException(download.Message);
            }

            if (!download.Succeeded)
            {
                throw new LauncherException(LauncherErrorCode.UpdateDownloadFailed, $"'{file.RelativePath}' could not be downloaded: {download.Message}");
            }

            progress.Report(UpdateTransactionPhase.Verifying, "Verifying files.", file.RelativePath);
            // The staged file is hashed again here, whatever the downloader checked; a missing
            // file (null) fails too. For example, an expected 1,024 bytes against a staged 1,023
            // is rejected.
            if (HashOf(staged) is not (long size, string sha) || size != file.ExpectedSizeBytes || sha != file.ExpectedSha256)
            {
                throw new LauncherException(LauncherErrorCode.UpdateDownloadFailed, $"'{file.RelativePath}' failed its size or SHA-256 check.");
            }

            _faults.OnPhase(UpdateFaultPhase.AfterDownload, file.RelativePath);
            progress.Advance("Downloading files.", file);
        }
    }

    private void Commit(ref UpdateJournal journal, int index)
    {
        UpdateJournalFile file = journal.Files[index];
        string target = UpdateIsolationPolicy.ResolveTargetPath(Layout, file.RelativePath);
        // The reparse-point check runs before anything touches the target.
        UpdateIsolationPolicy.EnsureExistingPathHasNoReparsePoints(Layout.ClientRoot, target);
        _faults.OnPhase(UpdateFaultPhase.BeforeBackup, file.RelativePath);
        // BackingUp is saved before the backup copy. After a crash here RollBack skips the file,
        // because its target is still untouched.
        SaveFile(ref journal, index, file = Copy(file, UpdateJournalFileState.BackingUp));
        // An existing target is copied into the backup set and its hash, size and backup path are
        // recorded. With no target, no original hash is recorded, and RollBack reads that as a new
        // file to delete.
        if (HashOf(target) is (long originalSize, string originalSha))
        {
            string backup = SafePath.CombineUnderRoot(journal.BackupRoot, file.RelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
            // Overwriting lets a repeated backup of the same path replace an earlier copy instead
            // of failing.
            File.Copy(target, backup, overwrite: true);
            file = Copy(file, UpdateJournalFileState.BackedUp, originalSha, originalSize, file.RelativePath);
        }
        else
        {
            file = Copy(file, UpdateJournalFileState.BackedUp);
        }

        SaveFile(ref journal, index, file);
        _faults.OnPhase(UpdateFaultPhase.BeforeCommit, file.RelativePath);
        // Installing is saved before the move, so a crash during the move makes recovery restore
        // or delete this file.
        SaveFile(ref journal, index, file = Copy(file, UpdateJournalFileState.Installing));
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The staged file is moved rather than copied, so staging no longer holds it after the
        // commit.
        ResilientFileReplace.Move(SafePath.CombineUnderRoot(journal.StagingRoot, file.RelativePath), target);
        SaveFile(ref journal, index, Copy(file, UpdateJournalFileState.Installed));
        _faults.OnPhase(UpdateFaultPhase.AfterCommit, file.RelativePath);
    }

    private UpdateApplyResult Fail(UpdateJournal journal, bool changed, Exception exception, Progress progress)
    {
        // Cancellation maps to Cancelled, a LauncherException keeps its own code, and anything
        // else becomes UpdateCommitFailed.
        LauncherErrorCode code = exception switch
        {
            OperationCanceledException => LauncherErrorCode.Cancelled,
            LauncherException launcher => launcher.Code,
            _ => LauncherErrorCode.UpdateCommitFailed
        };
        string message = code == LauncherErrorCode.Cancelled ? "The update was cancelled." : exception.Message;
        _logger?.Log(LogLevel.Warning, "An update transaction failed.", exception);
        // Nothing in the client folder changed, so discarding staging and the journal is enough;
        // the boolean is false because no rollback ran.
        if (!changed)
        {
            DeleteDirectory(journal.StagingRoot);
            _journalStore.Clear();
            return new UpdateApplyResult(UpdateApplyStatus.Failed, message, null, 0, journal.TransactionId, false, code);
        }

        try
        {
            progress.Report(UpdateTransactionPhase.RollingBack, "Restoring the previous files.");
            RollBack(ref journal);
        }
        catch (Exception rollbackFailure) when (rollbackFailure is not OutOfMemoryException)
        {
            _logger?.Log(LogLevel.Error, "An update transaction could not be rolled back.", rollbackFailure);
            // The journal stays on disk, so HasPendingTransaction stays true and later applies are
            // refused until RecoverAsync succeeds.
            return new UpdateApplyResult(UpdateApplyStatus.Failed, message + " The previous files could not be restored; recovery is pending.", null, 0, journal.TransactionId, false, LauncherErrorCode.UpdateRollbackFailed);
        }

        // Differs from the unchanged-files return only in the boolean, which is true here after a
        // successful rollback.
        return new UpdateApplyResult(UpdateApplyStatus.Failed, message, null, 0, journal.TransactionId, true, code);
    }

    /// <summary>Restores every changed file from its backup, removes new files and clears the journal.</summary>
    private void RollBack(ref UpdateJournal journal)
    {
        try
        {
            Save(ref journal, UpdateJournalState.RollingBack);
            _faults.OnPhase(UpdateFaultPhase.BeforeRollback);
            // Files are undone in the reverse of commit order.
            for (int index = journal.Files.Count - 1; index >= 0; index--)
            {
                UpdateJournalFile file = journal.Files[index];
                // BackingUp and BackedUp files never reached the move, so their targets are
                // unchanged; Restoring is included so a restore interrupted by a crash is
                // repeated.
                if (file.State is not (UpdateJournalFileState.Installing or UpdateJournalFileState.Installed or UpdateJournalFileState.Restoring))
                {
                    continue;
                }

                // Restoring is saved first, so an interrupted restore stays selected by the filter
                // above on the next recovery.
                SaveFile(ref journal, index, file = Copy(file, UpdateJournalFileState.Restoring));
                string target = UpdateIsolationPolicy.ResolveTargetPath(Layout, file.RelativePath);
                // No recorded original hash means the target did not exist before this
                // transaction.
                if (file.OriginalSha256 is null)
                {
                    File.Delete(target);
                }
                else
                {
                    string backup = SafePath.CombineUnderRoot(journal.BackupRoot, file.BackupRelativePath ?? file.RelativePath);
                    // The backup is copied to a sibling temporary file and then moved over the
                    // target, so the backup itself stays intact if this step has to be repeated.
                    string restoring = target + ".restore-" + journal.TransactionId;
                    File.Copy(backup, restoring, overwrite: true);
                    ResilientFileReplace.Move(restoring, target);
                    // The restored file must hash to the recorded original, or the rollback fails
                    // and the journal is marked RollbackFailed.
                    if (HashOf(target) is not (_, string sha) || sha != file.OriginalSha256)
                    {
                        throw new IOException($"'{file.RelativePath}' could not be restored to its previous content.");
                    }
                }

                SaveFile(ref journal, index, Copy(file, UpdateJournalFileState.Restored));
            }

            // A receipt written by this transaction (stamped with its start) gives way to the one it replaced.
            if (_stateStore.Load()?.InstalledAtUtc == journal.CreatedAtUtc)
            {
                // An empty previous envelope means there was no receipt before, so the receipt is
                // removed.
                if (journal.PreviousManifestEnvelope.Length == 0)
                {
                    _stateStore.Delete();
                }
                else
                {
                    // The rebuilt receipt carries CreatedAtUtc, so a repeated rollback of the same
                    // journal matches it again and rewrites the same content.
                    _stateStore.Save(InstalledStateReceipts.FromManifestEnvelope(journal.PreviousManifestEnvelope, journal.CreatedAtUtc));
                }
            }
        }
        catch
        {
            // The failure state is written on a best-effort basis and the original exception is
            // rethrown to the caller.
            TrySave(journal with { State = UpdateJournalState.RollbackFailed, UpdatedAtUtc = _clock.UtcNow });
            throw;
        }

        // Reached only after every selected file was restored or deleted and the receipt was
        // reset.
        Save(ref journal, UpdateJournalState.RolledBack);
        _journalStore.Clear();
        DeleteDirectory(journal.StagingRoot);
    }

    /// <summary>
    /// The envelope is parsed again and its signature checked against the current key ring. A parse
    /// failure, unknown key ID, malformed base64 or failed verification each yields false.
    /// </summary>
    private bool SignatureStillTrusted(AuthenticatedManifest manifest)
    {
        ManifestParseResult parsed = ManifestJson.ParseEnvelope(manifest.Envelope);
        return parsed is { Succeeded: true, Manifest: not null, SignatureBase64: not null }
            && _keyRingProvider().TryGet(parsed.Manifest.KeyId, out TrustedManifestKey key)
            && ManifestJson.TryDecodeStrictBase64(parsed.SignatureBase64, out byte[] signature)
            && key.Verify(ManifestCanonicalizer.WritePayloadBytes(parsed.Manifest), signature);
    }

    private InstalledState CreateReceipt(AuthenticatedManifest manifest, InstalledState? previous, DateTimeOffset now)
    {
        // An unsigned local manifest is turned into a receipt directly from its fields and has no
        // envelope. A signed one is built from its envelope. Both are stamped with the
        // transaction's `now`, which RollBack relies on.
        InstalledState receipt = manifest.IsUnsignedLocal
            ? new InstalledState
            {
                Channel = manifest.Manifest.Channel,
                Version = manifest.Manifest.Version,
                HighestVersion = manifest.Manifest.Version,
                InstalledAtUtc = now,
                Files = manifest.Manifest.Files
                    .Select(file => new InstalledFile { Path = SafePath.EnsureSafeRelativePath(file.Path), Sha256 = file.Sha256.ToLowerInvariant(), SizeBytes = file.SizeBytes })
                    .ToArray()
            }
            : InstalledStateReceipts.FromManifestEnvelope(manifest.Envelope, now);
        // On a downgrade the previous highest version and its envelope are carried over. For
        // example, a previous highest of 2.0.0 with 1.9.0 installed keeps HighestVersion 2.0.0, so
        // GetInstalledVersionFloor still returns 2.0.0.
        if (previous?.HighestVersion is { } highest
            && ManifestVersion.TryParse(highest, out var previousHighest)
            && ManifestVersion.TryParse(receipt.Version, out var version)
            && previousHighest > version)
        {
            receipt = new InstalledState
            {
                Channel = receipt.Channel,
                Version = receipt.Version,
                HighestVersion = highest,
                ManifestEnvelope = receipt.ManifestEnvelope,
                HighestManifestEnvelope = previous.HighestManifestEnvelope,
                InstalledAtUtc = now,
                Files = receipt.Files
            };
        }

        return receipt;
    }

    private void PruneBackups(string currentTransactionId)
    {
        try
        {
            // Retention is measured from the clock, while the sets are compared by directory
            // creation time in UTC.
            DateTime cutoff = _clock.UtcNow.UtcDateTime.AddDays(-Options.BackupRetentionDays);
            DirectoryInfo[] sets = new DirectoryInfo(Layout.BackupRoot).GetDirectories()
                .Where(set => set.Name != currentTransactionId)
                .OrderByDescending(set => set.CreationTimeUtc)
                .ToArray();
            for (int index = 0; index < sets.Length; index++)
            {
                // The current set counts as one of MaxBackupSets. With MaxBackupSets = 3, the two
                // newest other sets (indexes 0 and 1) are kept and the rest are deleted, and any
                // set older than the cutoff is deleted regardless of rank.
                if (index >= Options.MaxBackupSets - 1 || sets[index].CreationTimeUtc < cutoff)
                {
                    sets[index].Delete(recursive: true);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The update is already committed, so pruning problems are only logged.
            _logger?.Log(LogLevel.Warning, "Old update backups could not be pruned.", exception);
        }
    }

    private FileStream? TryLock()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Layout.LockFilePath)!);
            // FileShare.None makes the open fail with an IOException while another holder has the
            // file open; that failure is reported as null, meaning busy.
            return new FileStream(Layout.LockFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            return null;
        }
    }

    private void Save(ref UpdateJournal journal, UpdateJournalState state)
    {
        // The caller's variable is replaced, so later Save and SaveFile calls build on this state.
        journal = journal with { State = state, UpdatedAtUtc = _clock.UtcNow };
        _journalStore.Save(journal);
    }

    private void SaveFile(ref UpdateJournal journal, int index, UpdateJournalFile file)
    {
        // The files are copied into a new array, so earlier journal instances are not changed by
        // the replacement.
        UpdateJournalFile[] files = journal.Files.ToArray();
        files[index] = file;
        journal = journal with { Files = files, UpdatedAtUtc = _clock.UtcNow };
        _journalStore.Save(journal);
    }

    private void TrySave(UpdateJournal journal)
    {
        try
        {
            _journalStore.Save(journal);
        }
        catch (LauncherException)
        {
            // The journal on disk still describes an unfinished transaction.
        }
    }

    /// <summary>
    /// Null optional arguments keep the recorded original hash, size and backup path, so later
    /// state changes do not lose what the backup step stored.
    /// </summary>
    private static UpdateJournalFile Copy(
        UpdateJournalFile file,
        UpdateJournalFileState state,
        string? originalSha256 = null,
        long? originalSize = null,
        string? backupRelativePath = null) => new()
        {
            RelativePath = file.RelativePath,
            ExpectedSha256 = file.ExpectedSha256,
            ExpectedSizeBytes = file.ExpectedSizeBytes,
            Action = file.Action,
            StagedRelativePath = file.StagedRelativePath,
            OriginalSha256 = originalSha256 ?? file.OriginalSha256,
            OriginalSizeBytes = originalSize ?? file.OriginalSizeBytes,
            BackupRelativePath = backupRelativePath ?? file.BackupRelativePath,
            State = state
        };

    /// <summary>
    /// Returns null for a missing file. Otherwise it returns the length and the lowercase hex
    /// SHA-256, in the same form as the lowercased expected hashes.
    /// </summary>
    private static (long Size, string Sha256)? HashOf(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return (stream.Length, Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant());
    }

    private static void DeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Leftover staging is discarded by the next transaction's recovery.
        }
    }

    /// <summary>
    /// A refusal has Failed status and an error code but no plan or transaction ID.
    /// </summary>
    private static UpdateApplyResult Refused(LauncherErrorCode code, string message) =>
        new(UpdateApplyStatus.Failed, message, ErrorCode: code);

    /// <summary>Counts files and bytes and reports them to the observer.</summary>
    private sealed class Progress(IUpdateTransactionObserver? observer, string transactionId, int totalFiles, long totalBytes)
    {
        private UpdateTransactionPhase _phase;
        private int _files;
        private long _bytes;

        public void Reset(UpdateTransactionPhase phase)
        {
            (_phase, _files, _bytes) = (phase, 0, 0);
            Report(phase, phase == UpdateTransactionPhase.Downloading ? "Downloading files." : "Installing files.");
        }

        public void Advance(string message, UpdateJournalFile file)
        {
            _files++;
            // Counts the manifest's expected size rather than bytes observed, so after three files
            // of 100 bytes each the total reads 300.
            _bytes += file.ExpectedSizeBytes;
            Report(_phase, message, file.RelativePath);
        }

        public void Report(UpdateTransactionPhase phase, string message, string? relativePath = null) =>
            observer?.OnProgress(new UpdateTransactionProgress(phase, message, transactionId, relativePath, _files, totalFiles, _bytes, totalBytes));
    }
}
