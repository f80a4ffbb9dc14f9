/*
 * Derives every file and directory the launcher self-update uses from a single install root, so
 * each caller builds the same layout. The state folder sits under the install root, the
 * self-update folder under that, and nearly everything else inside the self-update folder; logs
 * sit directly under the state folder and the launcher executable directly in the install root.
 * For is the only way in and requires an absolute root, which it normalizes before anything is
 * derived. CreateTransactionOptions maps the layout onto the update engine's options, and
 * EnsureDirectories creates a subset of the directories.
 */
using Cyvaria.Launcher.Core.IO;
using Cyvaria.Launcher.Update;

namespace Cyvaria.Launcher.Auxiliary.SelfUpdate;

public sealed class LauncherSelfUpdatePaths
{
    public const string SelfUpdateFolderName = "self-update";
    public const string LauncherExecutableName = "Cyvaria.Launcher.exe";
    public const string UpdaterExecutableName = "Cyvaria.Launcher.Updater.exe";

    // Files the updater needs at run time; self-update stays disabled while any is missing.
    public static readonly IReadOnlyList<string> UpdaterRuntimeFiles =
    [
        UpdaterExecutableName,
        "Cyvaria.Launcher.Updater.dll",
        "Cyvaria.Launcher.Updater.runtimeconfig.json",
        "Cyvaria.Launcher.Updater.deps.json",
        "Cyvaria.Launcher.Auxiliary.dll",
        "Cyvaria.Launcher.Update.dll",
        "Cyvaria.Launcher.Core.dll"
    ];

    /// <summary>
    /// All paths are computed once here from the normalized root; for a root R the journal is R,
    /// then the state folder, then self-update, then update-journal.json.
    /// </summary>
    private LauncherSelfUpdatePaths(string installRoot)
    {
        InstallRoot = installRoot;
        StateRoot = Path.Combine(installRoot, UpdateIsolationPolicy.LauncherStateFolderName);
        SelfUpdateRoot = Path.Combine(StateRoot, SelfUpdateFolderName);
        StagingRoot = Path.Combine(SelfUpdateRoot, "staging");
        BackupRoot = Path.Combine(SelfUpdateRoot, "backups");
        DownloadRoot = Path.Combine(SelfUpdateRoot, "downloads");
        RunRoot = Path.Combine(SelfUpdateRoot, "run");
        ClaimsRoot = Path.Combine(SelfUpdateRoot, "claims");
        JournalFile = Path.Combine(SelfUpdateRoot, "update-journal.json");
        EngineLockFile = Path.Combine(SelfUpdateRoot, "update.lock");
        UpdaterLockFile = Path.Combine(SelfUpdateRoot, "updater.lock");
        RequestFile = Path.Combine(SelfUpdateRoot, "request.json");
        ResultFile = Path.Combine(SelfUpdateRoot, "result.json");
        InstalledStateFile = Path.Combine(SelfUpdateRoot, "installed-state.json");
        LogsDirectory = Path.Combine(StateRoot, "logs");
        HealthRoot = Path.Combine(SelfUpdateRoot, "health");
        PendingConfirmationFile = Path.Combine(SelfUpdateRoot, "pending-confirmation.json");
        PreviousStateFile = Path.Combine(SelfUpdateRoot, "previous-installed-state.json");
        ConfirmedRoot = Path.Combine(SelfUpdateRoot, "confirmed");
        QuarantineRoot = Path.Combine(SelfUpdateRoot, "quarantine");
        RemovedRoot = Path.Combine(SelfUpdateRoot, "rollback-removed");
        LauncherExecutable = Path.Combine(installRoot, LauncherExecutableName);
    }

    public string InstallRoot { get; }
    public string StateRoot { get; }
    public string SelfUpdateRoot { get; }
    public string StagingRoot { get; }
    public string BackupRoot { get; }
    public string DownloadRoot { get; }
    public string RunRoot { get; }
    public string ClaimsRoot { get; }
    public string JournalFile { get; }
    public string EngineLockFile { get; }
    public string UpdaterLockFile { get; }
    public string RequestFile { get; }
    public string ResultFile { get; }
    public string InstalledStateFile { get; }
    public string LogsDirectory { get; }
    public string HealthRoot { get; }
    public string PendingConfirmationFile { get; }
    public string PreviousStateFile { get; }
    public string ConfirmedRoot { get; }
    public string QuarantineRoot { get; }
    public string RemovedRoot { get; }

    /// <summary>
    /// The request id goes through SafePath.ValidateSimpleName before it is joined, and the marker
    /// is named id plus ".ok": request "abc" gives HealthRoot/abc.ok.
    /// </summary>
    public string HealthMarkerFor(string requestId) =>
        Path.Combine(HealthRoot, SafePath.ValidateSimpleName(requestId) + ".ok");

    /// <summary>
    /// Same pattern as HealthMarkerFor, with ".failed" under QuarantineRoot.
    /// </summary>
    public string QuarantineMarkerFor(string releaseId) =>
        Path.Combine(QuarantineRoot, SafePath.ValidateSimpleName(releaseId) + ".failed");
    public string LauncherExecutable { get; }

    /// <summary>
    /// Null, blank or relative roots are rejected with ArgumentException.
    /// </summary>
    public static LauncherSelfUpdatePaths For(string installRoot)
    {
        if (string.IsNullOrWhiteSpace(installRoot) || !Path.IsPathRooted(installRoot))
        {
            throw new ArgumentException("An absolute launcher installation root is required.", nameof(installRoot));
        }

        return new LauncherSelfUpdatePaths(SafePath.NormalizeRoot(installRoot));
    }

    /// <summary>
    /// Data and client roots are both the install root; the default free-space floor is 64 × 1024 ×
    /// 1024 = 67,108,864 bytes.
    /// </summary>
    public UpdateTransactionOptions CreateTransactionOptions(string channel, long minimumFreeSpaceBytes = 64L * 1024 * 1024) =>
        new()
        {
            DataRoot = InstallRoot,
            ClientRoot = InstallRoot,
            StagingRoot = StagingRoot,
            BackupRoot = BackupRoot,
            DownloadRoot = DownloadRoot,
            JournalFilePath = JournalFile,
            LockFilePath = EngineLockFile,
            ExpectedChannel = channel,
            ExpectedComponent = "launcher",
            TargetLayout = UpdateTargetLayout.LauncherInstallRoot,
            MinimumFreeSpaceBytes = minimumFreeSpaceBytes,
            ProtectedRoots = UpdateProtectedPaths.Default
        };

    /// <summary>
    /// Creates only these eight directories; staging, backup and download are not created here. For
    /// each one the ancestor chain is checked before creation and checked again relative to the
    /// install root after it.
    /// </summary>
    public void EnsureDirectories()
    {
        foreach (var directory in new[]
                 {
                     StateRoot, SelfUpdateRoot, ClaimsRoot, RunRoot, HealthRoot,
                     ConfirmedRoot, QuarantineRoot, RemovedRoot
                 })
        {
            SafePath.EnsurePathChainHasNoReparsePoints(directory);
            Directory.CreateDirectory(directory);
            SafePath.EnsureNoReparsePoints(InstallRoot, directory);
        }
    }
}
