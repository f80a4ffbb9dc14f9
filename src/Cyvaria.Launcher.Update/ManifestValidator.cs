/*
 * Checks an UpdateManifest for structural problems and collects readable error messages instead of
 * stopping at the first one. Header fields and signature syntax are checked first, then each file
 * entry's path, size and hash. Checking ends early for a null manifest, a missing or oversized
 * file list, or a cumulative size above the limit. ThrowIfInvalid joins all collected messages
 * into one LauncherException.
 */
using System.Text.RegularExpressions;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.IO;

namespace Cyvaria.Launcher.Update;

/// <summary>
/// Performs structural validation of the client update manifest.
/// </summary>
public sealed class ManifestValidator
{
    public const int SupportedSchemaVersion = 1;
    public const int MaxFileCount = 50_000;
    /// <summary>
    /// 50 GiB, which is 53,687,091,200 bytes.
    /// </summary>
    public const long MaxTotalSizeBytes = 50L * 1024 * 1024 * 1024;

    /// <summary>
    /// Requires three numeric parts of 1 to 5 digits each, with an optional pre-release and build
    /// tag of up to 40 characters. For example, "1.2.3-beta.1+build.7" passes and "1.2" fails.
    /// </summary>
    private static readonly Regex VersionPattern = new(
        @"^\d{1,5}\.\d{1,5}\.\d{1,5}(?:-[0-9A-Za-z.-]{1,40})?(?:\+[0-9A-Za-z.-]{1,40})?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex Sha256Pattern = new(
        @"^[0-9a-fA-F]{64}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Channel names are matched ignoring case, so "Production" is accepted.
    /// </summary>
    private static readonly HashSet<string> AllowedChannels =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "local",
            "staging",
            "production"
        };

    /// <summary>
    /// Validates schema, identifiers, timestamps, entries and signature syntax.
    ///
    /// Only the signature's syntax is checked here; it is not cryptographically
    /// verified by this validator.
    /// </summary>
    public IReadOnlyList<string> Validate(UpdateManifest manifest)
    {
        var errors = new List<string>();

        if (manifest is null)
        {
            errors.Add("The manifest is empty.");
            return errors;
        }

        if (manifest.SchemaVersion != SupportedSchemaVersion)
        {
            errors.Add("Unsupported manifest schema version " +
                       manifest.SchemaVersion + ".");
        }

        if (!string.Equals(manifest.Product, "CYVARIA", StringComparison.OrdinalIgnoreCase))
        {
            errors.Add("The manifest product must be CYVARIA.");
        }

        if (string.IsNullOrWhiteSpace(manifest.Channel)
            || !AllowedChannels.Contains(manifest.Channel))
        {
            errors.Add("The manifest channel is invalid.");
        }

        if (string.IsNullOrWhiteSpace(manifest.Version)
            || !VersionPattern.IsMatch(manifest.Version))
        {
            errors.Add("The manifest version is invalid.");
        }

        if (manifest.ReleasedAtUtc == default)
        {
            errors.Add("The manifest release timestamp is required.");
        }

        // The string is capped at 32,768 characters before decoding, and the decoded signature
        // must be 8 to 16,384 bytes. A missing signature is allowed only on the local channel; a
        // blank channel already has its own error, so no extra unsigned error is added.
        if (!string.IsNullOrWhiteSpace(manifest.SignatureBase64))
        {
            if (manifest.SignatureBase64.Length > 32 * 1024)
            {
                errors.Add("The manifest signature is too large.");
            }
            else
            {
                try
                {
                    var signature = Convert.FromBase64String(
                        manifest.SignatureBase64);

                    if (signature.Length < 8 || signature.Length > 16 * 1024)
                    {
                        errors.Add("The manifest signature length is invalid.");
                    }
                }
                catch (FormatException)
                {
                    errors.Add("The manifest signature is not valid Base64.");
                }
            }
        }
        else if (!string.IsNullOrWhiteSpace(manifest.Channel)
                 && !string.Equals(
                     manifest.Channel,
                     "local",
                     StringComparison.OrdinalIgnoreCase))
        {
            errors.Add("The manifest must be signed outside the local channel.");
        }

        // With no file list there is nothing left to check, so the method returns the errors
        // gathered so far.
        if (manifest.Files is null || manifest.Files.Count == 0)
        {
            errors.Add("The manifest must contain at least one file.");
            return errors;
        }

        if (manifest.Files.Count > MaxFileCount)
        {
            errors.Add("The manifest contains too many files.");
            return errors;
        }

        // Duplicates are compared after ManagedFilePolicy.EnsureAllowed returns the normalized
        // path, ignoring case.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long totalSize = 0;

        foreach (var file in manifest.Files)
        {
            if (file is null)
            {
                errors.Add("The manifest contains an empty file entry.");
                continue;
            }

            ValidatePath(file.Path, seenPaths, errors);

            // Negative sizes are reported but not added to the running total.
            if (file.SizeBytes < 0)
            {
                errors.Add("The manifest entry '" + file.Path +
                           "' has a negative size.");
            }
            else
            {
                // Compares against the remaining allowance instead of adding first, so the sum
                // cannot overflow. For example, with 49 GiB already counted, a 2 GiB file exceeds
                // the 1 GiB left and ends validation.
                if (file.SizeBytes > MaxTotalSizeBytes - totalSize)
                {
                    errors.Add("The manifest declares more data than the supported limit.");
                    return errors;
                }

                totalSize += file.SizeBytes;
            }

            // The hash must be exactly 64 hexadecimal characters, in either case.
            if (string.IsNullOrWhiteSpace(file.Sha256)
                || !Sha256Pattern.IsMatch(file.Sha256))
            {
                errors.Add("The manifest entry '" + file.Path +
                           "' has an invalid SHA-256 value.");
            }
        }

        return errors;
    }

    public void ThrowIfInvalid(UpdateManifest manifest)
    {
        var errors = Validate(manifest);

        if (errors.Count > 0)
        {
            throw new LauncherException(
                LauncherErrorCode.ManifestInvalid,
                "The update manifest is invalid: " + string.Join(" ", errors));
        }
    }

    private static void ValidatePath(
        string path,
        HashSet<string> seenPaths,
        List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            errors.Add("The manifest contains an entry without a path.");
            return;
        }

        // Length is checked before EnsureAllowed. Each failed path check adds one error and skips
        // the remaining checks for that path.
        if (path.Length > ManagedFilePolicy.MaxRelativePathLength)
        {
            errors.Add("The manifest contains a path that is too long.");
            return;
        }

        try
        {
            var normalized = ManagedFilePolicy.EnsureAllowed(path);

            if (!seenPaths.Add(normalized))
            {
                errors.Add("The manifest contains the duplicate path '" +
                           normalized + "'.");
            }
        }
        catch (PathSecurityException)
        {
            errors.Add("The manifest contains an unsafe path.");
        }
    }
}
