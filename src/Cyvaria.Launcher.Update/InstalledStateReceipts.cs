/*
 * Turns a signed manifest envelope into a fresh InstalledState receipt. The envelope is parsed
 * with ManifestJson.ParseEnvelope; a LauncherException with ManifestInvalid is thrown unless the
 * parse succeeded with both a manifest and a signature. The manifest's version fills both Version
 * and HighestVersion, and the raw envelope text is kept as both the current and highest envelope.
 */
using System;
using System.Linq;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.IO;
using Cyvaria.Launcher.Update.Manifests;

namespace Cyvaria.Launcher.Update
{
    public static class InstalledStateReceipts
    {
        public static InstalledState FromManifestEnvelope(string envelope, DateTimeOffset installedAtUtc)
        {
            var parsed = ManifestJson.ParseEnvelope(envelope);
            if (!parsed.Succeeded || parsed.Manifest is null || parsed.SignatureBase64 is null)
            {
                throw new LauncherException(LauncherErrorCode.ManifestInvalid, "A receipt can only be built from a signed manifest envelope.");
            }

            var manifest = parsed.Manifest;
            return new InstalledState
            {
                SchemaVersion = 1,
                Product = "CYVARIA",
                Channel = manifest.Channel,
                Version = manifest.Version,
                HighestVersion = manifest.Version,
                ManifestEnvelope = envelope,
                HighestManifestEnvelope = envelope,
                InstalledAtUtc = installedAtUtc,
                Files = manifest.Files.Select(file => new InstalledFile
                {
                    Path = SafePath.EnsureSafeRelativePath(file.Path),
                    Sha256 = ManifestCanonicalizer.NormalizeSha256(file.Sha256),
                    SizeBytes = file.SizeBytes,
                })
                    .OrderBy(file => file.Path, StringComparer.Ordinal)
                    .ToArray(),
            };
        }
    }
}
