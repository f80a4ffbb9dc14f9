/*
 * Read-only flags reporting whether an update is running, a mandatory update is pending or failed,
 * or recovery is pending.
 */
namespace Cyvaria.Launcher.Core.Client;

public interface IUpdateLaunchState
{
    bool IsOperationInProgress { get; }
    bool IsMandatoryUpdatePending { get; }

    bool HasFailedMandatoryUpdate { get; }

    bool HasPendingRecovery { get; }
}
