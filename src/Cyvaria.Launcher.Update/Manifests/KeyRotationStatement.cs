/*
 * Defines the fields of a signed statement that authorises a new manifest signing key, and the
 * result type that returns either an updated key ring with the accepted statement or the issues
 * that caused rejection. Defaults fill in the current schema version, statement type, product name
 * and algorithm name when a field is not set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyvaria.Launcher.Update.Manifests;

/// <summary>
/// A signed statement in which a trusted key authorises a new manifest signing key.
/// </summary>
public sealed class KeyRotationStatement
{
    public const int CurrentSchemaVersion = 2;
    public const string StatementType = "key-rotation";

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public long Sequence { get; init; } = 1;
    public string Type { get; init; } = StatementType;
    public string Product { get; init; } = "CYVARIA";
    public DateTimeOffset IssuedAtUtc { get; init; }
    public DateTimeOffset ExpiresAtUtc { get; init; }
    public string AuthorizedByKeyId { get; init; } = string.Empty;
    public string NewKeyId { get; init; } = string.Empty;
    public string NewAlgorithm { get; init; } = "ECDSA-P256-SHA256";
    public string NewPublicKeyBase64 { get; init; } = string.Empty;
}

/// <summary>Result of verifying a signed manifest-key rotation statement.</summary>
public sealed class KeyRotationVerificationResult
{
    private KeyRotationVerificationResult(
        TrustedKeyRing? keyRing,
        KeyRotationStatement? statement,
        IReadOnlyList<ManifestIssue> issues)
    {
        KeyRing = keyRing;
        Statement = statement;
        Issues = issues;
    }

    /// <summary>
    /// Success is judged only by whether any issues were recorded.
    /// </summary>
    public bool Succeeded => Issues.Count == 0;
    public TrustedKeyRing? KeyRing { get; }
    public KeyRotationStatement? Statement { get; }
    public IReadOnlyList<ManifestIssue> Issues { get; }

    public static KeyRotationVerificationResult Success(
        TrustedKeyRing keyRing,
        KeyRotationStatement statement)
        => new(keyRing, statement, Array.Empty<ManifestIssue>());

    /// <summary>
    /// Failure leaves both KeyRing and Statement null, so callers should check Succeeded before
    /// using them.
    /// </summary>
    public static KeyRotationVerificationResult Failure(params ManifestIssue[] issues)
        => new(null, null, issues);
}
