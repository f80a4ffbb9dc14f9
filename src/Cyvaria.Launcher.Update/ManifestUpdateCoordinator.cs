/*
 * Turns one transport fetch into an authenticated manifest or a structured failure. ResolveAsync
 * runs in a fixed order: clock check, fetch, key ring construction, an early revocation check on
 * the raw envelope, strict signature verification, a second revocation check, recording the
 * verification time, and finally wrapping the result. The trust manager is optional; without it
 * the clock, revocation and recording steps are skipped and the injected verifier is used
 * directly. Fetch and verification failures go through two mapping helpers that translate
 * lower-level codes into resolution statuses and log a warning. Disposing the coordinator disposes
 * the transport if the transport is disposable.
 */
using Cyvaria.Launcher.Core.Diagnostics;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Update.Manifests;
using Cyvaria.Launcher.Update.Transport;

namespace Cyvaria.Launcher.Update;

/// <summary>
/// Fetches, authenticates and trust-checks an update manifest.
/// </summary>
/// <remarks>
/// This coordinator never decides that a manifest is safe merely because bytes were
/// retrieved. Every manifest passes through the strict verifier before it is returned
/// as authenticated.
/// </remarks>
public sealed class ManifestUpdateCoordinator : IDisposable
{
    private readonly IManifestTransport _transport;
    private readonly SignedManifestVerifier _verifier;
    /// <summary>
    /// When null, clock consistency, key revocation and verification-time recording are all
    /// skipped.
    /// </summary>
    private readonly TrustManager? _trust;
    private readonly ILauncherLogger? _logger;

    public ManifestUpdateCoordinator(
        IManifestTransport transport,
        SignedManifestVerifier verifier,
        TrustManager? trust = null,
        ILauncherLogger? logger = null)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _trust = trust;
        _logger = logger;
    }

    /// <summary>
    /// Retrieves and authenticates the manifest for the requested channel and minimum
    /// version.
    /// </summary>
    /// <remarks>
    /// The method returns a structured failure rather than throwing for expected update
    /// problems. Operational callers can therefore distinguish server outages, attacks,
    /// expired metadata and clock problems without parsing logs.
    /// </remarks>
    public async Task<ManifestResolutionResult> ResolveAsync(
        ManifestVerificationContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Runs before any network traffic, so a rolled-back clock blocks the fetch itself and not
        // just the result.
        if (_trust is not null && !_trust.IsClockConsistent(context.UtcNow))
        {
            return Failure(
                ManifestResolutionStatus.ClockRollback,
                "The system clock is earlier than the last trusted time; update checks are blocked.");
        }

        ManifestFetchResult fetch;

        try
        {
            // Only cancellation is caught here, and it becomes a Cancelled result; any other
            // exception from the transport propagates to the caller.
            fetch = await _transport.FetchAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return Failure(
                ManifestResolutionStatus.Cancelled,
                "The manifest request was cancelled.");
        }

        if (!fetch.Succeeded)
        {
            return MapFetchFailure(fetch);
        }

        TrustedKeyRing? keyRing;

        try
        {
            // Built after a successful fetch and stays null without a trust manager. A
            // LauncherException from the trust state becomes TrustStateFailed rather than a thrown
            // error.
            keyRing = _trust?.CreateEffectiveKeyRing();
        }
        catch (LauncherException exception)
        {
            return Failure(
                ManifestResolutionStatus.TrustStateFailed,
                exception.Message);
        }

        // The envelope is parsed only to read the key id before full verification, so a revoked
        // key is reported as KeyRevoked instead of as a verification issue. If parsing fails, this
        // check is skipped and the verifier reports the problem.
        var envelopeResult = ManifestJson.ParseEnvelope(fetch.Content);

        if (_trust is not null
            && envelopeResult.Succeeded
            && _trust.IsRevoked(envelopeResult.Manifest.KeyId))
        {
            return Failure(
                ManifestResolutionStatus.KeyRevoked,
                "The manifest was signed by a revoked key.");
        }

        ManifestVerificationResult verification;

        // With a key ring, a new verifier is built on every call over the effective ring; the
        // injected _verifier is used only when there is no trust manager.
        if (keyRing is null)
        {
            verification = _verifier.Verify(fetch.Content, context);
        }
        else
        {
            verification = new SignedManifestVerifier(keyRing).Verify(fetch.Content, context);
        }

        if (!verification.Succeeded)
        {
            return MapVerificationFailure(verification);
        }

        // Verification reported success, so the manifest is expected to be present.
        var manifest = verification.Manifest!;

        if (_trust is not null)
        {
            // Checks revocation again on the verified manifest's key id, which also covers the
            // case where the early envelope parse failed.
            if (_trust.IsRevoked(manifest.KeyId))
            {
                return Failure(
                    ManifestResolutionStatus.KeyRevoked,
                    "The manifest was signed by a revoked key.");
            }

            try
            {
                // Recorded only after every check has passed. A ManifestClockRollback error code
                // maps to ClockRollback, and any other LauncherException maps to ReplayDetected.
                _trust.RecordSuccessfulVerification(context.UtcNow);
            }
            catch (LauncherException exception)
            {
                return Failure(
                    exception.Code == LauncherErrorCode.ManifestClockRollback
                        ? ManifestResolutionStatus.ClockRollback
                        : ManifestResolutionStatus.ReplayDetected,
                    exception.Message);
            }
        }

        // Bundles the canonical payload, the unsigned-local flag, the verification time and the
        // raw fetched bytes with the manifest.
        var authenticated = AuthenticatedManifest.Create(
            manifest,
            verification.CanonicalPayload!,
            verification.IsUnsignedLocal,
            context.UtcNow,
            fetch.Content);

        _logger?.Log(
            LogLevel.Information,
            "The update manifest was authenticated.",
            properties: new Dictionary<string, object?>
            {
                ["releaseId"] = manifest.ReleaseId,
                ["channel"] = manifest.Channel,
                ["version"] = manifest.Version,
                ["attempts"] = fetch.Attempts
            });

        return ManifestResolutionResult.Success(authenticated);
    }

    public void Dispose()
    {
        (_transport as IDisposable)?.Dispose();
    }

    private ManifestResolutionResult MapFetchFailure(ManifestFetchResult fetch)
    {
        // InvalidRequest, HttpError, TransportFailure and any unlisted fetch status all become
        // TransportFailed.
        var status = fetch.Status switch
        {
            ManifestFetchStatus.Cancelled => ManifestResolutionStatus.Cancelled,
            ManifestFetchStatus.Timeout => ManifestResolutionStatus.Timeout,
            ManifestFetchStatus.HostNotAllowed => ManifestResolutionStatus.HostNotAllowed,
            ManifestFetchStatus.RedirectRejected => ManifestResolutionStatus.RedirectRejected,
            ManifestFetchStatus.ResponseTooLarge => ManifestResolutionStatus.ResponseTooLarge,
            ManifestFetchStatus.InvalidResponse => ManifestResolutionStatus.InvalidResponse,
            ManifestFetchStatus.InvalidRequest or
            ManifestFetchStatus.HttpError or
            ManifestFetchStatus.TransportFailure => ManifestResolutionStatus.TransportFailed,
            _ => ManifestResolutionStatus.TransportFailed
        };

        // The log records the fetch status name, HTTP code and attempt count, but the returned
        // message is the transport's own text.
        _logger?.Log(
            LogLevel.Warning,
            "The update manifest could not be retrieved.",
            properties: new Dictionary<string, object?>
            {
                ["status"] = fetch.Status.ToString(),
                ["httpStatus"] = fetch.HttpStatusCode,
                ["attempts"] = fetch.Attempts
            });

        return Failure(status, fetch.Message);
    }

    private ManifestResolutionResult MapVerificationFailure(
        ManifestVerificationResult verification)
    {
        // Only the first issue decides the status, so a failed verification is expected to carry
        // at least one issue. The full list is still attached to the result.
        var firstIssue = verification.Issues[0];

        // For example, Expired, NotYetValid and LifetimeTooLong all report as Expired. Issue codes
        // not listed here report as ManifestInvalid.
        var status = firstIssue.Code switch
        {
            ManifestIssueCode.SignatureMissing or
            ManifestIssueCode.UnsignedNotAllowed or
            ManifestIssueCode.SignatureMalformed or
            ManifestIssueCode.AlgorithmNotAllowed or
            ManifestIssueCode.KeyAlgorithmMismatch or
            ManifestIssueCode.SignatureInvalid
                => ManifestResolutionStatus.SignatureInvalid,

            ManifestIssueCode.KeyUnknown
                => ManifestResolutionStatus.UntrustedKey,

            ManifestIssueCode.Expired or
            ManifestIssueCode.NotYetValid or
            ManifestIssueCode.LifetimeTooLong
                => ManifestResolutionStatus.Expired,

            ManifestIssueCode.ChannelInvalid or
            ManifestIssueCode.ChannelMismatch
                => ManifestResolutionStatus.ChannelMismatch,

            ManifestIssueCode.DowngradeRejected
                => ManifestResolutionStatus.DowngradeRejected,

            ManifestIssueCode.ReplayDetected
                => ManifestResolutionStatus.ReplayDetected,

            ManifestIssueCode.ClockRollback
                => ManifestResolutionStatus.ClockRollback,

            ManifestIssueCode.KeyRevoked
                => ManifestResolutionStatus.KeyRevoked,

            _ => ManifestResolutionStatus.ManifestInvalid
        };

        _logger?.Log(
            LogLevel.Warning,
            "The update manifest failed authentication.",
            properties: new Dictionary<string, object?>
            {
                ["issue"] = firstIssue.Code.ToString()
            });

        return Failure(status, firstIssue.Message, verification.Issues);
    }

    /// <summary>
    /// Thin wrapper so the call sites in this class stay short.
    /// </summary>
    private static ManifestResolutionResult Failure(
        ManifestResolutionStatus status,
        string message,
        IReadOnlyList<ManifestIssue>? issues = null)
    {
        return ManifestResolutionResult.Failure(status, message, issues);
    }
}
