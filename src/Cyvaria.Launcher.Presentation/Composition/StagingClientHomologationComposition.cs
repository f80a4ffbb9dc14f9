/*
 * Builds an update-only composition pinned to one staging host. It resolves every configured path
 * to full form and requires each to sit under the approved root, checks the manifest and download
 * URIs for an exact host and path, and loads a one-key trust anchor from a key document whose
 * identity and key hash must match the expected values. The result is fixed launcher options with
 * launch turned off, passed to LauncherUpdateComposition.Create. Failed preconditions here throw
 * InvalidOperationException instead of returning a Disabled result.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cyvaria.Launcher.Core.Configuration;
using Cyvaria.Launcher.Core.Diagnostics;
using Cyvaria.Launcher.Update;
using Cyvaria.Launcher.Update.Manifests;

namespace Cyvaria.Launcher.Presentation.Composition;

/// <summary>
/// Homologation-only update composition for the lab UPDATE+ENTER cycle.
///
/// The public update namespaces remain unexposed. This path activates only
/// the expressly named staging host, loads the public test key from an
/// evidence file, and keeps every normal gate of the update-only composition
/// in force: authenticated HTTPS reads pinned to the approved lab key,
/// content-addressed SHA-256 package verification, journaling, rollback, and
/// no-game-launch updates.
/// </summary>
public static class StagingClientHomologationComposition
{
    /// <summary>
    /// StagingHost is both the only host EnsureStagingUri accepts and the sole allowlist entry
    /// passed on, so the inner endpoint and download-base checks resolve against it alone.
    /// </summary>
    public const string StagingHost = "staging-updates.example";
    public const string StagingManifestUri =
        "https://staging-updates.example/client/manifest.json";
    public const string StagingDownloadBaseUri =
        "https://staging-updates.example/client/packages/1.1.0/";
    /// <summary>
    /// These are the expected identity for the one-argument LoadStagingAnchor overload; Create uses
    /// the identity carried in its options instead.
    /// </summary>
    public const string StagingKeyId = "cyvaria-lab-r510h";
    public const string StagingKeySha256 =
        "921def3bd34f89e2483e29a6278b24ae5d1d5aa31f588fe59081edf68d4e0152";

    /// <summary>
    /// Builds the homologation update chain. Every path is required and must
    /// remain under <paramref name="options"/> approved root. Launch stays
    /// disabled by the composed <see cref="LauncherOptions"/>.
    /// </summary>
    public static UpdateCompositionResult Create(
        StagingClientHomologationOptions options,
        ILauncherLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Throws rather than falling back to the stub, so an unflagged call is a hard error
        // instead of a quiet no-op.
        if (!options.Enabled)
        {
            throw new InvalidOperationException(
                "Staging client homologation is not explicitly enabled.");
        }

        // GetFullPath resolves segments such as .. before the prefix test; with root C:\lab, a
        // data root of C:\lab\..\x becomes C:\x and is rejected.
        string approvedRoot = Path.GetFullPath(options.ApprovedRoot);
        string dataRoot = Path.GetFullPath(options.DataRoot);
        string clientRoot = Path.GetFullPath(options.ClientRoot);
        string stateRoot = Path.GetFullPath(options.StateRoot);
        string installedState = Path.GetFullPath(options.InstalledStateFile);
        string publicKeyPath = Path.GetFullPath(options.PublicKeyPath);
        foreach (string path in new[]
        {
            dataRoot, clientRoot, stateRoot, installedState, publicKeyPath,
        })
        {
            if (!IsUnder(approvedRoot, path))
            {
                throw new InvalidOperationException(
                    "Staging homologation paths must remain below the approved root.");
            }
        }

        // A malformed string throws UriFormatException here, before the inner composition runs, so
        // it reaches the caller instead of becoming a FailedClosed result.
        Uri manifestUri = new(options.ManifestUri, UriKind.Absolute);
        Uri downloadBaseUri = new(options.DownloadBaseUri, UriKind.Absolute);
        EnsureStagingUri(manifestUri, "/client/manifest.json");
        // The trailing slash is required literally, so ValidateDownloadBaseUri later returns this
        // base unchanged.
        EnsureStagingUri(downloadBaseUri, "/client/packages/1.1.0/");

        // Unreadable files, malformed JSON and identity mismatches all propagate from here; the
        // returned anchor replaces the embedded one through the overrides.
        var anchor = LoadStagingAnchor(
            publicKeyPath,
            options.ExpectedKeyId,
            options.ExpectedKeySha256);

        var paths = new UpdateCompositionPaths(dataRoot, clientRoot, stateRoot, installedState);
        // An override DownloadBaseUri wins over options.UpdateDownloadBaseUri and the
        // manifest-relative default, yet is still checked against the allowlist inside the inner
        // composition.
        var overrides = new UpdateCompositionOverrides
        {
            Anchor = anchor,
            DownloadBaseUri = downloadBaseUri,
            ProtectedRoots = UpdateProtectedPaths.Default,
        };

        // Both launch flags are false and unsigned local manifests are refused; the staging
        // channel becomes the transactions' expected channel.
        return LauncherUpdateComposition.Create(
            new LauncherOptions
            {
                ProductName = "CYVARIA Launcher Homologation",
                Channel = "staging",
                ManifestUri = manifestUri.AbsoluteUri,
                ManifestTrustedHosts = [StagingHost],
                EnableUpdates = true,
                EnableClientLaunch = false,
                EnableHomologationClientLaunch = false,
                LauncherVersion = options.LauncherVersion,
                AllowUnsignedLocalManifest = false,
                DataRoot = dataRoot,
            },
            paths,
            logger,
            overrides);
    }

    public static RootTrustAnchor LoadStagingAnchor(string publicKeyPath)
        => LoadStagingAnchor(publicKeyPath, StagingKeyId, StagingKeySha256);

    public static RootTrustAnchor LoadStagingAnchor(
        string publicKeyPath,
        string expectedKeyId,
        string expectedKeySha256)
    {
        // Both values are required because the document's properties default to empty strings, and
        // an empty expectation would otherwise match an empty field.
        if (string.IsNullOrWhiteSpace(expectedKeyId)
            || string.IsNullOrWhiteSpace(expectedKeySha256))
        {
            throw new InvalidOperationException(
                "An expected staging key identity is required.");
        }

        string text = File.ReadAllText(Path.GetFullPath(publicKeyPath));
        // Disallow turns any extra JSON property into a JsonException, and camel-case naming maps
        // keyId, algorithm, publicKey and sha256 onto the class.
        var serializerOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        };
        StagingPublicKeyDocument? document =
            JsonSerializer.Deserialize<StagingPublicKeyDocument>(text, serializerOptions);
        // Deserialize returns null when the text is the JSON literal null.
        if (document is null)
        {
            throw new InvalidOperationException("The staging public-key document is empty.");
        }

        // KeyId and Algorithm must match exactly. The Sha256 field is only a claim, compared
        // ignoring case, and is checked again below against the real key bytes.
        if (!string.Equals(document.KeyId, expectedKeyId, StringComparison.Ordinal)
            || !string.Equals(
                document.Algorithm,
                ManifestAlgorithms.EcdsaP256Sha256,
                StringComparison.Ordinal)
            || !string.Equals(
                document.Sha256,
                expectedKeySha256,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "The staging public key identity does not match the approved lab anchor.");
        }

        byte[] spki;
        try
        {
            spki = Convert.FromBase64String(document.PublicKey);
        }
        catch (FormatException error)
        {
            throw new InvalidOperationException(
                "The staging public key is not valid Base64.",
                error);
        }

        // Hashing the decoded key bytes ties the trust to the key material itself. A document with
        // a correct Sha256 field but different key bytes fails here.
        if (!string.Equals(
                Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant(),
                expectedKeySha256,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "The staging public key hash does not match the approved anchor.");
        }

        // Serializes a one-key document with keys, keyId, algorithm and publicKey for
        // RootTrustAnchor.FromJson, passing the original Base64 string rather than a re-encoding.
        string anchorJson = JsonSerializer.Serialize(new
        {
            keys = new[]
            {
                new
                {
                    keyId = document.KeyId,
                    algorithm = document.Algorithm,
                    publicKey = document.PublicKey,
                },
            },
        });
        return RootTrustAnchor.FromJson(anchorJson);
    }

    private sealed class StagingPublicKeyDocument
    {
        public string KeyId { get; init; } = string.Empty;
        public string Algorithm { get; init; } = string.Empty;
        public string PublicKey { get; init; } = string.Empty;
        public string Sha256 { get; init; } = string.Empty;
    }

    /// <summary>
    /// Requires an exact host, the default HTTPS port and an exact, case-sensitive path.
    /// AbsolutePath excludes the query, so the query is tested separately.
    /// </summary>
    private static void EnsureStagingUri(Uri uri, string expectedPath)
    {
        if (uri.Scheme != Uri.UriSchemeHttps
            || !uri.IsDefaultPort
            || !string.Equals(uri.Host, StagingHost, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(uri.AbsolutePath, expectedPath, StringComparison.Ordinal)
            || uri.UserInfo.Length > 0
            || uri.Query.Length > 0
            || uri.Fragment.Length > 0)
        {
            throw new InvalidOperationException(
                "The staging URI is not the approved HTTPS endpoint/path.");
        }
    }

    /// <summary>
    /// Accepts the root itself or anything below root plus a separator. Appending the separator
    /// keeps a sibling such as C:\lab2 from counting as under C:\lab. Case is ignored on every
    /// platform.
    /// </summary>
    private static bool IsUnder(string root, string path)
        => string.Equals(root, path, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(
                root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
}
