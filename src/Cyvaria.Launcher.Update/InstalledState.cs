/*
 * Describes an installation as it is stored. InstalledState holds the product, channel, version,
 * high-water version and the current and highest signed manifest envelopes. Each InstalledFile
 * gives a relative path, SHA-256 text and byte size. All properties are init-only, so values are
 * fixed once an initialiser or the JSON deserialiser has built them.
 */
using System.Collections.Generic;

namespace Cyvaria.Launcher.Update
{
    public sealed class InstalledFile
    {
        public string Path { get; init; } = string.Empty;

        public string Sha256 { get; init; } = string.Empty;

        public long SizeBytes { get; init; }
    }

    public sealed class InstalledState
    {
        public int SchemaVersion { get; init; } = 1;

        public string Product { get; init; } = "CYVARIA";

        public string Channel { get; init; } = "local";

        public string Version { get; init; } = "0.0.0";

        public string? HighestVersion { get; init; }

        public string? ManifestEnvelope { get; init; }

        public string? HighestManifestEnvelope { get; init; }

        public IReadOnlyList<InstalledFile> Files { get; init; } = Array.Empty<InstalledFile>();

        public DateTimeOffset InstalledAtUtc { get; init; }

        /// <summary>
        /// Scans Files in order and returns the first entry whose path equals relativePath when
        /// compared ordinally ignoring case, so bin/Game.exe matches BIN/game.exe; otherwise it
        /// returns null. A null Files list, which deserialising an explicit JSON null can produce,
        /// also gives null.
        /// </summary>
        public InstalledFile? FindFile(string relativePath)
        {
            if (Files is null)
            {
                return null;
            }

            foreach (var file in Files)
            {
                if (string.Equals(
                    file.Path,
                    relativePath,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return file;
                }
            }

            return null;
        }
    }
}
