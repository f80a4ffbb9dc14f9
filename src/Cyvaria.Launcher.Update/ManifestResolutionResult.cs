/*
 * Holds the outcome of resolving an update manifest: a status, a message, and either the
 * authenticated manifest on success or the list of issues on failure. Succeeded and ErrorCode are
 * both derived from the status alone, and the two factories fill in the other fields.
 */
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Update.Manifests;

namespace Cyvaria.Launcher.Update;

/// <summary>
/// Describes the outcome of manifest retrieval and authentication.
/// </summary>
public sealed record ManifestResolutionResult(
    ManifestResolutionStatus Status,
    string Message,
    AuthenticatedManifest? Manifest = null,
    IReadOnlyList<ManifestIssue>? Issues = null)
{
    public bool Succeeded => Status == ManifestResolutionStatus.Succeeded;

    /// <summary>
    /// Timeout, rejected redirects, invalid responses and plain transport failures all collapse
    /// into ManifestTransportFailed. Any status not listed here, such as ManifestInvalid, maps to
    /// SignatureInvalid.
    /// </summary>
    public LauncherErrorCode ErrorCode => Status switch
    {
        ManifestResolutionStatus.Succeeded => LauncherErrorCode.None,
        ManifestResolutionStatus.Cancelled => LauncherErrorCode.Cancelled,
        ManifestResolutionStatus.HostNotAllowed =>
            LauncherErrorCode.ManifestHostNotAllowed,
        ManifestResolutionStatus.ResponseTooLarge =>
            LauncherErrorCode.ManifestResponseTooLarge,
        ManifestResolutionStatus.SignatureInvalid =>
            LauncherErrorCode.SignatureInvalid,
        ManifestResolutionStatus.Expired =>
            LauncherErrorCode.ManifestExpired,
        ManifestResolutionStatus.ChannelMismatch =>
            LauncherErrorCode.ManifestChannelMismatch,
        ManifestResolutionStatus.DowngradeRejected =>
            LauncherErrorCode.ManifestDowngrade,
        ManifestResolutionStatus.UntrustedKey =>
            LauncherErrorCode.ManifestUntrustedKey,
        ManifestResolutionStatus.KeyRevoked =>
            LauncherErrorCode.ManifestKeyRevoked,
        ManifestResolutionStatus.ClockRollback =>
            LauncherErrorCode.ManifestClockRollback,
        ManifestResolutionStatus.ReplayDetected =>
            LauncherErrorCode.ManifestReplayDetected,
        ManifestResolutionStatus.TrustStateFailed =>
            LauncherErrorCode.StateInvalid,
        ManifestResolutionStatus.TransportFailed or
        ManifestResolutionStatus.RedirectRejected or
        ManifestResolutionStatus.Timeout or
        ManifestResolutionStatus.InvalidResponse =>
            LauncherErrorCode.ManifestTransportFailed,
        _ => LauncherErrorCode.SignatureInvalid
    };

    /// <summary>
    /// Success is the factory that attaches a manifest, so callers reading Manifest after Succeeded
    /// depend on results being built this way.
    /// </summary>
    public static ManifestResolutionResult Success(
        AuthenticatedManifest manifest)
    {
        return new ManifestResolutionResult(
            ManifestResolutionStatus.Succeeded,
            "The update manifest was authenticated.",
            manifest);
    }

    /// <summary>
    /// Leaves Manifest null; the issues list is optional and stays null when the failure did not
    /// come from verification.
    /// </summary>
    public static ManifestResolutionResult Failure(
        ManifestResolutionStatus status,
        string message,
        IReadOnlyList<ManifestIssue>? issues = null)
    {
        return new ManifestResolutionResult(status, message, null, issues);
    }
}
