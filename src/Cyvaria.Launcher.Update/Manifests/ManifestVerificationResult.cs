using Cyvaria.Launcher.Core.Errors;

namespace Cyvaria.Launcher.Update.Manifests;

/// <summary>
/// Carries the outcome of a manifest's cryptographic verification together with every issue found.
/// </summary>
/// <remarks>
/// Verification reports all discovered issues rather than failing fast, which lets diagnostics describe
/// the whole problem.
/// </remarks>
public sealed class ManifestVerificationResult
{
    private ManifestVerificationResult(
        SignedManifest manifest,
        IReadOnlyList<ManifestIssue> issues,
        byte[] canonicalPayload,
        bool signatureVerified,
        bool isUnsignedLocal)
    {
        Manifest = manifest;
        Issues = issues;
        CanonicalPayload = canonicalPayload;
        SignatureVerified = signatureVerified;
        IsUnsignedLocal = isUnsignedLocal;
    }

    /// <summary>Gets a value indicating whether the manifest passed signing and content validation.</summary>
    public bool Succeeded => Issues.Count == 0;

    /// <summary>Gets the manifest that was evaluated, or <c>null</c> when the envelope was malformed.</summary>
    public SignedManifest? Manifest { get; }

    /// <summary>Gets the issues found during verification; empty when <see cref="Succeeded"/> is true.</summary>
    public IReadOnlyList<ManifestIssue> Issues { get; }

    /// <summary>Gets the canonical payload bytes that were covered by the signature.</summary>
    public byte[]? CanonicalPayload { get; }

    /// <summary>Gets a value indicating whether a trusted key verified the manifest signature.</summary>
    public bool SignatureVerified { get; }

    /// <summary>Gets a value indicating whether the manifest was accepted without a signature.</summary>
    public bool IsUnsignedLocal { get; }

    /// <summary>Creates a successful verification result.</summary>
    public static ManifestVerificationResult Success(
        SignedManifest manifest,
        byte[] canonicalPayload,
        bool signatureVerified,
        bool isUnsignedLocal)
    {
        // Success always carries an empty issue list, because Succeeded is derived only from
        // Issues.Count.
        return new ManifestVerificationResult(manifest, [], canonicalPayload, signatureVerified, isUnsignedLocal);
    }

    /// <summary>Creates a failed verification result from the supplied issues.</summary>
    public static ManifestVerificationResult Failure(
        SignedManifest? manifest,
        IReadOnlyList<ManifestIssue> issues,
        byte[]? canonicalPayload = null)
    {
        ArgumentNullException.ThrowIfNull(issues);

        // A failure with no issues would report Succeeded as true, so it is rejected here.
        if (issues.Count == 0)
        {
            throw new ArgumentException("A failure result requires at least one issue.", nameof(issues));
        }

        // A failure never reports a verified signature or unsigned-local acceptance, whatever the
        // caller passes.
        return new ManifestVerificationResult(manifest, issues, canonicalPayload, signatureVerified: false, isUnsignedLocal: false);
    }

    /// <summary>Throws the launcher error corresponding to the first reported issue when verification failed.</summary>
    /// <exception cref="LauncherException">Thrown when the manifest did not pass verification.</exception>
    public void ThrowIfFailed()
    {
        if (Succeeded)
        {
            return;
        }

        // Only the first issue decides the thrown error code, so issue order matters. Indexing is
        // in range because a failed result always holds at least one issue.
        var first = Issues[0];
        throw new LauncherException(MapErrorCode(first.Code), first.Message);
    }

    /// <summary>Maps a manifest issue code to the launcher's public error code.</summary>
    public static LauncherErrorCode MapErrorCode(ManifestIssueCode code)
    {
        // Any code without an explicit arm, including newly added ones, maps to ManifestInvalid.
        return code switch
        {
            ManifestIssueCode.Expired or ManifestIssueCode.NotYetValid or ManifestIssueCode.LifetimeTooLong
                => LauncherErrorCode.ManifestExpired,
            ManifestIssueCode.ChannelInvalid or ManifestIssueCode.ChannelMismatch
                => LauncherErrorCode.ManifestChannelMismatch,
            ManifestIssueCode.DowngradeRejected
                => LauncherErrorCode.ManifestDowngrade,
            ManifestIssueCode.ManifestTooLarge or ManifestIssueCode.FileCountInvalid or ManifestIssueCode.TotalSizeExceeded
                => LauncherErrorCode.ManifestLimitExceeded,
            ManifestIssueCode.KeyUnknown or ManifestIssueCode.KeyComponentNotAllowed
                => LauncherErrorCode.ManifestUntrustedKey,
            ManifestIssueCode.KeyRevoked => LauncherErrorCode.ManifestKeyRevoked,
            ManifestIssueCode.ReplayDetected => LauncherErrorCode.ManifestReplayDetected,
            ManifestIssueCode.ClockRollback => LauncherErrorCode.ManifestClockRollback,
            ManifestIssueCode.SignatureMissing or ManifestIssueCode.UnsignedNotAllowed or ManifestIssueCode.SignatureMalformed
                or ManifestIssueCode.AlgorithmNotAllowed or ManifestIssueCode.KeyAlgorithmMismatch
                or ManifestIssueCode.SignatureInvalid or ManifestIssueCode.RotationInvalid
                or ManifestIssueCode.RotationExpired or ManifestIssueCode.RotationUnauthorized
                => LauncherErrorCode.SignatureInvalid,
            _ => LauncherErrorCode.ManifestInvalid,
        };
    }
}
