/*
 * Wraps a verified signed manifest together with the lowercase hex SHA-256 of its canonical bytes,
 * the unsigned-local flag, the verification time and the wire envelope. The only way to build an
 * instance is the internal Create factory. Create rejects null or empty canonical bytes and hashes
 * them, so every instance carries a 64-character digest.
 */
using System;
using System.Security.Cryptography;
using Cyvaria.Launcher.Update.Manifests;

namespace Cyvaria.Launcher.Update;

/// <summary>
/// Result of a successful manifest-signature verification.
/// </summary>
public sealed class AuthenticatedManifest
{
    /// <summary>
    /// The constructor is private so that callers cannot supply an arbitrary hash string; Create
    /// always computes it.
    /// </summary>
    private AuthenticatedManifest(
        SignedManifest manifest,
        string canonicalSha256,
        bool unsignedLocal,
        DateTimeOffset verifiedAtUtc,
        string envelope)
    {
        Manifest = manifest;
        CanonicalSha256 = canonicalSha256;
        IsUnsignedLocal = unsignedLocal;
        VerifiedAtUtc = verifiedAtUtc;
        Envelope = envelope;
    }

    public SignedManifest Manifest { get; }

    /// <summary>
    /// Lowercase SHA-256 of the verified canonical bytes.
    /// </summary>
    public string CanonicalSha256 { get; }

    public bool IsUnsignedLocal { get; }

    public DateTimeOffset VerifiedAtUtc { get; }

    /// <summary>
    /// Exact verified wire envelope.
    /// </summary>
    public string Envelope { get; }

    internal static AuthenticatedManifest Create(
        SignedManifest manifest,
        byte[] canonicalPayload,
        bool unsignedLocal,
        DateTimeOffset verifiedAtUtc,
        string envelope)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(canonicalPayload);
        // An empty array would still hash successfully, so it has to be rejected explicitly.
        if (canonicalPayload.Length == 0)
        {
            throw new ArgumentException("Verified canonical bytes are required.", nameof(canonicalPayload));
        }

        // Convert.ToHexString emits uppercase, so it is lowered to match the documented format; 32
        // digest bytes become 64 hex characters.
        string hash = Convert.ToHexString(SHA256.HashData(canonicalPayload)).ToLowerInvariant();
        return new AuthenticatedManifest(manifest, hash, unsignedLocal, verifiedAtUtc, envelope);
    }
}
