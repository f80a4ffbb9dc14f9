namespace Cyvaria.Launcher.Update;

/// <summary>The legacy update check used by the launcher shell.</summary>
public interface IUpdateService
{
    Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default);
}

public enum UpdateCheckStatus
{
    Disabled,
    NotConfigured,
    UpToDate,
    UpdateAvailable,
    Failed
}

/// <summary>A single-file download service.</summary>
public interface IDownloadService
{
    Task<DownloadResult> DownloadAsync(DownloadRequest request, CancellationToken cancellationToken = default);
}

public enum DownloadOutcome
{
    Succeeded,
    Disabled,
    Failed,
    Cancelled
}

/// <summary>How download URIs are formed: by relative path, or by content hash under <c>blobs/</c>.</summary>
public enum UpdateDownloadAddressing
{
    /// <summary>
    /// Files are addressed by relative path under BaseUri.
    /// </summary>
    Flat,
    ContentAddressed
}

public enum UpdateApplyStatus
{
    Applied,
    NoPatchRequired,
    Failed
}

/// <summary>
/// Several members match ManifestFetchStatus results from the transport; TransportFailed
/// corresponds to TransportFailure.
/// </summary>
public enum ManifestResolutionStatus
{
    Succeeded,
    Cancelled,
    HostNotAllowed,
    ResponseTooLarge,
    SignatureInvalid,
    Expired,
    ChannelMismatch,
    DowngradeRejected,
    UntrustedKey,
    KeyRevoked,
    ClockRollback,
    ReplayDetected,
    TrustStateFailed,
    TransportFailed,
    RedirectRejected,
    Timeout,
    InvalidResponse,
    ManifestInvalid
}

/// <summary>Persists the local trust state.</summary>
public interface ITrustStateStore
{
    /// <summary>
    /// Null means no saved state, which TrustManager treats as TrustState.Empty.
    /// </summary>
    TrustState? Load();
    /// <summary>
    /// TrustManager always passes a complete state built with "with", never a partial update.
    /// </summary>
    void Save(TrustState state);
}

/// <summary>A manifest signing key added to the trust state by a verified rotation.</summary>
public sealed record PersistedTrustKey(string KeyId, string Algorithm, string PublicKeyBase64);

/// <summary>Persists the journal of the update transaction in progress.</summary>
public interface IUpdateJournalStore
{
    UpdateJournal? Load();
    void Save(UpdateJournal journal);
    void Clear();
}

/// <summary>Tells whether the game client is running, so its files are not changed under it.</summary>
public interface IClientRunningDetector
{
    bool IsRunning();
}

/// <summary>The points of an update transaction at which a fault can be injected (tests, drills).</summary>
public enum UpdateFaultPhase
{
    BeforeDownload,
    AfterDownload,
    BeforeBackup,
    BeforeCommit,
    AfterCommit,
    BeforeReceipt,
    BeforeRollback
}

/// <summary>Called by the transaction engine at each <see cref="UpdateFaultPhase"/>.</summary>
public interface IUpdateFaultInjector
{
    void OnPhase(UpdateFaultPhase phase, string? relativePath = null);
}

/// <summary>Gets the last word before the first client file changes.</summary>
public interface IUpdateTransactionGuard
{
    void OnBeforeCommit(AuthenticatedManifest manifest);
}

/// <summary>Receives the progress of an update transaction.</summary>
public interface IUpdateTransactionObserver
{
    void OnProgress(UpdateTransactionProgress progress);
}

/// <summary>The update state machine as the launcher shell sees it.</summary>
public interface IUpdateOrchestrator
{
    event EventHandler<UpdateStateChangedEventArgs>? StateChanged;
    event EventHandler<UpdateProgressEventArgs>? ProgressChanged;
    event EventHandler<UpdateFailedEventArgs>? Failed;
    event EventHandler<UpdateCompletedEventArgs>? Completed;

    UpdateOrchestrationState CurrentState { get; }
    bool HasPendingRecovery { get; }

    Task<UpdateOrchestrationResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default);
    Task<UpdateOrchestrationResult> ApplyAsync(UpdatePlanToken token, CancellationToken cancellationToken = default);
    Task<UpdateOrchestrationResult> RecoverAsync(CancellationToken cancellationToken = default);
}
