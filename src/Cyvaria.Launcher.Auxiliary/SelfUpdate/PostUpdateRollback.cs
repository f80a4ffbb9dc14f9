/*
 * Undoes a launcher self-update that the new launcher never confirmed. SavePending and
 * SavePreviousState write the pending confirmation record and the prior receipt, and LoadPending
 * reads the record back. Rollback parses the signed manifest stored in that record and loads the
 * prior receipt. For each file in the manifest, it puts back the backup or moves aside a newly
 * added file, but only while the file still carries the failed release's hash. Only a run with no
 * errors saves the prior receipt to the state store and writes the quarantine marker that
 * IsQuarantined tests; ArchivePending files the record under its request id and an outcome.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.IO;
using Cyvaria.Launcher.Update;
using Cyvaria.Launcher.Update.Manifests;

namespace Cyvaria.Launcher.Auxiliary.SelfUpdate;

/// <summary>Everything describing one self-updater run that still awaits confirmation.</summary>
public sealed record PendingConfirmation
{
    public int SchemaVersion { get; init; } = 1;
    public string RequestId { get; init; } = string.Empty;
    public string TransactionId { get; init; } = string.Empty;
    public string ReleaseId { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    /// <summary>The launcher manifest that was activated, as its full signed envelope.</summary>
    public string ManifestEnvelope { get; init; } = string.Empty;
    public DateTimeOffset CommittedAtUtc { get; init; }
}

public sealed record PostUpdateRollbackResult(bool Succeeded, int Restored, int MovedAside, IReadOnlyList<string> Errors);

/// <summary>
/// The rollback an updater performs when the new launcher does not confirm itself:
/// restore the previous receipt and put back the launcher files this update
/// replaced — only those still carrying the new release's hash. Anything else (a file touched
/// by hand) is left alone and reported.
/// </summary>
public sealed class PostUpdateRollback
{
    /// <summary>
    /// The pending record is written and read with these same camelCase options, so its property
    /// names match on both sides.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    private readonly LauncherSelfUpdatePaths _paths;
    private readonly UpdateTransactionLayout _layout;
    private readonly IInstalledStateStore _stateStore;

    public PostUpdateRollback(LauncherSelfUpdatePaths paths, UpdateTransactionLayout layout, IInstalledStateStore stateStore)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _layout = layout ?? throw new ArgumentNullException(nameof(layout));
        _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        // Any layout other than the launcher install root is rejected, so a rollback never
        // resolves paths against another target.
        if (layout.TargetLayout != UpdateTargetLayout.LauncherInstallRoot)
        {
            throw new LauncherException(LauncherErrorCode.InvalidArgument, "Post-update rollback only applies to the launcher layout.");
        }
    }

    public static void SavePending(LauncherSelfUpdatePaths paths, PendingConfirmation pending)
    {
        // The record is written through WriteAtomic, which writes a uniquely named temp file and
        // then moves it over the target.
        WriteAtomic(paths.PendingConfirmationFile, JsonSerializer.Serialize(pending, JsonOptions));
    }

    public static PendingConfirmation? LoadPending(LauncherSelfUpdatePaths paths)
    {
        // A missing file means nothing is pending and gives null. A file that deserializes to
        // null, such as the JSON literal null, throws ManifestInvalid instead.
        return !File.Exists(paths.PendingConfirmationFile)
            ? null
            : JsonSerializer.Deserialize<PendingConfirmation>(File.ReadAllText(paths.PendingConfirmationFile), JsonOptions)
              ?? throw new LauncherException(LauncherErrorCode.ManifestInvalid, "The pending confirmation record is empty.");
    }

    public static void SavePreviousState(LauncherSelfUpdatePaths paths, InstalledState previous)
    {
        new JsonInstalledStateStore(paths.PreviousStateFile).Save(previous);
    }

    public static void ArchivePending(LauncherSelfUpdatePaths paths, PendingConfirmation pending, string outcome)
    {
        // With no pending file this returns quietly, so archiving a second time does nothing.
        if (!File.Exists(paths.PendingConfirmationFile))
        {
            return;
        }

        Directory.CreateDirectory(paths.ConfirmedRoot);
        // The archive name is the request id, a dot, the outcome and ".json"; for example, request
        // "abc" with outcome "rolledback" gives "abc.rolledback.json".
        var path = Path.Combine(paths.ConfirmedRoot, SafePath.ValidateSimpleName(pending.RequestId) + "." + outcome + ".json");
        ResilientFileReplace.Move(paths.PendingConfirmationFile, path);
    }

    public static bool IsQuarantined(LauncherSelfUpdatePaths paths, string releaseId)
    {
        try
        {
            return File.Exists(paths.QuarantineMarkerFor(releaseId));
        }
        catch (LauncherException)
        {
            return true; // a release id that cannot map to a marker is never startable
        }
    }

    public PostUpdateRollbackResult Rollback(PendingConfirmation pending)
    {
        ArgumentNullException.ThrowIfNull(pending);

        var errors = new List<string>();
        var restored = 0;
        var movedAside = 0;

        // The file list and hashes come from the envelope stored in the pending record, not from
        // the install folder. If parsing fails, the method returns before touching any file.
        var manifestParse = ManifestJson.ParseEnvelope(pending.ManifestEnvelope);
        if (!manifestParse.Succeeded || manifestParse.Manifest is null)
        {
            return new PostUpdateRollbackResult(false, 0, 0, new[] { "The failed release manifest cannot be read." });
        }

        InstalledState previous;
        try
        {
            // The prior receipt is read from PreviousStateFile, the copy written by
            // SavePreviousState, not from the live state store.
            previous = LoadPrevious();
        }
        catch (Exception caught) when (caught is LauncherException or IOException or JsonException)
        {
            return new PostUpdateRollbackResult(false, 0, 0, new[] { "The previous launcher receipt is missing: " + caught.Message });
        }

        // Replaced files are restored from BackupRoot/transactionId. Files the previous release
        // did not have are moved under RemovedRoot/transactionId rather than deleted.
        var backupRoot = SafePath.CombineUnderRoot(_layout.BackupRoot, SafePath.ValidateSimpleName(pending.TransactionId));
        var removedRoot = Path.Combine(_paths.RemovedRoot, SafePath.ValidateSimpleName(pending.TransactionId));

        // Each file either is skipped, records an error, or is restored or moved. Errors collect
        // per file and the loop goes on, so one bad file does not stop the others.
        foreach (var signedFile in manifestParse.Manifest.Files)
        {
            string resolved;
            try
            {
                resolved = UpdateIsolationPolicy.ResolveTargetPath(_layout, signedFile.Path);
            }
            catch (LauncherException caught)
            {
                errors.Add(signedFile.Path + ": " + caught.Message);
                continue;
            }

            // With no entry in the previous receipt, the failed release added this file.
            var previousEntry = previous.FindFile(SafePath.EnsureSafeRelativePath(signedFile.Path));
            if (previousEntry is not null && string.Equals(previousEntry.Sha256, signedFile.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                continue; // the failed release left this exact file untouched
            }

            string? currentHash;
            try
            {
                // A null hash means the file is absent on disk.
                currentHash = File.Exists(resolved) ? Hash(resolved) : null;
            }
            catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
            {
                // The file may still be held open; the rollback is retried on a later attempt.
                errors.Add(signedFile.Path + ": cannot be read (" + caught.GetType().Name + "); rollback will be retried.");
                continue;
            }

            // Skipping files that already match the prior receipt lets a retry after a partial
            // rollback pass over the work an earlier attempt finished.
            if (previousEntry is not null && currentHash is not null && string.Equals(currentHash, previousEntry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                continue; // already restored
            }

            // A file the failed release added that is already gone needs nothing.
            if (previousEntry is null && currentHash is null)
            {
                continue; // already removed
            }

            // A file carrying the failed release's hash still belongs to it; anything
            // else was changed after the update and must not be overwritten.
            if (currentHash is null || !string.Equals(currentHash, signedFile.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                errors.Add(signedFile.Path + ": changed after the update; left untouched.");
                continue;
            }

            try
            {
                if (previousEntry is not null)
                {
                    var backup = SafePath.CombineUnderRoot(backupRoot, SafePath.EnsureSafeRelativePath(signedFile.Path));
                    SafePath.EnsureNoReparsePoints(_layout.DataRoot, backup);
                    // The backup must hash to the prior receipt's value; otherwise the live file
                    // is kept and an error is recorded.
                    if (!File.Exists(backup) || !string.Equals(Hash(backup), previousEntry.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        errors.Add(signedFile.Path + ": verified backup is missing or corrupt.");
                        continue;
                    }

                    // The backup is copied to a uniquely named sibling and then moved over the
                    // target, so the backup itself stays in place for a later retry.
                    var restoredTemp = resolved + ".rollback-" + Guid.NewGuid().ToString("N");
                    File.Copy(backup, restoredTemp, overwrite: false);
                    File.Move(restoredTemp, resolved, overwrite: true);
                    restored++;
                }
                else
                {
                    var destination = SafePath.CombineUnderRoot(removedRoot, SafePath.EnsureSafeRelativePath(signedFile.Path));
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    // A file new in the failed release is moved, not deleted, keeping its relative
                    // path under the removed folder.
                    File.Move(resolved, destination, overwrite: true);
                    movedAside++;
                }
            }
            catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
            {
                errors.Add(signedFile.Path + ": " + caught.Message);
            }
        }

        // The receipt and marker are written only after a clean pass. Any error leaves them
        // unchanged, so a later attempt runs the loop again.
        if (errors.Count == 0)
        {
            _stateStore.Save(previous);
            Directory.CreateDirectory(_paths.QuarantineRoot);
            // The marker holds the version and a newline; IsQuarantined only checks that the
            // marker file exists.
            WriteAtomic(_paths.QuarantineMarkerFor(pending.ReleaseId), pending.Version + Environment.NewLine);
        }

        return new PostUpdateRollbackResult(errors.Count == 0, restored, movedAside, errors);
    }

    private InstalledState LoadPrevious()
    {
        var store = new JsonInstalledStateStore(_paths.PreviousStateFile);
        // A null load throws ManifestInvalid, which Rollback catches and reports as a missing
        // receipt.
        return store.Load() ?? throw new LauncherException(LauncherErrorCode.ManifestInvalid, "The previous launcher receipt is empty.");
    }

    private static string Hash(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The hex is lowercased, but every comparison in Rollback ignores case anyway.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static void WriteAtomic(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temp file sits in the target's own directory with a GUID suffix, so concurrent
        // writes do not collide.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(temp, content, new UTF8Encoding(false));
        ResilientFileReplace.Move(temp, path);
    }
}
