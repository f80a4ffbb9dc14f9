using Cyvaria.Launcher.Core.Errors;

namespace Cyvaria.Launcher.Core.IO;

/// <summary>
/// Path checks shared by every file the launcher writes: relative paths never
/// leave their root and never pass through junctions or symbolic links.
/// </summary>
public static class SafePath
{
    private static readonly char[] Separators = ['/', '\\'];
    private static readonly char[] InvalidNameChars =
        ['<', '>', ':', '"', '|', '?', '*', '/', '\\'];

    /// <summary>Returns the full path of a root without a trailing separator.</summary>
    public static string NormalizeRoot(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new PathSecurityException("A root path is required.");
        }

        string full;
        try
        {
            full = Path.GetFullPath(root);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new PathSecurityException("The root path is invalid.");
        }

        string trimmed = Path.TrimEndingDirectorySeparator(full);
        return trimmed.Length == 0 ? full : trimmed;
    }

    /// <summary>Whether <paramref name="path"/> is the root itself or lies below it.</summary>
    public static bool IsUnderRoot(string root, string path)
    {
        string normalizedRoot = NormalizeRoot(root);
        string candidate = NormalizeRoot(path);
        if (string.Equals(candidate, normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        string prefix = Path.EndsInDirectorySeparator(normalizedRoot)
            ? normalizedRoot
            : normalizedRoot + Path.DirectorySeparatorChar;
        return candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Validates a relative path and returns it with '/' separators.</summary>
    public static string EnsureSafeRelativePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            throw new PathSecurityException("A relative path is required.");
        }

        if (relativePath[0] is '/' or '\\' || relativePath.Contains(':') || Path.IsPathRooted(relativePath))
        {
            throw new PathSecurityException("The path must be relative.");
        }

        string[] segments = relativePath.Split(Separators);
        foreach (string segment in segments)
        {
            if (segment.Length == 0 || segment is "." or ".."
                || segment.IndexOfAny(InvalidNameChars) >= 0 || segment.Any(char.IsControl))
            {
                throw new PathSecurityException("The relative path contains an invalid segment.");
            }
        }

        return string.Join('/', segments);
    }

    /// <summary>Combines a root and a relative path, refusing any result outside the root.</summary>
    public static string CombineUnderRoot(string root, string relativePath)
    {
        string normalizedRoot = NormalizeRoot(root);
        string safe = EnsureSafeRelativePath(relativePath);
        string combined = Path.GetFullPath(
            Path.Combine(normalizedRoot, safe.Replace('/', Path.DirectorySeparatorChar)));
        if (!IsUnderRoot(normalizedRoot, combined))
        {
            throw new PathSecurityException("The path leaves its root.");
        }

        return combined;
    }

    /// <summary>Validates a single file or folder name.</summary>
    public static string ValidateSimpleName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".."
            || name.IndexOfAny(InvalidNameChars) >= 0 || name.Any(char.IsControl))
        {
            throw new PathSecurityException("The name is not a simple file name.");
        }

        return name;
    }

    /// <summary>Refuses a path outside the root, or one whose existing components from the root down are links.</summary>
    public static void EnsureNoReparsePoints(string root, string path)
    {
        string normalizedRoot = NormalizeRoot(root);
        string candidate = NormalizeRoot(path);
        if (!IsUnderRoot(normalizedRoot, candidate))
        {
            throw new PathSecurityException("The path leaves its root.");
        }

        string current = normalizedRoot;
        EnsureNotReparsePoint(current);
        string rest = candidate[normalizedRoot.Length..].TrimStart(Separators);
        foreach (string segment in rest.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            EnsureNotReparsePoint(current);
        }
    }

    /// <summary>Refuses a path any of whose existing components is a link.</summary>
    public static void EnsurePathChainHasNoReparsePoints(string path)
    {
        string full = NormalizeRoot(path);
        for (string? current = full; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            EnsureNotReparsePoint(current);
        }
    }

    private static void EnsureNotReparsePoint(string path)
    {
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        if (info.Exists && ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.LinkTarget is not null))
        {
            throw new PathSecurityException("The path passes through a junction or symbolic link.");
        }
    }
}
