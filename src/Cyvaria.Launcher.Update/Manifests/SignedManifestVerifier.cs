/*
 * Turns raw manifest JSON into a ManifestVerificationResult in three stages: parse the envelope,
 * settle the signature question, then run SignedManifestValidator on the content. The signature is
 * checked over canonical bytes regenerated from the parsed manifest, and those bytes travel with
 * the result. A signature-stage failure returns before content validation, so its issues are never
 * mixed with content issues. Only a fully clean pass yields Success, which records whether the
 * signature was verified or the manifest was accepted unsigned.
 */
using System.Security.Cryptography;

namespace Cyvaria.Launcher.Update.Manifests;

/// <summary>
/// Verifies the cryptographic signature of a manifest envelope and then validates its content.
/// </summary>
/// <remarks>
/// The signature is checked over the exact canonical bytes recomputed from the parsed manifest, so a
/// manifest can never be verified against bytes the launcher did not also validate. Unsigned manifests are
/// rejected unless the context explicitly allows them and both the configured and declared channels are local.
/// </remarks>
public sealed class SignedManifestVerifier
{
    private readonly TrustedKeyRing _keyRing;
    private readonly SignedManifestValidator _validator;

    /// <summary>Initializes a verifier bound to a trusted key ring.</summary>
    public SignedManifestVerifier(TrustedKeyRing keyRing, SignedManifestValidator? validator = null)
    {
        _keyRing = keyRing ?? throw new ArgumentNullException(nameof(keyRing));
        // A default validator is created when none is supplied.
        _validator = validator ?? new SignedManifestValidator();
    }

    /// <summary>Verifies a manifest envelope and validates its content against the context.</summary>
    public ManifestVerificationResult Verify(string? manifestJson, ManifestVerificationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var envelope = ManifestJson.ParseEnvelope(manifestJson);
        if (!envelope.Succeeded)
        {
            // A malformed envelope yields no manifest, so the parser's issues form the whole
            // result.
            return ManifestVerificationResult.Failure(manifest: null, envelope.Issues);
        }

        var manifest = envelope.Manifest!;
        // Computed once and used for the signature check and both result kinds, so the verified
        // bytes and the returned bytes are the same array.
        var canonicalPayload = ManifestCanonicalizer.WritePayloadBytes(manifest);

        var issues = new List<ManifestIssue>();
        var signatureVerified = false;
        var unsignedAccepted = false;

        // Without a signature there are three outcomes: rejected because unsigned manifests are
        // not allowed, rejected because the channels are not local, or accepted with
        // unsignedAccepted set.
        if (envelope.SignatureBase64 is null)
        {
            if (!context.AllowUnsignedLocalManifest)
            {
                issues.Add(new ManifestIssue(ManifestIssueCode.SignatureMissing, "The manifest is not signed."));
            }
            else if (!string.Equals(context.ExpectedChannel, "local", StringComparison.Ordinal)
                || !string.Equals(manifest.Channel, "local", StringComparison.Ordinal))
            {
                issues.Add(new ManifestIssue(ManifestIssueCode.UnsignedNotAllowed, "Unsigned manifests are only accepted on the local channel."));
            }
            else
            {
                unsignedAccepted = true;
            }
        }
        else
        {
            VerifySignature(manifest, envelope.SignatureBase64, canonicalPayload, issues, out signatureVerified);
        }

        // Returning here keeps content validation from running on a manifest whose signature or
        // unsigned status was not accepted.
        if (issues.Count > 0)
        {
            return ManifestVerificationResult.Failure(manifest, issues, canonicalPayload);
        }

        issues.AddRange(_validator.Validate(manifest, context));
        if (issues.Count > 0)
        {
            return ManifestVerificationResult.Failure(manifest, issues, canonicalPayload);
        }

        // The two flags come from separate branches, so at most one of them is true.
        return ManifestVerificationResult.Success(manifest, canonicalPayload, signatureVerified, unsignedAccepted);
    }

    /// <summary>
    /// Each check adds a single issue and returns, so at most one issue comes out of this method;
    /// verified becomes true only after every check passes.
    /// </summary>
    private void VerifySignature(
        SignedManifest manifest,
        string signatureBase64,
        byte[] canonicalPayload,
        List<ManifestIssue> issues,
        out bool verified)
    {
        verified = false;

        if (!ManifestAlgorithms.IsAllowed(manifest.SignatureAlgorithm))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.AlgorithmNotAllowed, "The manifest declares an unauthorised signature algorithm."));
            return;
        }

        if (!_keyRing.TryGet(manifest.KeyId, out var key))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.KeyUnknown, $"The manifest signing key '{manifest.KeyId}' is not trusted."));
            return;
        }

        // The declared algorithm must match the trusted key's algorithm exactly.
        if (!string.Equals(key.Algorithm, manifest.SignatureAlgorithm, StringComparison.Ordinal))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.KeyAlgorithmMismatch, "The manifest algorithm does not match the pinned key algorithm."));
            return;
        }

        // A trusted key may still be limited to certain components, checked against the same
        // effective component the validator uses.
        var effectiveComponent = ManifestComponents.EffectiveComponent(manifest);
        if (!key.AllowsComponent(effectiveComponent))
        {
            issues.Add(new ManifestIssue(
                ManifestIssueCode.KeyComponentNotAllowed,
                $"The signing key '{key.KeyId}' is not authorised for the '{effectiveComponent}' component."));
            return;
        }

        // The signature must decode strictly from base64 to exactly 64 bytes, the fixed size of a
        // P-256 signature written as two 32-byte values.
        if (!ManifestJson.TryDecodeStrictBase64(signatureBase64, out var signatureBytes) || signatureBytes.Length != 64)
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.SignatureMalformed, "The manifest signature is not a valid 64-byte P-256 signature."));
            return;
        }

        // The key verifies the recomputed canonical payload, never the raw JSON text.
        if (!key.Verify(canonicalPayload, signatureBytes))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.SignatureInvalid, "The manifest signature does not match the canonical payload."));
            return;
        }

        verified = true;
    }
}
