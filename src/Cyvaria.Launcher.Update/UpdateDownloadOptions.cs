/*
 * Holds init-only download transport settings with defaults. Validate checks them in a fixed order
 * and throws LauncherException with ManifestInvalid on the first failure. On success it returns
 * the allowed-host list as normalized by ManifestUriPolicy, not the raw AllowedHosts.
 */
using System;
using System.Collections.Generic;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Update.Manifests;
using Cyvaria.Launcher.Update.Transport;

namespace Cyvaria.Launcher.Update;

/// <summary>
/// Immutable transport configuration for update downloads.
/// </summary>
public sealed class UpdateDownloadOptions
{
    public const string BlobFolderName = "blobs";
    /// <summary>
    /// There is no default value, and Validate throws while it is still null.
    /// </summary>
    public Uri BaseUri { get; init; }
    public IReadOnlyList<string> AllowedHosts { get; init; } = Array.Empty<string>();
    /// <summary>
    /// This defaults to the enum's zero value. Validate rejects any value outside the defined
    /// members, such as a cast integer.
    /// </summary>
    public UpdateDownloadAddressing Addressing { get; init; }
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);
    public int MaxAttempts { get; init; } = 3;
    public int MaxRedirects { get; init; } = 2;
    /// <summary>
    /// The default equals the ceiling that Validate accepts, so this can only be lowered.
    /// </summary>
    public long MaxFileBytes { get; init; } = ManifestLimits.MaxFileSizeBytes;
    public long MinimumFreeSpaceBytes { get; init; } = UpdateTransactionOptions.DefaultMinimumFreeSpaceBytes;
    public TimeSpan RetryBaseDelay { get; init; } = TimeSpan.FromMilliseconds(250);
    public string PartialExtension => ".part";
    public string PartialMetadataExtension => ".part.json";
    /// <summary>
    /// This is derived from MaxAttempts: the default of 3 attempts gives 2 retries, and the valid
    /// range of 1 to 5 attempts gives 0 to 4 retries.
    /// </summary>
    public int MaxRetries => MaxAttempts - 1;

    public IReadOnlyList<string> Validate()
    {
        if (BaseUri is null)
        {
            throw new LauncherException(LauncherErrorCode.ManifestInvalid, "A download base URI is required.");
        }

        // Hosts are normalized first, and the base URI is checked against that normalized list
        // before its query is examined.
        IReadOnlyList<string> allowedHosts = ManifestUriPolicy.NormalizeHosts(AllowedHosts);
        ManifestUriPolicy.EnsureAllowed(BaseUri, allowedHosts, nameof(BaseUri));
        // Any non-empty query component rejects the base URI.
        if (BaseUri.Query.Length > 0)
        {
            throw new LauncherException(
                LauncherErrorCode.ManifestInvalid,
                "The download base URI must not contain a query.");
        }

        if (!Enum.IsDefined(Addressing))
        {
            throw new LauncherException(
                LauncherErrorCode.ManifestInvalid,
                "The download addressing mode is not supported.");
        }

        // Both bounds are inclusive: exactly 1 second and exactly 120 seconds pass, and the
        // 30-second default is inside.
        if (Timeout < TimeSpan.FromSeconds(1) || Timeout > TimeSpan.FromSeconds(120))
        {
            throw new LauncherException(
                LauncherErrorCode.ManifestInvalid,
                "The download timeout must be between 1 and 120 seconds.");
        }

        if (MaxAttempts is < 1 or > 5)
        {
            throw new LauncherException(
                LauncherErrorCode.ManifestInvalid,
                "The download attempt count must be between 1 and 5.");
        }

        // Zero is valid here and permits no redirects.
        if (MaxRedirects is < 0 or > 5)
        {
            throw new LauncherException(
                LauncherErrorCode.ManifestInvalid,
                "The download redirect count must be between 0 and 5.");
        }

        if (MaxFileBytes < 1 || MaxFileBytes > ManifestLimits.MaxFileSizeBytes)
        {
            throw new LauncherException(
                LauncherErrorCode.ManifestInvalid,
                "The download file limit must be between 1 and 4294967296 bytes.");
        }

        // A reserve of zero is accepted; only negative values fail.
        if (MinimumFreeSpaceBytes < 0)
        {
            throw new LauncherException(
                LauncherErrorCode.ManifestInvalid,
                "The minimum free-space reserve cannot be negative.");
        }

        // Both bounds are inclusive, so a zero delay and a delay of exactly 30 seconds both pass.
        if (RetryBaseDelay < TimeSpan.Zero || RetryBaseDelay > TimeSpan.FromSeconds(30))
        {
            throw new LauncherException(
                LauncherErrorCode.ManifestInvalid,
                "The download retry delay must be between 0 and 30 seconds.");
        }

        // The normalized list is returned only after every check has passed.
        return allowedHosts;
    }
}
