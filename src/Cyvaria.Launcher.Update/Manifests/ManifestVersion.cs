using System.Globalization;
using System.Text.RegularExpressions;

namespace Cyvaria.Launcher.Update.Manifests;

/// <summary>
/// A deterministic semantic version with prerelease handling in accordance with SemVer 2.0.0.
/// </summary>
public readonly struct ManifestVersion : IComparable<ManifestVersion>, IEquatable<ManifestVersion>
{
    // Matches a strict SemVer value; bounds each numeric component to avoid unbounded integer growth.
    private static readonly Regex Pattern = new(
        @"^(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Both fields are null in default(ManifestVersion), which behaves as stable 0.0.0.
    /// </summary>
    private readonly string? _text;
    private readonly string? _prerelease;

    private ManifestVersion(int major, int minor, int patch, string? prerelease, string text)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        _prerelease = prerelease;
        _text = text;
    }

    /// <summary>Gets the major component.</summary>
    public int Major { get; }

    /// <summary>Gets the minor component.</summary>
    public int Minor { get; }

    /// <summary>Gets the patch component.</summary>
    public int Patch { get; }

    /// <summary>Gets the prerelease identifier, or <c>null</c> for a stable release.</summary>
    public string? Prerelease => _prerelease;

    /// <summary>Attempts to parse a semantic version string.</summary>
    public static bool TryParse(string? text, out ManifestVersion version)
    {
        version = default;

        // Length is bounded before the regex runs, so oversized input never reaches the matcher.
        if (string.IsNullOrWhiteSpace(text) || text.Length > ManifestLimits.MaxVersionLength)
        {
            return false;
        }

        var match = Pattern.Match(text);
        if (!match.Success)
        {
            return false;
        }

        // These parses cannot overflow, since the pattern allows at most five digits per component
        // (99999).
        var major = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var minor = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        var patch = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
        // Group 4 is the prerelease. Build metadata is matched but not captured, so it never
        // affects precedence.
        var prerelease = match.Groups[4].Success ? match.Groups[4].Value : null;

        // The pattern already rules out empty identifiers; this adds the leading-zero rule.
        // "1.0.0-01" is rejected, "1.0.0-0a" is accepted.
        if (prerelease is not null && !AreValidPrereleaseIdentifiers(prerelease))
        {
            return false;
        }

        version = new ManifestVersion(major, minor, patch, prerelease, text);
        return true;
    }

    /// <summary>Parses a semantic version string, throwing when the value is malformed.</summary>
    public static ManifestVersion Parse(string text)
    {
        return TryParse(text, out var version)
            ? version
            : throw new FormatException($"'{text}' is not a valid semantic version.");
    }

    /// <summary>Compares this version with another using semantic version precedence.</summary>
    public int CompareTo(ManifestVersion other)
    {
        var comparison = Major.CompareTo(other.Major);
        if (comparison != 0)
        {
            return comparison;
        }

        comparison = Minor.CompareTo(other.Minor);
        if (comparison != 0)
        {
            return comparison;
        }

        comparison = Patch.CompareTo(other.Patch);
        if (comparison != 0)
        {
            return comparison;
        }

        if (_prerelease is null && other._prerelease is null)
        {
            return 0;
        }

        // A stable release always outranks a prerelease of the same numeric version.
        if (_prerelease is null)
        {
            return 1;
        }

        if (other._prerelease is null)
        {
            return -1;
        }

        return ComparePrerelease(_prerelease, other._prerelease);
    }

    /// <summary>Determines whether this version is semantically equal to another version.</summary>
    public bool Equals(ManifestVersion other)
    {
        // Build metadata is ignored, so "1.0.0+a" equals "1.0.0+b". GetHashCode hashes the same
        // fields, which keeps equal values hashing alike.
        return CompareTo(other) == 0;
    }

    /// <inheritdoc />
    public override bool Equals(object? obj)
    {
        return obj is ManifestVersion other && Equals(other);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        return HashCode.Combine(Major, Minor, Patch, _prerelease);
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // The original text is returned when present, so two equal versions may print differently.
        return _text ?? $"{Major}.{Minor}.{Patch}";
    }

    /// <summary>Determines whether one version precedes another.</summary>
    public static bool operator <(ManifestVersion left, ManifestVersion right) => left.CompareTo(right) < 0;

    /// <summary>Determines whether one version follows another.</summary>
    public static bool operator >(ManifestVersion left, ManifestVersion right) => left.CompareTo(right) > 0;

    /// <summary>Determines whether one version precedes or equals another.</summary>
    public static bool operator <=(ManifestVersion left, ManifestVersion right) => left.CompareTo(right) <= 0;

    /// <summary>Determines whether one version follows or equals another.</summary>
    public static bool operator >=(ManifestVersion left, ManifestVersion right) => left.CompareTo(right) >= 0;

    /// <summary>Determines whether two versions are semantically equal.</summary>
    public static bool operator ==(ManifestVersion left, ManifestVersion right) => left.Equals(right);

    /// <summary>Determines whether two versions are semantically different.</summary>
    public static bool operator !=(ManifestVersion left, ManifestVersion right) => !left.Equals(right);

    private static bool AreValidPrereleaseIdentifiers(string prerelease)
    {
        var identifiers = prerelease.Split('.');
        foreach (var identifier in identifiers)
        {
            if (identifier.Length == 0)
            {
                return false;
            }

            var numeric = true;
            foreach (var value in identifier)
            {
                if (value is < '0' or > '9')
                {
                    numeric = false;
                    break;
                }
            }

            // SemVer forbids leading zeros in numeric prerelease identifiers.
            if (numeric && identifier.Length > 1 && identifier[0] == '0')
            {
                return false;
            }
        }

        return true;
    }

    private static int ComparePrerelease(string left, string right)
    {
        var leftIdentifiers = left.Split('.');
        var rightIdentifiers = right.Split('.');

        var count = Math.Min(leftIdentifiers.Length, rightIdentifiers.Length);
        for (var index = 0; index < count; index++)
        {
            var comparison = CompareIdentifier(leftIdentifiers[index], rightIdentifiers[index]);
            if (comparison != 0)
            {
                return comparison;
            }
        }

        // When all shared identifiers match, more identifiers rank higher: "alpha" < "alpha.1".
        return leftIdentifiers.Length.CompareTo(rightIdentifiers.Length);
    }

    private static int CompareIdentifier(string left, string right)
    {
        var leftNumeric = IsNumeric(left);
        var rightNumeric = IsNumeric(right);

        if (leftNumeric && rightNumeric)
        {
            // Without leading zeros, the longer number is the larger one; any length compares.
            return left.Length != right.Length ? left.Length.CompareTo(right.Length) : string.CompareOrdinal(left, right);
        }

        if (leftNumeric)
        {
            // Numeric identifiers always rank below alphanumeric ones: "1" < "alpha".
            return -1;
        }

        if (rightNumeric)
        {
            return 1;
        }

        // Ordinal order puts uppercase before lowercase: "Beta" < "alpha".
        return string.CompareOrdinal(left, right);
    }

    private static bool IsNumeric(string value)
    {
        foreach (var character in value)
        {
            if (character is < '0' or > '9')
            {
                return false;
            }
        }

        // An empty string is not treated as numeric.
        return value.Length > 0;
    }
}
