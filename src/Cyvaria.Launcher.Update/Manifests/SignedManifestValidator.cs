/*
 * Checks a parsed manifest's fields against the launcher's verification context and collects every
 * problem as a ManifestIssue instead of stopping at the first one. Validate runs a fixed sequence:
 * schema and component, product, release identifier, channel, version, validity window, minimum
 * launcher version, key identifier, algorithm, policy, downgrade and files. The private helpers
 * all append to one shared list. ValidatePolicy also returns the policy's minimum version, which
 * the downgrade check then uses as a floor. An empty list means the content passed;
 * SignedManifestVerifier merges this list into its own result.
 */
using System.Text.RegularExpressions;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.IO;

namespace Cyvaria.Launcher.Update.Manifests;

/// <summary>
/// Validates the deterministic content of a signed manifest against the verification context.
/// </summary>
/// <remarks>
/// Validation is separate from signature verification. Every declared length is bounded before use, and
/// path checks reuse the launcher's managed path policy.
/// </remarks>
public sealed class SignedManifestValidator
{
    /// <summary>
    /// The first character must be a letter or digit, followed by 7 to 63 letters, digits, dots,
    /// underscores or hyphens, so accepted identifiers are 8 to 64 characters long; "rel-001" (7
    /// characters) fails and "rel-0001" passes.
    /// </summary>
    private static readonly Regex ReleaseIdPattern = new(
        "^[A-Za-z0-9][A-Za-z0-9._-]{7,63}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Validates the manifest content and returns every issue that was found.</summary>
    public IReadOnlyList<ManifestIssue> Validate(SignedManifest manifest, ManifestVerificationContext context)
    {
        // A missing context throws, but a null manifest is reported below as an issue.
        ArgumentNullException.ThrowIfNull(context);

        var issues = new List<ManifestIssue>();

        // Without a manifest no other check can run, so the result holds exactly one
        // StructureInvalid issue.
        if (manifest is null)
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.StructureInvalid, "The manifest is empty."));
            return issues;
        }

        // Component rules depend on which schema is in use, so they run only for one of the two
        // known schema versions; an unknown schema reports SchemaUnsupported and skips them.
        if (manifest.SchemaVersion is not SignedManifest.LegacySchemaVersion and not SignedManifest.ComponentSchemaVersion)
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.SchemaUnsupported, $"Unsupported manifest schema version {manifest.SchemaVersion}."));
        }
        else
        {
            ValidateComponent(manifest, context, issues);
        }

        if (!string.Equals(manifest.Product, "CYVARIA", StringComparison.Ordinal))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.ProductMismatch, "The manifest product must be CYVARIA."));
        }

        // The length limit is checked before the regex, so an overlong value never reaches the
        // pattern.
        if (string.IsNullOrWhiteSpace(manifest.ReleaseId) || manifest.ReleaseId.Length > ManifestLimits.MaxReleaseIdLength || !ReleaseIdPattern.IsMatch(manifest.ReleaseId))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.ReleaseIdInvalid, "The manifest release identifier is missing or malformed."));
        }

        ValidateChannel(manifest, context, issues);

        // A failed parse leaves version at its default value, so versionParsed gates every later
        // comparison that uses it.
        var versionParsed = ManifestVersion.TryParse(manifest.Version, out var version);
        if (!versionParsed)
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.VersionInvalid, "The manifest version is not a valid semantic version."));
        }

        ValidateValidityWindow(manifest, context, issues);

        // Example: with context.LauncherVersion 1.2.0 and a minimum of 1.3.0-beta this reports
        // LauncherTooOld, while a launcher at 1.3.0 passes because a stable release outranks its
        // own prereleases.
        if (!ManifestVersion.TryParse(manifest.MinimumLauncherVersion, out var minimumLauncherVersion))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.VersionInvalid, "The manifest minimum launcher version is not a valid semantic version."));
        }
        else if (context.LauncherVersion < minimumLauncherVersion)
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.LauncherTooOld, $"This manifest requires launcher {minimumLauncherVersion} or newer."));
        }

        if (!TrustedManifestKey.IsValidKeyId(manifest.KeyId))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.KeyInvalid, "The manifest key identifier is missing or malformed."));
        }

        // For an unsigned manifest accepted on the local channel this is the only algorithm check,
        // since the verifier checks the algorithm only when a signature is present.
        if (!ManifestAlgorithms.IsAllowed(manifest.SignatureAlgorithm))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.AlgorithmNotAllowed, "The manifest declares an unauthorised signature algorithm."));
        }

        // Runs even when the version did not parse; versionParsed stops it from comparing against
        // the default value. The returned floor is null when there is no usable policy minimum.
        var policyFloor = ValidatePolicy(manifest, version, versionParsed, issues);

        // Applies only when the version parsed, an installed version is known and the manifest is
        // strictly older; an equal version passes. A null Policy also fails the AllowDowngrade
        // pattern and counts as no permission.
        if (versionParsed && context.InstalledVersion is { } installedVersion && version < installedVersion)
        {
            if (manifest.Policy is not { AllowDowngrade: true })
            {
                issues.Add(new ManifestIssue(ManifestIssueCode.DowngradeRejected, $"The manifest version {version} is older than the installed version {installedVersion}."));
            }
            else if (policyFloor is { } floor && version < floor)
            {
                issues.Add(new ManifestIssue(ManifestIssueCode.DowngradeRejected, $"The downgrade target {version} is below the authorised minimum {floor}."));
            }
        }

        ValidateFiles(manifest.Files, issues);

        return issues;
    }

    /// <summary>
    /// Each failing branch returns, so at most one component issue is added.
    /// </summary>
    private static void ValidateComponent(SignedManifest manifest, ManifestVerificationContext context, List<ManifestIssue> issues)
    {
        // The launcher's own expected component is checked first, because nothing in the manifest
        // can be compared against an unknown target.
        if (!ManifestComponents.IsKnown(context.ExpectedComponent))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.ComponentInvalid, "The launcher is resolving an unknown update component."));
            return;
        }

        // A legacy-schema manifest must leave Component null, and a component-schema manifest must
        // name a known component. Both schemas then compare through EffectiveComponent.
        if (manifest.SchemaVersion == SignedManifest.LegacySchemaVersion)
        {
            if (manifest.Component is not null)
            {
                issues.Add(new ManifestIssue(ManifestIssueCode.ComponentInvalid, "A schema 2 manifest must not declare a component."));
                return;
            }
        }
        else if (!ManifestComponents.IsKnown(manifest.Component))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.ComponentInvalid, "A schema 3 manifest must declare the component 'client' or 'launcher'."));
            return;
        }

        var effective = ManifestComponents.EffectiveComponent(manifest);
        if (!string.Equals(effective, context.ExpectedComponent, StringComparison.Ordinal))
        {
            issues.Add(new ManifestIssue(
                ManifestIssueCode.ComponentMismatch,
                $"The manifest component '{effective}' does not match the expected component '{context.ExpectedComponent}'."));
        }
    }

    /// <summary>
    /// At most one channel issue is added. The configured channel is checked first, so a launcher
    /// set to an unknown channel reports that instead of a manifest mismatch.
    /// </summary>
    private static void ValidateChannel(SignedManifest manifest, ManifestVerificationContext context, List<ManifestIssue> issues)
    {
        if (!ManifestChannels.IsKnown(context.ExpectedChannel))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.ChannelInvalid, "The launcher is configured for an unknown channel."));
            return;
        }

        if (!ManifestChannels.IsKnown(manifest.Channel))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.ChannelInvalid, "The manifest declares an unknown channel."));
            return;
        }

        if (!string.Equals(manifest.Channel, context.ExpectedChannel, StringComparison.Ordinal))
        {
            issues.Add(new ManifestIssue(
                ManifestIssueCode.ChannelMismatch,
                $"The manifest channel '{manifest.Channel}' does not match the configured channel '{context.ExpectedChannel}'."));
        }
    }

    /// <summary>
    /// Missing or inverted timestamps return early because lifetime and clock comparisons would be
    /// meaningless. After that, the lifetime, future and expiry checks are independent, so one
    /// manifest can report several of them.
    /// </summary>
    private static void ValidateValidityWindow(SignedManifest manifest, ManifestVerificationContext context, List<ManifestIssue> issues)
    {
        if (manifest.IssuedAtUtc == default || manifest.ExpiresAtUtc == default)
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.IssuedAtInvalid, "The manifest must declare both issue and expiry timestamps."));
            return;
        }

        if (manifest.ExpiresAtUtc <= manifest.IssuedAtUtc)
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.IssuedAtInvalid, "The manifest expiry must be later than its issue timestamp."));
            return;
        }

        var lifetime = manifest.ExpiresAtUtc - manifest.IssuedAtUtc;
        // A lifetime exactly equal to the day limit passes; only a longer one fails.
        if (lifetime > TimeSpan.FromDays(ManifestLimits.MaxManifestLifetimeDays))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.LifetimeTooLong, $"The manifest validity period exceeds {ManifestLimits.MaxManifestLifetimeDays} days."));
        }

        // The skew allowance applies only to the issue time. Were it 5 minutes, an issue time 3
        // minutes ahead of UtcNow passes and one 6 minutes ahead gives NotYetValid. Expiry uses no
        // allowance, and an expiry equal to UtcNow already counts as expired.
        var tolerance = TimeSpan.FromMinutes(ManifestLimits.AllowedClockSkewMinutes);
        if (manifest.IssuedAtUtc > context.UtcNow + tolerance)
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.NotYetValid, "The manifest issue timestamp is in the future."));
        }

        if (manifest.ExpiresAtUtc <= context.UtcNow)
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.Expired, "The manifest has expired."));
        }
    }

    private static ManifestVersion? ValidatePolicy(SignedManifest manifest, ManifestVersion version, bool versionValid, List<ManifestIssue> issues)
    {
        if (manifest.Policy is null)
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.PolicyInvalid, "The manifest is missing its update policy."));
            return null;
        }

        // An empty minimum means no floor and no issue.
        if (string.IsNullOrEmpty(manifest.Policy.MinimumVersion))
        {
            return null;
        }

        if (!ManifestVersion.TryParse(manifest.Policy.MinimumVersion, out var policyMinimum))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.PolicyInvalid, "The policy minimum version is not a valid semantic version."));
            return null;
        }

        // A floor above the manifest version is reported but still returned, so the downgrade
        // check sees it too.
        if (versionValid && policyMinimum > version)
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.PolicyInvalid, "The policy minimum version is newer than the manifest version."));
        }

        return policyMinimum;
    }

    private static void ValidateFiles(IReadOnlyList<SignedManifestFile>? files, List<ManifestIssue> issues)
    {
        if (files is null || files.Count == 0)
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.FileCountInvalid, "The manifest must contain at least one file."));
            return;
        }

        // An oversized list returns before any entry is examined, so per-entry work stays bounded.
        if (files.Count > ManifestLimits.MaxFileCount)
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.FileCountInvalid, $"The manifest contains more than {ManifestLimits.MaxFileCount} files."));
            return;
        }

        // Paths are compared ignoring case, so "Data/a.pak" and "data/A.pak" count as duplicates.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var totalSize = 0L;

        foreach (var file in files)
        {
            if (file is null)
            {
                issues.Add(new ManifestIssue(ManifestIssueCode.FileEntryInvalid, "The manifest contains an empty file entry."));
                continue;
            }

            ValidateFilePath(file.Path, seenPaths, issues);

            // Each entry gets at most one size issue. The total check subtracts from the limit
            // instead of adding to the sum, so it cannot overflow: with a limit of 100 and 90
            // already counted, a 20-byte entry fails because 20 > 100 - 90.
            if (file.SizeBytes < 0)
            {
                issues.Add(new ManifestIssue(ManifestIssueCode.FileSizeInvalid, $"The entry '{file.Path}' has a negative size."));
            }
            else if (file.SizeBytes > ManifestLimits.MaxFileSizeBytes)
            {
                issues.Add(new ManifestIssue(ManifestIssueCode.FileSizeInvalid, $"The entry '{file.Path}' exceeds the per-file size limit."));
            }
            else if (file.SizeBytes > ManifestLimits.MaxTotalSizeBytes - totalSize)
            {
                issues.Add(new ManifestIssue(ManifestIssueCode.TotalSizeExceeded, "The manifest declares more data than the supported limit."));
                // Pinning the running total at the limit makes every later entry with a positive
                // size also report TotalSizeExceeded, while zero-size entries still pass.
                totalSize = ManifestLimits.MaxTotalSizeBytes;
            }
            else
            {
                totalSize += file.SizeBytes;
            }

            // The hash is checked regardless of the path and size results.
            if (!Sha256FileVerifier.IsSha256Hex(file.Sha256))
            {
                issues.Add(new ManifestIssue(ManifestIssueCode.HashInvalid, $"The entry '{file.Path}' has an invalid SHA-256 value."));
            }
        }
    }

    /// <summary>
    /// Blank and overlong paths are rejected before the path policy is called.
    /// </summary>
    private static void ValidateFilePath(string? path, HashSet<string> seenPaths, List<ManifestIssue> issues)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.PathUnsafe, "The manifest contains an entry without a path."));
            return;
        }

        if (path.Length > ManifestLimits.MaxPathLength)
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.PathUnsafe, $"The path '{path}' exceeds the {ManifestLimits.MaxPathLength}-character limit."));
            return;
        }

        try
        {
            // Duplicates are detected on the normalised path returned by the policy, so two
            // spellings that normalise to the same value collide. A path the policy rejects throws
            // PathSecurityException and is never added to the set.
            var normalised = ManagedFilePolicy.EnsureAllowed(path);
            if (!seenPaths.Add(normalised))
            {
                issues.Add(new ManifestIssue(ManifestIssueCode.PathDuplicate, $"The manifest contains the duplicate path '{normalised}'."));
            }
        }
        catch (PathSecurityException)
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.PathUnsafe, $"The path '{path}' is not a safe relative path."));
        }
    }
}
