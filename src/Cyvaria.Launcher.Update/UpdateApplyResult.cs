/*
 * Result records for applying and for recovering an update, each pairing a status and message with
 * an optional transaction id and error code, and deriving Succeeded from the status alone.
 */
using Cyvaria.Launcher.Core.Errors;

namespace Cyvaria.Launcher.Update;

public sealed record UpdateApplyResult(
    UpdateApplyStatus Status,
    string Message,
    UpdatePlan? Plan = null,
    int FilesWritten = 0,
    string? TransactionId = null,
    bool RolledBack = false,
    LauncherErrorCode ErrorCode = LauncherErrorCode.None)
{
    /// <summary>
    /// Applied and NoPatchRequired both count as success, so finding nothing to patch is not
    /// treated as an error.
    /// </summary>
    public bool Succeeded => Status is UpdateApplyStatus.Applied or UpdateApplyStatus.NoPatchRequired;
}

public sealed record UpdateRecoveryResult(
    UpdateRecoveryStatus Status,
    string Message,
    string? TransactionId = null,
    LauncherErrorCode ErrorCode = LauncherErrorCode.None)
{
    /// <summary>
    /// Every recovery status except Failed counts as success.
    /// </summary>
    public bool Succeeded => Status is not UpdateRecoveryStatus.Failed;
}
