/*
 * Persists InstalledState as camel-case JSON in one file given by an absolute path. Load returns
 * null when the file is absent; otherwise it reads through BoundedJsonFile.Read, deserialises with
 * unknown members disallowed and runs ValidateState. Save runs the same validation, writes a
 * uniquely named temporary file beside the target and passes it to ResilientFileReplace.Move.
 * Content problems surface as LauncherException with ManifestInvalid, file-system problems as
 * IoFailure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.IO;
using Cyvaria.Launcher.Update.Manifests;

namespace Cyvaria.Launcher.Update
{
    public sealed class JsonInstalledStateStore : IInstalledStateStore
    {
        /// <summary>
        /// Shared by Load and Save; disallowing unmapped members turns an unexpected property into
        /// a JsonException, and names match case-sensitively because PropertyNameCaseInsensitive is
        /// not set.
        /// </summary>
        private static readonly JsonSerializerOptions
            SerializerOptions = new()
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true,
                MaxDepth = 16,
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
            };

        /// <summary>
        /// 16 × 1024 × 1024 = 16,777,216 bytes, applied to the file read by Load and to the UTF-8
        /// size of the JSON written by Save.
        /// </summary>
        public const int MaxStateBytes = 16 * 1024 * 1024;

        private readonly string _stateFilePath;

        public JsonInstalledStateStore(string stateFilePath)
        {
            if (string.IsNullOrWhiteSpace(stateFilePath))
            {
                throw new ArgumentException(
                    "An installed state file path is required.",
                    nameof(stateFilePath));
            }

            if (!Path.IsPathRooted(stateFilePath))
            {
                throw new ArgumentException(
                    "The installed state file path must be absolute.",
                    nameof(stateFilePath));
            }

            _stateFilePath = Path.GetFullPath(stateFilePath);
        }

        public InstalledState? Load()
        {
            // A missing file means nothing is installed and yields null, whereas a file that
            // exists but can't be read or parsed throws.
            if (!File.Exists(_stateFilePath))
            {
                return null;
            }

            try
            {
                var state = JsonSerializer.Deserialize<InstalledState>(
                    BoundedJsonFile.Read(
                        _stateFilePath,
                        MaxStateBytes),
                    SerializerOptions);
                // Deserialize returns null for a document that is just the JSON literal null,
                // which is treated as invalid state.
                if (state is null)
                {
                    throw new LauncherException(
                        LauncherErrorCode.ManifestInvalid,
                        "The local launcher state is empty.");
                }

                ValidateState(state);
                return state;
            }
            catch (LauncherException)
            {
                throw;
            }
            catch (JsonException exception)
            {
                // Malformed JSON, wrong value types and unknown properties arrive as JsonException
                // and become ManifestInvalid.
                throw new LauncherException(
                    LauncherErrorCode.ManifestInvalid,
                    "The local launcher state is invalid.",
                    exception);
            }
            catch (Exception exception) when (
                exception is IOException
                || exception is UnauthorizedAccessException)
            {
                throw new LauncherException(
                    LauncherErrorCode.IoFailure,
                    "The local launcher state could not be read.",
                    exception);
            }
        }

        public void Save(InstalledState state)
        {
            ArgumentNullException.ThrowIfNull(state);
            // Validating first rejects an invalid state before any file or directory is created.
            ValidateState(state);

            var directory = Path.GetDirectoryName(_stateFilePath);
            // GetDirectoryName returns null for a root such as C:\, so a state path naming a drive
            // root fails here.
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new LauncherException(
                    LauncherErrorCode.ManifestInvalid,
                    "The installed state file path is invalid.");
            }

            // The "N" GUID format adds 32 hex digits, giving <state path>.tmp-<32 digits>, so
            // separate saves don't share a temporary file.
            var temporaryPath =
                _stateFilePath
                + ".tmp-"
                + Guid.NewGuid().ToString("N");

            try
            {
                // The reparse-point check on the target's path chain runs before the directory is
                // created or anything is written, so if it throws nothing is touched.
                SafePath
                    .EnsurePathChainHasNoReparsePoints(
                        _stateFilePath);
                Directory.CreateDirectory(directory);
                var json = JsonSerializer.Serialize(state, SerializerOptions);
                // The limit counts UTF-8 bytes, not characters: 100 'é' characters count as 200
                // bytes, matching what Load would read.
                if (Encoding.UTF8.GetByteCount(json) > MaxStateBytes)
                {
                    throw new LauncherException(
                        LauncherErrorCode.ManifestInvalid,
                        "The installed state exceeds its byte limit.");
                }

                File.WriteAllText(temporaryPath, json, new UTF8Encoding(false));
                ResilientFileReplace.Move(temporaryPath, _stateFilePath);
            }
            catch (Exception exception) when (
                exception is IOException
                || exception is UnauthorizedAccessException
                || exception is NotSupportedException)
            {
                // Only the listed file-system exceptions become IoFailure; the byte-limit
                // LauncherException doesn't match the filter and propagates unchanged.
                throw new LauncherException(
                    LauncherErrorCode.IoFailure,
                    "The local launcher state could not be saved.",
                    exception);
            }
            finally
            {
                // Runs on success and failure alike; a leftover temporary file is removed, and
                // delete failures are swallowed so they can't replace an exception already in
                // flight.
                TryDelete(temporaryPath);
            }
        }

        public void Delete()
        {
            // File.Delete does nothing when the file is absent; other I/O errors reach the caller
            // unwrapped, unlike in Load and Save.
            File.Delete(_stateFilePath);
        }

        /// <summary>
        /// Adds one message per failed rule instead of stopping, then throws a single
        /// ManifestInvalid exception with all messages joined by spaces; two bad entries therefore
        /// repeat the same message.
        /// </summary>
        private static void ValidateState(InstalledState state)
        {
            var errors = new List<string>();
            // HighestVersion is optional but must parse as a ManifestVersion when present; Version
            // below only has to be non-blank.
            if (state.HighestVersion is not null
                && !ManifestVersion.TryParse(
                    state.HighestVersion,
                    out _))
            {
                errors.Add("Invalid installed high-water version.");
            }

            if (state.SchemaVersion != 1)
            {
                errors.Add("Unsupported state schema version.");
            }

            if (!string.Equals(
                state.Product,
                "CYVARIA",
                StringComparison.OrdinalIgnoreCase))
            {
                errors.Add("The state product must be CYVARIA.");
            }

            if (string.IsNullOrWhiteSpace(state.Version))
            {
                errors.Add("The state version is required.");
            }

            if (state.Files is null)
            {
                errors.Add("The state file list is missing.");
            }
            else
            {
                if (state.Files.Count > ManifestLimits.MaxFileCount)
                {
                    errors.Add("Too many installed files.");
                }

                // Duplicates are found on the normalised path with case ignored, so bin/Game.exe
                // and BIN/game.exe collide.
                var paths = new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);
                foreach (var file in state.Files)
                {
                    // An entry without a path is reported once and skipped, so its hash and size
                    // are not checked; other entries get every check even after a path error.
                    if (file is null || string.IsNullOrWhiteSpace(file.Path))
                    {
                        errors.Add("The state contains an entry without a path.");
                        continue;
                    }

                    try
                    {
                        var normalized = SafePath
                            .EnsureSafeRelativePath(file.Path);
                        if (!paths.Add(normalized))
                        {
                            errors.Add("The state contains duplicate paths.");
                        }
                    }
                    catch (PathSecurityException)
                    {
                        errors.Add("The state contains an unsafe path.");
                    }

                    if (!Sha256FileVerifier.IsSha256Hex(file.Sha256))
                    {
                        errors.Add(
                            "The state contains an invalid SHA-256 value.");
                    }

                    if (file.SizeBytes < 0)
                    {
                        errors.Add(
                            "The state contains a negative file size.");
                    }
                }
            }

            if (errors.Count > 0)
            {
                throw new LauncherException(
                    LauncherErrorCode.ManifestInvalid,
                    "The local launcher state is invalid: "
                    + string.Join(" ", errors));
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
