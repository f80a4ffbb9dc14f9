/*
 * Types that carry update orchestration results to callers: a progress snapshot, event argument
 * classes for progress, state changes, failures and completion, and the orchestration options.
 * UpdatePlanToken binds a previewed plan to its authenticated manifest, trust snapshot, client
 * root and validity window. Its constructor and its binding data are internal, so outside code can
 * read the identifiers but cannot create or alter a token.
 */
using Cyvaria.Launcher.Core.Configuration;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.IO;
using Cyvaria.Launcher.Core.Time;
using Cyvaria.Launcher.Update.Manifests;

namespace Cyvaria.Launcher.Update;

/// <summary>
/// Counters and totals default to zero and ErrorCode to None, so a progress report built with only
/// a state and message carries no counts and no error.
/// </summary>
public sealed record UpdateProgress(
    UpdateOrchestrationState State,
    string Message,
    string? Version = null,
    string? TransactionId = null,
    string? RelativePath = null,
    int CompletedFiles = 0,
    int TotalFiles = 0,
    long CompletedBytes = 0,
    long TotalBytes = 0,
    LauncherErrorCode ErrorCode = LauncherErrorCode.None);

public sealed class UpdateProgressEventArgs : EventArgs
{
    public UpdateProgressEventArgs(UpdateProgress progress) => Progress = progress;

    public UpdateProgress Progress { get; }
}

public sealed class UpdateStateChangedEventArgs : EventArgs
{
    public UpdateStateChangedEventArgs(
        UpdateOrchestrationState previousState,
        UpdateOrchestrationState state,
        string message)
    {
        PreviousState = previousState;
        State = state;
        Message = message;
    }

    public UpdateOrchestrationState PreviousState { get; }
    public UpdateOrchestrationState State { get; }
    public string Message { get; }
}

/// <summary>
/// The apply and recovery results are optional and stay null when the failure happened before those
/// phases produced a result.
/// </summary>
public sealed class UpdateFailedEventArgs : EventArgs
{
    public UpdateFailedEventArgs(
        UpdateOrchestrationState state,
        string message,
        LauncherErrorCode errorCode,
        UpdateApplyResult? applyResult = null,
        UpdateRecoveryResult? recoveryResult = null)
    {
        State = state;
        Message = message;
        ErrorCode = errorCode;
        ApplyResult = applyResult;
        RecoveryResult = recoveryResult;
    }

    public UpdateOrchestrationState State { get; }
    public string Message { get; }
    public LauncherErrorCode ErrorCode { get; }
    public UpdateApplyResult? ApplyResult { get; }
    public UpdateRecoveryResult? RecoveryResult { get; }
}

public sealed class UpdateCompletedEventArgs : EventArgs
{
    public UpdateCompletedEventArgs(UpdateProgress progress, UpdateApplyResult applyResult)
    {
        Progress = progress;
        ApplyResult = applyResult;
    }

    public UpdateProgress Progress { get; }
    public UpdateApplyResult ApplyResult { get; }
}

/// <summary>
/// Inputs for the orchestration service.
/// </summary>
public sealed class UpdateOrchestrationOptions
{
    public string LauncherVersion { get; init; } = "0.5.0";
    public string? InstalledVersion { get; init; }

    public bool AllowUnsignedLocal { get; init; }

    /// <summary>
    /// Defaults to a ten-minute plan lifetime, recovery before each check and the default protected
    /// path list.
    /// </summary>
    public TimeSpan PlanMaxAge { get; init; } = TimeSpan.FromMinutes(10);
    public IReadOnlyList<string> ProtectedRoots { get; init; } = UpdateProtectedPaths.Default;
    public bool RecoverBeforeCheck { get; init; } = true;
}

/// <summary>
/// Opaque preview-to-apply authorization. Its data cannot be rebound to a
/// different client, channel, trust set, manifest digest or expired snapshot.
/// </summary>
public sealed class UpdatePlanToken
{
    /// <summary>
    /// Internal, so only code in this assembly can issue tokens.
    /// </summary>
    internal UpdatePlanToken(
        long sequence,
        AuthenticatedManifest manifest,
        UpdatePlan plan,
        UpdateTrustSnapshot trust,
        string clientRoot,
        DateTimeOffset issuedAtUtc,
        TimeSpan maxAge)
    {
        Sequence = sequence;
        Manifest = manifest;
        Plan = plan;
        Trust = trust;
        ClientRoot = clientRoot;
        IssuedAtUtc = issuedAtUtc;
        MaxAge = maxAge;
    }

    public long Sequence { get; }
    public DateTimeOffset IssuedAtUtc { get; }
    /// <summary>
    /// Derived on each read: a token issued at time T with a MaxAge of ten minutes is valid until T
    /// plus ten minutes.
    /// </summary>
    public DateTimeOffset ValidUntilUtc => IssuedAtUtc + MaxAge;
    /// <summary>
    /// Version, release id, manifest digest and trust fingerprint are read through from the
    /// internal manifest and trust objects rather than stored separately.
    /// </summary>
    public string Version => Manifest.Manifest.Version;
    public string ReleaseId => Manifest.Manifest.ReleaseId;
    public string ManifestSha256 => Manifest.CanonicalSha256;
    public string TrustFingerprint => Trust.Fingerprint;
    public UpdatePlan Plan { get; }
    /// <summary>
    /// Hidden from other assemblies, so consumers cannot swap in a different manifest, trust
    /// snapshot or client root after issue.
    /// </summary>
    internal AuthenticatedManifest Manifest { get; }
    internal UpdateTrustSnapshot Trust { get; }
    internal string ClientRoot { get; }
    internal TimeSpan MaxAge { get; }
}
