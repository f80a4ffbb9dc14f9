namespace Cyvaria.Launcher.Update.Manifests;

/// <summary>Signature algorithms accepted for a manifest.</summary>
public static class ManifestAlgorithms
{
    /// <summary>The only accepted manifest signature algorithm.</summary>
    public const string EcdsaP256Sha256 = "ECDSA-P256-SHA256";

    /// <summary>Returns whether the supplied algorithm is supported.</summary>
    public static bool IsAllowed(string algorithm) => string.Equals(algorithm, EcdsaP256Sha256, StringComparison.Ordinal);
}

/// <summary>
/// Release channel allowed by a manifest.
/// </summary>
public static class ManifestChannels
{
    /// <summary>Locally built manifests.</summary>
    public const string Local = "local";

    /// <summary>Pre-release builds.</summary>
    public const string Staging = "staging";

    /// <summary>The live channel.</summary>
    public const string Production = "production";

    /// <summary>Returns whether <paramref name="channel"/> names a supported channel.</summary>
    public static bool IsKnown(string channel) => channel is Local or Staging or Production;

    /// <summary>Returns whether a manifest on <paramref name="channel"/> may be offered to public users.</summary>
    public static bool IsDistribution(string channel) => channel is Staging or Production;
}

/// <summary>
/// Release component allowed by multi-component manifests.
/// </summary>
public static class ManifestComponents
{
    /// <summary>The game client.</summary>
    public const string Client = "client";

    /// <summary>The launcher itself.</summary>
    public const string Launcher = "launcher";

    /// <summary>Returns whether <paramref name="component"/> names a supported component.</summary>
    public static bool IsKnown(string component) => component is Client or Launcher;

    /// <summary>
    /// Returns the component a manifest carries, treating manifests below
    /// <see cref="SignedManifest.ComponentSchemaVersion"/> as <see cref="Client"/>.
    /// </summary>
    public static string EffectiveComponent(SignedManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Below schema 3 the Component property is ignored, so a schema 2 manifest that says
        // "launcher" still counts as client. At schema 3 or above, a missing component becomes an
        // empty string, which ManifestComponents.IsKnown rejects.
        return manifest.SchemaVersion < SignedManifest.ComponentSchemaVersion ? Client : manifest.Component ?? string.Empty;
    }
}

/// <summary>
/// A signed CYVARIA update manifest.
/// </summary>
public sealed class SignedManifest
{
    /// <summary>The only product identifier accepted by this client.</summary>
    public const string ProductId = "CYVARIA";

    /// <summary>Schema version of manifests published before component awareness existed.</summary>
    public const int LegacySchemaVersion = 2;

    /// <summary>Schema version that binds a manifest to a release component on top of <see cref="LegacySchemaVersion"/>.</summary>
    public const int ComponentSchemaVersion = 3;

    /// <summary>Newest schema version this client understands.</summary>
    public const int LatestSchemaVersion = ComponentSchemaVersion;

    /// <summary>The manifest schema.</summary>
    public int SchemaVersion { get; init; } = LegacySchemaVersion;

    /// <summary>Product identifier.</summary>
    public string Product { get; init; } = ProductId;

    /// <summary>
    /// Component the manifest belongs to, one of <see cref="ManifestComponents"/>.
    /// </summary>
    public string? Component { get; init; }

    public string ReleaseId { get; init; } = string.Empty;
    /// <summary>
    /// The default is empty, which neither ManifestChannels.IsKnown nor IsDistribution accepts, so
    /// a channel must be set explicitly.
    /// </summary>
    public string Channel { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public DateTimeOffset IssuedAtUtc { get; init; }
    public DateTimeOffset ExpiresAtUtc { get; init; }
    public string MinimumLauncherVersion { get; init; } = string.Empty;
    /// <summary>
    /// The default is empty, so a key identifier must be set explicitly.
    /// </summary>
    public string KeyId { get; init; } = string.Empty;
    /// <summary>
    /// The default is the only value ManifestAlgorithms.IsAllowed accepts, so a manifest built
    /// without setting this passes the algorithm check.
    /// </summary>
    public string SignatureAlgorithm { get; init; } = ManifestAlgorithms.EcdsaP256Sha256;
    public ManifestUpdatePolicy Policy { get; init; } = new();
    /// <summary>
    /// The default is an empty list rather than null, so code can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<SignedManifestFile> Files { get; init; } = [];
}

/// <summary>Direction policy embedded in a signed release manifest.</summary>
public sealed class ManifestUpdatePolicy
{
    /// <summary>
    /// The default is false, so a policy that does not set this does not allow downgrades.
    /// </summary>
    public bool AllowDowngrade { get; init; }
    /// <summary>
    /// Null means the policy sets no minimum version.
    /// </summary>
    public string? MinimumVersion { get; init; }
}

/// <summary>A regular file covered by a signed manifest.</summary>
public sealed class SignedManifestFile
{
    public string Path { get; init; } = string.Empty;
    public long SizeBytes { get; init; }
    public string Sha256 { get; init; } = string.Empty;
    public bool Executable { get; init; }
}

/// <summary>Machine-readable issue discovered while parsing, authenticating or validating a manifest.</summary>
public sealed record ManifestIssue(ManifestIssueCode Code, string Message);

/// <summary>Local security and policy context used when authenticating a manifest.</summary>
public sealed record ManifestVerificationContext(
    string ExpectedChannel,
    ManifestVersion LauncherVersion,
    ManifestVersion? InstalledVersion,
    DateTimeOffset UtcNow,
    bool AllowUnsignedLocalManifest = false,
    string ExpectedComponent = ManifestComponents.Client);
