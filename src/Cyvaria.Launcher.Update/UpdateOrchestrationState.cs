/*
 * States of the overall update flow, from Idle to Completed or Failed.
 */
namespace Cyvaria.Launcher.Update;

public enum UpdateOrchestrationState
{
    Idle,
    Checking,
    UpdateAvailable,
    Downloading,
    Verifying,
    Applying,
    Recovering,
    RollingBack,
    Completed,
    Failed
}
