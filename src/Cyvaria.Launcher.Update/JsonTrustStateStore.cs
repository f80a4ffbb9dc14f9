/*
 * Reads and writes TrustState in one JSON file. A missing file loads as null, while oversized or
 * malformed content becomes ManifestInvalid and file-system errors become IoFailure. Save
 * validates, writes a uniquely named temporary file and hands it to ResilientFileReplace.Move.
 * Unlike the installed-state and journal stores, Validate stops at the first broken rule, so the
 * exception names only that one problem.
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
    /// <summary>
    /// Stores the local root of trust as a small, strictly validated JSON document.
    /// </summary>
    public sealed class JsonTrustStateStore : ITrustStateStore
    {
        /// <summary>
        /// Unlike the installed-state options, property names here match case-insensitively, while
        /// unmapped members still fail deserialisation.
        /// </summary>
        private static readonly JsonSerializerOptions
            SerializerOptions = new()
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                PropertyNameCaseInsensitive = true,
                WriteIndented = true,
                MaxDepth = 16,
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
            };

        /// <summary>
        /// 256 × 1024 = 262,144 bytes, used by both Load and Save.
        /// </summary>
        public const int MaxStateBytes = 256 * 1024;

        /// <summary>
        /// Caps the added-key list and the revoked-ID list separately, so up to 64 of each.
        /// </summary>
        public const int MaxKeys = 64;

        private readonly string _stateFilePath;

        public JsonTrustStateStore(string stateFilePath)
        {
            if (string.IsNullOrWhiteSpace(stateFilePath))
            {
                throw new ArgumentException(
                    "A trust state file path is required.",
                    nameof(stateFilePath));
            }

            if (!Path.IsPathRooted(stateFilePath))
            {
                throw new ArgumentException(
                    "The trust state file path must be absolute.",
                    nameof(stateFilePath));
            }

            _stateFilePath = Path.GetFullPath(stateFilePath);
        }

        public TrustState? Load()
        {
            if (!File.Exists(_stateFilePath))
            {
                return null;
            }

            try
            {
                // The size is taken from file metadata first, so an oversized file is rejected
                // from its length alone; the bounded read below gets the same cap.
                var length = new FileInfo(_stateFilePath).Length;
                if (length > MaxStateBytes)
                {
                    throw new LauncherException(
                        LauncherErrorCode.ManifestInvalid,
                        "The local trust state exceeds the supported size.");
                }

                var state = JsonSerializer.Deserialize<TrustState>(
                    BoundedJsonFile.Read(
                        _stateFilePath,
                        MaxStateBytes),
                    SerializerOptions);
                // A document consisting of the JSON literal null deserialises to null and is
                // rejected.
                if (state is null)
                {
                    throw new LauncherException(
                        LauncherErrorCode.ManifestInvalid,
                        "The local trust state is empty.");
                }

                Validate(state);
                return state;
            }
            catch (LauncherException)
            {
                // Validation's LauncherExceptions keep their own messages instead of being
                // rewrapped.
                throw;
            }
            catch (JsonException exception)
            {
                throw new LauncherException(
                    LauncherErrorCode.ManifestInvalid,
                    "The local trust state is invalid.",
                    exception);
            }
            catch (Exception exception) when (
                exception is IOException
                || exception is UnauthorizedAccessException)
            {
                throw new LauncherException(
                    LauncherErrorCode.IoFailure,
                    "The local trust state could not be read.",
                    exception);
            }
        }

        public void Save(TrustState state)
        {
            ArgumentNullException.ThrowIfNull(state);
            // Validation comes first, so an invalid trust state never reaches the temporary file.
            Validate(state);

            var directory = Path.GetDirectoryName(_stateFilePath);
            // GetDirectoryName yields null for a root path such as C:\, which is rejected.
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new LauncherException(
                    LauncherErrorCode.ManifestInvalid,
                    "The trust state file path is invalid.");
            }

            var temporaryPath =
                _stateFilePath
                + ".tmp-"
                + Guid.NewGuid().ToString("N");

            try
            {
                // The reparse-point check runs before the directory is created or any bytes are
                // written.
                SafePath
                    .EnsurePathChainHasNoReparsePoints(
                        _stateFilePath);
                Directory.CreateDirectory(directory);
                var json = JsonSerializer.Serialize(state, SerializerOptions);
                // Counts UTF-8 bytes, so non-ASCII text uses more of the 262,144-byte budget than
                // its character count suggests.
                if (Encoding.UTF8.GetByteCount(json) > MaxStateBytes)
                {
                    throw Invalid("The trust state exceeds its byte limit.");
                }

                File.WriteAllText(temporaryPath, json, new UTF8Encoding(false));
                ResilientFileReplace.Move(temporaryPath, _stateFilePath);
            }
            catch (Exception exception) when (
                exception is IOException
                || exception is UnauthorizedAccessException
                || exception is NotSupportedException)
            {
                throw new LauncherException(
                    LauncherErrorCode.IoFailure,
                    "The local trust state could not be saved.",
                    exception);
            }
            finally
            {
                // Removes any temporary file left by a failed write or replace; its own delete
                // errors are ignored so the original exception survives.
                TryDelete(temporaryPath);
            }
        }

        /// <summary>
        /// Rules are checked in a fixed order, authorisations first, and the first failure throws
        /// ManifestInvalid through Invalid.
        /// </summary>
        private static void Validate(TrustState state)
        {
            // The list must exist and hold at most 128 authorisations, none null or blank and none
            // whose Document length exceeds ManifestLimits.MaxRotationDocumentBytes.
            if (state.Authorizations is null
                || state.Authorizations.Count > 128
                || state.Authorizations.Any(
                    item => item is null
                        || string.IsNullOrWhiteSpace(item.Document)
                        || item.Document.Length > ManifestLimits.MaxRotationDocumentBytes))
            {
                throw Invalid("Invalid signed trust authorisations.");
            }

            if (state.SchemaVersion != 1)
            {
                throw Invalid("Unsupported trust state schema version.");
            }

            // Sequence numbers may be zero but not negative.
            if (state.RotationSequence < 0
                || state.RevocationSequence < 0)
            {
                throw Invalid("Trust state sequences must not be negative.");
            }

            if (state.AddedKeys is null)
            {
                throw Invalid("The trust state key list is missing.");
            }

            if (state.AddedKeys.Count > MaxKeys)
            {
                throw Invalid(
                    $"The trust state contains more than {MaxKeys} keys.");
            }

            // Key identifiers are compared ordinally, so IDs differing only in case count as
            // distinct keys, unlike the case-insensitive path checks of the installed state.
            var keyIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var key in state.AddedKeys)
            {
                // A null entry is rejected here before any of its members are read.
                if (key is null
                    || !TrustedManifestKey.IsValidKeyId(key.KeyId))
                {
                    throw Invalid("The trust state contains an invalid key identifier.");
                }

                if (!keyIds.Add(key.KeyId))
                {
                    throw Invalid("The trust state contains duplicate key identifiers.");
                }

                // The algorithm must be on ManifestAlgorithms' allow list before the key bytes are
                // decoded.
                if (!ManifestAlgorithms.IsAllowed(key.Algorithm))
                {
                    throw Invalid("The trust state contains an unauthorised key algorithm.");
                }

                byte[] publicKey;
                try
                {
                    // Invalid Base64 text raises FormatException, reported as a malformed key.
                    publicKey = Convert.FromBase64String(
                        key.PublicKeyBase64);
                }
                catch (FormatException)
                {
                    throw Invalid("The trust state contains a malformed public key.");
                }

                try
                {
                    // The key is built and then discarded: its constructor serves only as a check,
                    // and an ArgumentException from it marks the key as unacceptable.
                    _ = new TrustedManifestKey(
                        key.KeyId,
                        key.Algorithm,
                        publicKey);
                }
                catch (ArgumentException)
                {
                    throw Invalid("The trust state contains an unauthorised public key.");
                }
            }

            // Revoked IDs are checked for format and uniqueness only; they need not match any
            // entry in AddedKeys.
            if (state.RevokedKeyIds is null)
            {
                throw Invalid("The trust state revocation list is missing.");
            }

            if (state.RevokedKeyIds.Count > MaxKeys)
            {
                throw Invalid(
                    $"The trust state contains more than {MaxKeys} revoked keys.");
            }

            var revokedKeyIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var value in state.RevokedKeyIds)
            {
                if (!TrustedManifestKey.IsValidKeyId(value))
                {
                    throw Invalid(
                        "The trust state contains an invalid revoked key identifier.");
                }

                if (!revokedKeyIds.Add(value))
                {
                    throw Invalid(
                        "The trust state contains duplicate revoked key identifiers.");
                }
            }
        }

        /// <summary>
        /// Returns the exception for the caller to throw, keeping every validation failure on the
        /// ManifestInvalid code.
        /// </summary>
        private static LauncherException Invalid(string message)
        {
            return new LauncherException(
                LauncherErrorCode.ManifestInvalid,
                message);
        }

        /// <summary>
        /// Best-effort cleanup: only IOException and UnauthorizedAccessException are swallowed.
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
