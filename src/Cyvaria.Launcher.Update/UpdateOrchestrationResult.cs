using Cyvaria.Launcher.Core.Errors;

namespace Cyvaria.Launcher.Update
{
    /// <summary>
    /// Complete outcome of one preview/apply/rollback process,
    /// including problems that reactivated the previous version.
    /// </summary>
    public sealed record UpdateOrchestrationResult(
        UpdateOrchestrationState State,
        string Message,
        UpdatePlanToken? Token = null,
        UpdatePlan? Plan = null,
        UpdateApplyResult? Apply = null,
        UpdateRecoveryResult? Recovery = null,
        LauncherErrorCode ErrorCode = LauncherErrorCode.None)
    {
        /// <summary>
        /// A preview that finds an update counts as success, like a completed apply; every other
        /// state, including ones that reactivated the previous version, is failure.
        /// </summary>
        public bool Succeeded =>
            State is UpdateOrchestrationState.UpdateAvailable
                or UpdateOrchestrationState.Completed;

        public bool UpdateAvailable => State == UpdateOrchestrationState.UpdateAvailable;
    }
}
