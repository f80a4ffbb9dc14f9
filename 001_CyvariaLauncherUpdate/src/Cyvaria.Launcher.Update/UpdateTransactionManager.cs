using System.Text.Json;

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

public enum UpdateTargetLayout
{
    ClientSubdirectory,
    LauncherInstallRoot
}
