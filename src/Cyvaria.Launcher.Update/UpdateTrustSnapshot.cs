/*
 * Builds an immutable summary of a TrustState with a SHA-256 fingerprint, so two trust states can
 * be compared through a single string. Create writes canonical newline-separated text and hashes
 * its UTF-8 bytes. That text holds a domain tag, both sequence numbers, the last-known time in
 * UTC, each added key and each revoked id.
 */
using System.Security.Cryptography;
using System.Text;

namespace Cyvaria.Launcher.Update;

public sealed class UpdateTrustSnapshot
{
    /// <summary>
    /// Prefixed to the hashed text so this fingerprint is tied to this format and tag.
    /// </summary>
    private const string FingerprintDomain = "cyvaria-trust-snapshot-v1";

    private UpdateTrustSnapshot(
        long rotationSequence,
        long revocationSequence,
        DateTimeOffset lastKnownUtc,
        IReadOnlyList<string> addedKeyIds,
        IReadOnlyList<string> revokedKeyIds,
        string fingerprint)
    {
        RotationSequence = rotationSequence;
        RevocationSequence = revocationSequence;
        LastKnownUtc = lastKnownUtc;
        AddedKeyIds = addedKeyIds;
        RevokedKeyIds = revokedKeyIds;
        Fingerprint = fingerprint;
    }

    /// <summary>
    /// Computed once from TrustState.Empty and shared.
    /// </summary>
    public static UpdateTrustSnapshot Empty { get; } = Create(TrustState.Empty);

    public long RotationSequence { get; }

    public long RevocationSequence { get; }

    public DateTimeOffset LastKnownUtc { get; }

    public IReadOnlyList<string> AddedKeyIds { get; }

    public IReadOnlyList<string> RevokedKeyIds { get; }

    public string Fingerprint { get; }

    public static UpdateTrustSnapshot Create(TrustState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Ordinal sorting keeps both the lists and the fingerprint independent of input order and
        // culture.
        var added = state.AddedKeys.Select(key => key.KeyId).OrderBy(keyId => keyId, StringComparer.Ordinal).ToArray();
        var revoked = state.RevokedKeyIds.OrderBy(keyId => keyId, StringComparer.Ordinal).ToArray();
        var builder = new StringBuilder();
        builder.Append(FingerprintDomain).Append('\n');
        builder.Append(state.RotationSequence).Append('\n');
        builder.Append(state.RevocationSequence).Append('\n');
        // Converting to UTC first makes the same instant hash identically whatever its offset; "O"
        // is the round-trip format.
        builder.Append(state.LastKnownUtc.ToUniversalTime().ToString("O")).Append('\n');
        foreach (var key in state.AddedKeys.OrderBy(key => key.KeyId, StringComparer.Ordinal))
        {
            // The algorithm and public key are hashed as well as the id, so changing key material
            // under an unchanged id changes the fingerprint.
            builder
                .Append("added:")
                .Append(key.KeyId).Append(':')
                .Append(key.Algorithm).Append(':')
                .Append(key.PublicKeyBase64).Append('\n');
        }

        foreach (var revokedKeyId in revoked)
        {
            builder.Append("revoked:").Append(revokedKeyId).Append('\n');
        }

        // The result is 64 lowercase hex characters.
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()))).ToLowerInvariant();
        return new UpdateTrustSnapshot(state.RotationSequence, state.RevocationSequence, state.LastKnownUtc, added, revoked, fingerprint);
    }
}
