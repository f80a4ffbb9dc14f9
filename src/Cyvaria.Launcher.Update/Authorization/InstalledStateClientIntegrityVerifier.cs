/*
 * Decides whether a client executable may launch by comparing it with the file entry recorded in
 * the installed-state receipt. The receipt is loaded on every call. With no receipt the basic
 * verifier decides; otherwise the file needs a matching entry, the same byte size and the same
 * SHA-256 hex digest. Load, path and file errors of the caught kinds become a deny instead of
 * escaping.
 */
using System.Security.Cryptography;
using Cyvaria.Launcher.Core.Client;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.IO;

namespace Cyvaria.Launcher.Update.Authorization;

/// <summary>
/// Allows a client executable only when it matches the installed-state receipt by size and SHA-256.
/// Without any receipt (a local build, updates off) the basic check applies.
/// </summary>
public sealed class InstalledStateClientIntegrityVerifier : IClientIntegrityVerifier
{
    private readonly IInstalledStateStore _stateStore;

    public InstalledStateClientIntegrityVerifier(IInstalledStateStore stateStore)
    {
        _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
    }

    public LaunchAuthorizationResult Verify(string executablePath, string relativePath)
    {
        try
        {
            InstalledState? receipt = _stateStore.Load();
            if (receipt is null)
            {
                return new BasicClientIntegrityVerifier().Verify(executablePath, relativePath);
            }

            InstalledFile? expected = receipt.FindFile(SafePath.EnsureSafeRelativePath(relativePath));
            using FileStream stream = new(executablePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The && chain short-circuits, so a missing entry or a size mismatch denies without
            // hashing. The hex comparison ignores case, so an upper- or lower-case digest in the
            // receipt matches either way.
            return expected is not null
                && stream.Length == expected.SizeBytes
                && string.Equals(Convert.ToHexString(SHA256.HashData(stream)), expected.Sha256, StringComparison.OrdinalIgnoreCase)
                ? LaunchAuthorizationResult.Allow()
                : LaunchAuthorizationResult.Deny(
                    LauncherErrorCode.IntegrityFailure,
                    "The CYVARIA client executable does not match the installed release.");
        }
        catch (Exception exception) when (exception is LauncherException or IOException or UnauthorizedAccessException)
        {
            return LaunchAuthorizationResult.Deny(
                LauncherErrorCode.IntegrityFailure,
                "The CYVARIA client executable could not be verified against the installed release.");
        }
    }
}
