/*
 * Loads, saves and clears an UpdateJournal kept in one JSON file. Load parses the bytes once as a
 * JsonDocument to refuse repeated property names at any depth, then deserialises the same bytes
 * with unknown members disallowed and runs Validate. Save validates, serialises and size-checks
 * before touching the disk, then writes a new temporary file for ResilientFileReplace.Move.
 * Validate and its helpers ValidateRoot, ValidateFile and ValidateOptionalRelativePath append to
 * one error list reported in a single ManifestInvalid exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.IO;
using Cyvaria.Launcher.Update.Manifests;

namespace Cyvaria.Launcher.Update
{
    /// <summary>
    /// Stores the durable update transaction journal as strict V2 JSON. Writes replace
    /// the complete document after the temporary file has been flushed.
    /// </summary>
    public sealed class JsonUpdateJournalStore : IUpdateJournalStore
    {
        /// <summary>
        /// Trailing commas and comments are refused, and with no case-insensitivity option set,
        /// property names must match exactly.
        /// </summary>
        private static readonly JsonSerializerOptions
            SerializerOptions = new()
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true,
                MaxDepth = 16,
                AllowTrailingCommas = false,
                ReadCommentHandling = JsonCommentHandling.Disallow,
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            };

        /// <summary>
        /// 4 × 1024 × 1024 = 4,194,304 bytes, enforced on the file's length, on the bytes read and
        /// on the serialised output.
        /// </summary>
        public const int MaxJournalBytes = 4 * 1024 * 1024;

        private readonly string _journalFilePath;

        public JsonUpdateJournalStore(string journalFilePath)
        {
            if (string.IsNullOrWhiteSpace(journalFilePath))
            {
                throw new ArgumentException(
                    "A journal file path is required.",
                    nameof(journalFilePath));
            }

            if (!Path.IsPathRooted(journalFilePath))
            {
                throw new ArgumentException(
                    "The journal file path must be absolute.",
                    nameof(journalFilePath));
            }

            _journalFilePath = Path.GetFullPath(journalFilePath);
        }

        public UpdateJournal? Load()
        {
            // An absent journal loads as null; a journal that exists but is unreadable or invalid
            // throws.
            if (!File.Exists(_journalFilePath))
            {
                return null;
            }

            try
            {
                // The length comes from file metadata first, rejecting a large file before any
                // content is read.
                var info = new FileInfo(_journalFilePath);
                if (info.Length > MaxJournalBytes)
                {
                    throw new LauncherException(
                        LauncherErrorCode.ManifestInvalid,
                        $"The update journal exceeds the {MaxJournalBytes}-byte limit.");
                }

                var bytes = BoundedJsonFile.Read(
                    _journalFilePath,
                    MaxJournalBytes);
                // Checks the bytes actually returned, which can differ from the earlier length if
                // the file changed between the two calls.
                if (bytes.Length > MaxJournalBytes)
                {
                    throw new LauncherException(
                        LauncherErrorCode.ManifestInvalid,
                        $"The update journal exceeds the {MaxJournalBytes}-byte limit.");
                }

                // Parsed here only for the duplicate-name walk; MaxDepth 16 also bounds how deep
                // that recursive walk can go.
                using var document = JsonDocument.Parse(
                    bytes,
                    new JsonDocumentOptions
                    {
                        AllowTrailingCommas = false,
                        CommentHandling = JsonCommentHandling.Disallow,
                        MaxDepth = 16,
                    });
                // Repeated names would otherwise leave the deserialiser to pick one of the values,
                // so they are rejected before deserialising.
                EnsureNoDuplicateProperties(document.RootElement);

                // The same bytes are deserialised separately; the JsonDocument is disposed when
                // the try block ends, through its using declaration.
                var journal = JsonSerializer.Deserialize<UpdateJournal>(
                    bytes,
                    SerializerOptions);
                // Only a document that is the JSON literal null yields null here.
                if (journal is null)
                {
                    throw new LauncherException(
                        LauncherErrorCode.ManifestInvalid,
                        "The update journal is empty.");
                }

                Validate(journal);
                return journal;
            }
            catch (LauncherException)
            {
                throw;
            }
            catch (JsonException exception)
            {
                // Syntax errors, wrong value types, trailing commas, comments and unknown members
                // all arrive as JsonException and become ManifestInvalid.
                throw new LauncherException(
                    LauncherErrorCode.ManifestInvalid,
                    "The update journal is not valid JSON.",
                    exception);
            }
            catch (Exception exception) when (
                exception is IOException
                || exception is UnauthorizedAccessException
                || exception is NotSupportedException)
            {
                throw new LauncherException(
                    LauncherErrorCode.IoFailure,
                    "The update journal could not be read.",
                    exception);
            }
        }

        public void Save(UpdateJournal journal)
        {
            ArgumentNullException.ThrowIfNull(journal);
            // Validation runs before serialising, so an invalid journal never reaches the file
            // system.
            Validate(journal);

            var directory = Path.GetDirectoryName(_journalFilePath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new LauncherException(
                    LauncherErrorCode.ManifestInvalid,
                    "The update journal path is invalid.");
            }

            // A 32-digit GUID suffix gives each save its own temporary file next to the journal.
            var temporaryPath =
                _journalFilePath
                + ".tmp-"
                + Guid.NewGuid().ToString("N");
            // Serialising and size-checking before the try block means an oversized journal fails
            // with ManifestInvalid without creating a directory or temporary file.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(
                journal,
                SerializerOptions);
            if (bytes.Length > MaxJournalBytes)
            {
                throw new LauncherException(
                    LauncherErrorCode.ManifestInvalid,
                    $"The update journal exceeds the {MaxJournalBytes}-byte limit.");
            }

            try
            {
                SafePath
                    .EnsurePathChainHasNoReparsePoints(
                        _journalFilePath);
                Directory.CreateDirectory(directory);
                // CreateNew fails if the temporary path already exists instead of overwriting it,
                // and FileShare.None keeps other handles off the file while it is written.
                using (var stream = new FileStream(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    4096,
                    FileOptions.WriteThrough))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes through to the storage device before the stream
                    // closes and before the replace below runs.
                    stream.Flush(true);
                }

                ResilientFileReplace.Move(temporaryPath, _journalFilePath);
            }
            catch (Exception exception) when (
                exception is IOException
                || exception is UnauthorizedAccessException
                || exception is NotSupportedException)
            {
                throw new LauncherException(
                    LauncherErrorCode.IoFailure,
                    "The update journal could not be saved.",
                    exception);
            }
            finally
            {
                // Deletes the temporary file if the write or replace left it behind; errors there
                // are ignored so the original exception is not lost.
                TryDelete(temporaryPath);
            }
        }

        /// <summary>
        /// Best-effort removal: I/O and access errors are swallowed, so a journal that can't be
        /// deleted stays in place without any error. The reparse-point check runs first, and if it
        /// throws, nothing is deleted.
        /// </summary>
        public void Clear()
        {
            try
            {
                SafePath
                    .EnsurePathChainHasNoReparsePoints(
                        _journalFilePath);
                if (File.Exists(_journalFilePath))
                {
                    File.Delete(_journalFilePath);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Each rule adds its own message instead of stopping, so one exception reports every
        /// problem in the journal, including per-file ones.
        /// </summary>
        private static void Validate(UpdateJournal journal)
        {
            var errors = new List<string>();
            if (journal.SchemaVersion != UpdateJournal.CurrentSchemaVersion)
            {
                errors.Add("Unsupported journal schema version.");
            }

            // TransactionId must be a GUID in "N" format, 32 hex digits with no hyphens or braces,
            // so a hyphenated GUID fails.
            if (!Guid.TryParseExact(
                journal.TransactionId,
                "N",
                out _))
            {
                errors.Add("The transaction identifier is invalid.");
            }

            // Enum.IsDefined rejects numbers with no named member, such as a state of 99 read from
            // JSON as a plain number.
            if (!Enum.IsDefined(typeof(UpdateJournalState), journal.State))
            {
                errors.Add("The journal state is invalid.");
            }

            // An unset timestamp is one error; order is checked only when both are set, so a
            // journal created at 10:00 and updated at 09:59 fails.
            if (journal.CreatedAtUtc == default
                || journal.UpdatedAtUtc == default)
            {
                errors.Add("The journal timestamps are required.");
            }
            else if (journal.UpdatedAtUtc < journal.CreatedAtUtc)
            {
                errors.Add("The journal update timestamp precedes its creation.");
            }

            // The product must be exactly CYVARIA; unlike the installed-state check, case matters
            // here.
            if (!string.Equals(
                journal.Product,
                "CYVARIA",
                StringComparison.Ordinal))
            {
                errors.Add("The journal product is invalid.");
            }

            // The release ID must be non-blank and no longer than
            // ManifestLimits.MaxReleaseIdLength characters.
            if (string.IsNullOrWhiteSpace(journal.ReleaseId)
                || journal.ReleaseId.Length > ManifestLimits.MaxReleaseIdLength)
            {
                errors.Add("The journal release identifier is invalid.");
            }

            if (!Sha256FileVerifier.IsSha256Hex(journal.ManifestSha256))
            {
                errors.Add("The journal manifest hash is invalid.");
            }

            if (!ManifestVersion.TryParse(
                journal.Version,
                out _))
            {
                errors.Add("The journal version is invalid.");
            }

            if (!ManifestChannels.IsKnown(
                journal.Channel))
            {
                errors.Add("The journal channel is invalid.");
            }

            // Each root is checked on its own and labelled, so the message names which of client,
            // staging or backup failed.
            ValidateRoot(journal.ClientRoot, "client", errors);
            ValidateRoot(journal.StagingRoot, "staging", errors);
            ValidateRoot(journal.BackupRoot, "backup", errors);

            if (journal.Files is null)
            {
                errors.Add("The journal file list is missing.");
            }
            else
            {
                if (journal.Files.Count > ManifestLimits.MaxFileCount)
                {
                    errors.Add("The journal contains too many files.");
                }

                // Shared across all entries so ValidateFile can flag a path seen earlier;
                // comparison ignores case.
                var paths = new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);
                foreach (var file in journal.Files)
                {
                    ValidateFile(file, paths, errors);
                }
            }

            if (errors.Count > 0)
            {
                throw new LauncherException(
                    LauncherErrorCode.ManifestInvalid,
                    "The update journal is invalid: " + string.Join(" ", errors));
            }
        }

        /// <summary>
        /// A root must be non-blank and rooted before SafePath.NormalizeRoot is tried; its result
        /// is discarded, and only a PathSecurityException from it counts.
        /// </summary>
        private static void ValidateRoot(
            string root,
            string label,
            List<string> errors)
        {
            if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root))
            {
                errors.Add($"The journal {label} root is invalid.");
                return;
            }

            try
            {
                _ = SafePath.NormalizeRoot(root);
            }
            catch (PathSecurityException)
            {
                errors.Add($"The journal {label} root is unsafe.");
            }
        }

        private static void ValidateFile(
            UpdateJournalFile? file,
            HashSet<string> seen,
            List<string> errors)
        {
            // A null entry is reported once and nothing else about it is checked.
            if (file is null)
            {
                errors.Add("The journal contains a null file entry.");
                return;
            }

            string normalized;
            try
            {
                // The path must pass ManagedFilePolicy.EnsureAllowed; its normalised result feeds
                // the duplicate check, so a rejected path is never counted as seen.
                normalized = ManagedFilePolicy.EnsureAllowed(file.RelativePath);
                if (!seen.Add(normalized))
                {
                    errors.Add("The journal contains duplicate paths.");
                }
            }
            catch (PathSecurityException)
            {
                errors.Add("The journal contains an unsafe path.");
            }

            if (!Sha256FileVerifier.IsSha256Hex(file.ExpectedSha256))
            {
                errors.Add("The journal contains an invalid expected hash.");
            }

            // The expected size must lie in 0..ManifestLimits.MaxFileSizeBytes inclusive.
            if (file.ExpectedSizeBytes < 0
                || file.ExpectedSizeBytes > ManifestLimits.MaxFileSizeBytes)
            {
                errors.Add("The journal contains an invalid expected size.");
            }

            if (!Enum.IsDefined(typeof(UpdatePlanAction), file.Action))
            {
                errors.Add("The journal contains an invalid action.");
            }

            if (!Enum.IsDefined(typeof(UpdateJournalFileState), file.State))
            {
                errors.Add("The journal contains an invalid file state.");
            }

            // The original hash and size go together: a hash needs a non-negative size, a size
            // needs a hash, and both may be absent. A hash with a null size fails, as does a null
            // hash with size 10.
            if (file.OriginalSha256 is not null)
            {
                if (!Sha256FileVerifier.IsSha256Hex(file.OriginalSha256))
                {
                    errors.Add("The journal contains an invalid original hash.");
                }

                if (file.OriginalSizeBytes is not { } originalSize
                    || originalSize < 0)
                {
                    errors.Add("The journal contains an invalid original size.");
                }
            }
            else if (file.OriginalSizeBytes is not null)
            {
                errors.Add("The journal original size is present without a hash.");
            }

            // Staged and backup paths are optional; when present they face the same
            // ManagedFilePolicy check as the main path, but not the duplicate check.
            ValidateOptionalRelativePath(
                file.StagedRelativePath,
                "staged",
                errors);
            ValidateOptionalRelativePath(
                file.BackupRelativePath,
                "backup",
                errors);
            // Null error text passes; more than 512 characters fails.
            if (file.LastError is { Length: > 512 })
            {
                errors.Add("The journal error text is too long.");
            }
        }

        private static void ValidateOptionalRelativePath(
            string? path,
            string label,
            List<string> errors)
        {
            if (path is null)
            {
                return;
            }

            try
            {
                _ = ManagedFilePolicy.EnsureAllowed(path);
            }
            catch (PathSecurityException)
            {
                errors.Add($"The journal {label} path is unsafe.");
            }
        }

        /// <summary>
        /// Walks every object and array recursively. An object may not repeat a name, compared
        /// ordinally so state and State differ, and the first repeat throws at once instead of
        /// joining the error list.
        /// </summary>
        private static void EnsureNoDuplicateProperties(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var names = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var property in element.EnumerateObject())
                    {
                        if (!names.Add(property.Name))
                        {
                            throw new LauncherException(
                                LauncherErrorCode.ManifestInvalid,
                                "The update journal contains duplicate properties.");
                        }

                        EnsureNoDuplicateProperties(property.Value);
                    }

                    break;
                case JsonValueKind.Array:
                    foreach (var value in element.EnumerateArray())
                    {
                        EnsureNoDuplicateProperties(value);
                    }

                    break;
            }
        }

        /// <summary>
        /// Same best-effort cleanup as Clear: only IOException and UnauthorizedAccessException are
        /// ignored.
        /// </summary>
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
