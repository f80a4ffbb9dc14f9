namespace Cyvaria.Launcher.Auxiliary.SelfUpdate;

/// <summary>The updater's exit codes. 10, 15 and 99 are returned by the updater program itself.</summary>
public enum SelfUpdateExitCode
{
    Succeeded = 0,
    UpToDate = 1,
    Busy = 2,
    RequestInvalid = 3,
    RequestReplayed = 4,
    LauncherStillRunning = 5,
    RecoveryPending = 6,
    BaselineMissing = 7,
    ManifestRejected = 8,
    BindingMismatch = 9,
    ReleaseQuarantined = 11,
    ApplyFailedRolledBack = 12,
    ApplyFailedPreserved = 13,
    RolledBackAfterFailedStart = 14,
    StartRollbackFailed = 16,
    RestartFailed = 17,
    Unexpected = 18
}

public enum SelfUpdateStage
{
    WaitingForLauncher,
    Checking,
    Downloading,
    Installing,
    Restarting
}

/// <summary>Watches the launcher process around a self-update.</summary>
public interface ILauncherProcessMonitor
{
    Task<bool> WaitForExitAsync(int processId, DateTimeOffset? startUtc, TimeSpan timeout, CancellationToken cancellationToken);

    bool IsLauncherRunning();

    Task<bool> WaitForHealthAsync(string markerPath, int processId, TimeSpan timeout, CancellationToken cancellationToken);

    void Terminate(int processId);
}

/// <summary>Starts the launcher again after a self-update.</summary>
public interface ILauncherRestarter
{
    /// <returns>The started process id.</returns>
    int Start(string executablePath, string arguments, string workingDirectory);
}
