/*
 * Holds small helpers for applying updates: a text check for 64-character SHA-256 hex, a file move
 * that retries briefly while the file is locked, and a converter that copies a signed manifest's
 * release fields and file list into the older UpdateManifest shape.
 */
using Cyvaria.Launcher.Update.Manifests;

namespace Cyvaria.Launcher.Update;

/// <summary>SHA-256 text checks.</summary>
public static class Sha256FileVerifier
{
    /// <summary>Whether the value is 64 hexadecimal characters.</summary>
    public static bool IsSha256Hex(string? value) =>
        value is { Length: 64 } && value.All(char.IsAsciiHexDigit);
}

/// <summary>Replaces a file by a move, retrying briefly while another process holds it.</summary>
public static class ResilientFileReplace
{
    private const int Attempts = 5;

    public static void Move(string sourcePath, string destinationPath)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(sourcePath, destinationPath, overwrite: true);
                return;
            }
            catch (Exception exception) when (attempt < Attempts && exception is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(50 * attempt);
            }
        }
    }
}

/// <summary>Converts an authenticated signed manifest into the legacy <see cref="UpdateManifest"/> contract.</summary>
public static class SignedManifestAdapter
{
    public static UpdateManifest ToUpdateManifest(SignedManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The schema version is fixed at 1 and the issue time becomes the release time; any
        // signed-manifest fields not copied here are lost.
        return new UpdateManifest
        {
            SchemaVersion = 1,
            Product = manifest.Product,
            Channel = manifest.Channel,
            Version = manifest.Version,
            ReleasedAtUtc = manifest.IssuedAtUtc,
            Files = manifest.Files
                .Select(file => new ManifestFileEntry
                {
                    Path = file.Path,
                    SizeBytes = file.SizeBytes,
                    Sha256 = file.Sha256,
                    Executable = file.Executable
                })
                .ToArray()
        };
    }
}
