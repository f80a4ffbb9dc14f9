namespace Cyvaria.Launcher.Update;

/// <summary>The persisted trust state: accepted authorizations, added keys and revoked key ids.</summary>
public sealed record TrustState
{
    public IReadOnlyList<SignedTrustAuthorization> Authorizations { get; init; } = Array.Empty<SignedTrustAuthorization>();

    public int SchemaVersion { get; init; } = 1;

    public long RotationSequence { get; init; }

    public long RevocationSequence { get; init; }

    /// <summary>
    /// The default is DateTimeOffset.MinValue, which makes every clock consistent until the first
    /// save.
    /// </summary>
    public DateTimeOffset LastKnownUtc { get; init; }

    public IReadOnlyList<PersistedTrustKey> AddedKeys { get; init; } = Array.Empty<PersistedTrustKey>();

    public IReadOnlyList<string> RevokedKeyIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// One shared instance serves as the empty state. Updates produce copies via "with", so it is
    /// never modified.
    /// </summary>
    public static TrustState Empty { get; } = new TrustState();
}

/// <summary>A signed trust authority document.</summary>
public sealed record SignedTrustAuthorization(string Kind, string Document);
