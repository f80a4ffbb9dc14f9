/*
 * Holds the outcome of parsing or validating a manifest: either a manifest with its signature, or
 * a list of issues.
 */
namespace Cyvaria.Launcher.Update.Manifests;

/// <summary>Result of parsing or validating a signed manifest.</summary>
public sealed class ManifestParseResult
{
    private ManifestParseResult(
        SignedManifest? manifest,
        string? signatureBase64,
        IReadOnlyList<ManifestIssue> issues)
    {
        Manifest = manifest;
        SignatureBase64 = signatureBase64;
        Issues = issues;
    }

    /// <summary>
    /// Success is decided only by the issue count, not by whether a manifest is present.
    /// </summary>
    public bool Succeeded => Issues.Count == 0;
    public SignedManifest? Manifest { get; }
    public string? SignatureBase64 { get; }
    public IReadOnlyList<ManifestIssue> Issues { get; }
    /// <summary>
    /// The empty issue list is what makes Succeeded true.
    /// </summary>
    public static ManifestParseResult Success(SignedManifest manifest, string signatureBase64) =>
        new(manifest, signatureBase64, []);
    /// <summary>
    /// Failure leaves both Manifest and SignatureBase64 null.
    /// </summary>
    public static ManifestParseResult Failure(IReadOnlyList<ManifestIssue> issues) =>
        new(null, null, issues);
}
