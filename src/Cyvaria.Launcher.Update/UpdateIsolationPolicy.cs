/*
 * Checks that an update's filesystem layout keeps each role apart, returning an
 * UpdateTransactionLayout or throwing a LauncherException with the isolation-violation code.
 * Validate picks a branch by target layout. The client-subdirectory branch needs a Client folder
 * under a data root that is not a volume root, with transaction roots, journal and lock inside
 * that root but outside the client. The launcher branch confines them to the reserved .launcher
 * folder. Both branches end with reparse-point and protected-root checks, and ResolveTargetPath
 * later maps manifest-relative paths into the validated client root.
 */
using System.IO;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.IO;
using Cyvaria.Launcher.Update.Manifests;

namespace Cyvaria.Launcher.Update;

/// <summary>
/// Authoritative transaction-layout authorization shared by planning,
/// preparation, apply, rollback and recovery.
/// </summary>
public static class UpdateIsolationPolicy
{
    /// <summary>Required terminal component of an explicitly declared client root.</summary>
    public const string ClientFolderName = "Client";

    /// <summary>
    /// Reserved launcher-owned folder inside the installation root. It holds
    /// the launcher's own self-update journal, lock and transaction roots when
    /// <see cref="UpdateTargetLayout.LauncherInstallRoot"/> is used.
    /// </summary>
    public const string LauncherStateFolderName = ".launcher";

    /// <summary>
    /// Installation-root entries reserved for launcher bookkeeping. Manifest
    /// paths must never target them: they would collide with the Client
    /// target, journal, lock or launcher transaction roots.
    /// </summary>
    public static readonly IReadOnlyList<string> ReservedLauncherRootEntries =
        new[] { ClientFolderName, LauncherStateFolderName };

    /// <summary>
    /// Runs every check in a fixed order and only builds the layout once all have passed, so
    /// callers never receive a partly validated layout.
    /// </summary>
    public static UpdateTransactionLayout Validate(UpdateTransactionOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Launcher self-updates branch off here, and any layout value other than these two is
        // rejected.
        if (options.TargetLayout == UpdateTargetLayout.LauncherInstallRoot)
            return ValidateLauncherInstallRoot(options);

        if (options.TargetLayout != UpdateTargetLayout.ClientSubdirectory)
            throw Isolation("The update target layout is not supported.");

        // The component comparison is ordinal, so only the exact lowercase string "launcher" is
        // refused here.
        if (string.Equals(options.ExpectedComponent, "launcher", StringComparison.Ordinal))
            throw Isolation("Launcher manifests may only be applied to the launcher installation root layout.");

        // A volume root is refused after trimming separators from both sides: for "D:\" the path
        // root is also "D:\", both trim to "D:" and the check throws, while "D:\Cyvaria" passes.
        string dataRoot = SafePath.NormalizeRoot(options.DataRoot);
        string? dataPathRoot = Path.GetPathRoot(dataRoot);
        if (string.IsNullOrEmpty(dataPathRoot) ||
            string.Equals(
                dataRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                dataPathRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
        {
            throw Isolation("The launcher data root cannot be a volume root.");
        }
        string client = SafePath.NormalizeRoot(options.ClientRoot);
        // The client root must equal the data root plus "Client", compared case-insensitively: for
        // data root D:\Cyvaria only D:\Cyvaria\Client is accepted.
        string expectedClient = Path.Combine(dataRoot, ClientFolderName);
        if (!string.Equals(client, expectedClient, StringComparison.OrdinalIgnoreCase))
        {
            throw Isolation($"The update client root must be exactly '{expectedClient}'.");
        }

        string staging = SafePath.NormalizeRoot(options.StagingRoot);
        string backup = SafePath.NormalizeRoot(options.BackupRoot);
        string download = SafePath.NormalizeRoot(options.DownloadRoot);
        // Each transaction root must sit inside the data root; the label only selects the error
        // message.
        EnsureManagedRoot(dataRoot, staging, "staging");
        EnsureManagedRoot(dataRoot, backup, "backup");
        EnsureManagedRoot(dataRoot, download, "download");

        // Nesting is rejected in both directions, so a transaction root may neither contain the
        // client nor lie inside it.
        if (SafePath.IsUnderRoot(client, staging) || SafePath.IsUnderRoot(staging, client) ||
            SafePath.IsUnderRoot(client, backup) || SafePath.IsUnderRoot(backup, client) ||
            SafePath.IsUnderRoot(client, download) || SafePath.IsUnderRoot(download, client))
        {
            throw Isolation("Staging, backup and download roots must be outside the client root.");
        }
        // With three roots the loop checks three pairs (staging-backup, staging-download,
        // backup-download), each in both directions.
        var transactionRoots = new[] { staging, backup, download };
        for (int i = 0; i < transactionRoots.Length; i++)
        {
            for (int j = i + 1; j < transactionRoots.Length; j++)
            {
                if (SafePath.IsUnderRoot(transactionRoots[i], transactionRoots[j]) ||
                    SafePath.IsUnderRoot(transactionRoots[j], transactionRoots[i]))
                {
                    throw Isolation("Staging, backup and download roots must be distinct directories.");
                }
            }
        }

        // Journal and lock paths must be absolute; they are full-path normalized but, unlike
        // directory roots, not passed through SafePath.NormalizeRoot.
        string journal = NormalizeFilePath(options.JournalFilePath, "journal");
        string lockFile = NormalizeFilePath(options.LockFilePath, "lock");
        if (!SafePath.IsUnderRoot(dataRoot, journal) || SafePath.IsUnderRoot(client, journal))
            throw Isolation("The update journal must be inside the launcher data root and outside the client root.");
        if (!SafePath.IsUnderRoot(dataRoot, lockFile) || SafePath.IsUnderRoot(client, lockFile))
            throw Isolation("The update lock must be inside the launcher data root and outside the client root.");

        // The null-forgiving operator relies on the client root having a non-empty path root,
        // which follows from the earlier data-root check. Each transaction root's path root is
        // compared to it case-insensitively.
        string volumeRoot = Path.GetPathRoot(client)!;
        foreach (string root in new[] { staging, backup, download })
        {
            if (!string.Equals(Path.GetPathRoot(root), volumeRoot, StringComparison.OrdinalIgnoreCase))
                throw Isolation("Staging, backup and client roots must be on the same volume.");
        }
        // These limits repeat the checks in ValidateCommonLimits, which the launcher branch calls
        // instead.
        if (options.MaxTransactionBytes < 1)
            throw Isolation("The transaction byte limit must be positive.");
        if (options.MinimumFreeSpaceBytes < 0)
            throw Isolation("The minimum free-space reserve cannot be negative.");
        if (options.BackupRetentionDays is < 0 or > 365)
            throw Isolation("The backup retention period must be between 0 and 365 days.");
        if (options.MaxBackupSets is < 1 or > 100)
            throw Isolation("The backup set limit must be between 1 and 100.");
        if (!ManifestChannels.IsKnown(options.ExpectedChannel))
            throw Isolation("The expected update channel is invalid.");

        // Refuse already-existing managed paths with reparse points anywhere
        // in their chain: attackers must not redirect launcher state through
        // junctions or symlinks.
        foreach (string existing in new[] { dataRoot, client, staging, backup, download })
            EnsureExistingPathHasNoReparsePoints(dataRoot, existing);
        EnsureExistingPathHasNoReparsePoints(dataRoot, journal);
        EnsureExistingPathHasNoReparsePoints(dataRoot, lockFile);

        var layout = new UpdateTransactionLayout(
            dataRoot, client, staging, backup, download, journal, lockFile,
            UpdateTargetLayout.ClientSubdirectory);
        // Protected-root overlap is checked last, against the finished layout, so it sees the
        // normalized paths.
        ValidateProtectedPaths(layout, options.ProtectedRoots);
        return layout;
    }

    /// <summary>
    /// Branch used for self-updates: DataRoot is the installation root, the update target is that
    /// root itself, and every piece of transaction state must live under its .launcher folder.
    /// </summary>
    private static UpdateTransactionLayout ValidateLauncherInstallRoot(
        UpdateTransactionOptions options)
    {
        // The manifest component must be exactly "launcher", the mirror of the rule in the
        // client-subdirectory branch.
        if (!string.Equals(options.ExpectedComponent, "launcher", StringComparison.Ordinal))
            throw Isolation("The launcher installation root may only be updated by launcher manifests.");

        string installRoot = SafePath.NormalizeRoot(options.DataRoot);
        string? installPathRoot = Path.GetPathRoot(installRoot);
        if (string.IsNullOrEmpty(installPathRoot) ||
            string.Equals(
                installRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                installPathRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
        {
            throw Isolation("The launcher installation root cannot be a volume root.");
        }

        string client = SafePath.NormalizeRoot(options.ClientRoot);
        // Unlike the client branch, the client root here is the installation root, not a Client
        // subfolder.
        if (!string.Equals(client, installRoot, StringComparison.OrdinalIgnoreCase))
            throw Isolation("The launcher self-update target must be the installation root itself.");

        // The state folder is derived from the installation root rather than taken from options,
        // so callers cannot relocate it.
        string state = SafePath.NormalizeRoot(Path.Combine(installRoot, LauncherStateFolderName));
        string staging = SafePath.NormalizeRoot(options.StagingRoot);
        string backup = SafePath.NormalizeRoot(options.BackupRoot);
        string download = SafePath.NormalizeRoot(options.DownloadRoot);

        // Transaction roots must live under the reserved launcher state
        // folder, never anywhere else in the installation root.
        foreach ((string root, string label) in new[]
        {
            (staging, "staging"), (backup, "backup"), (download, "download")
        })
        {
            // The equality test rejects using the state folder itself as a transaction root; only
            // subdirectories of it pass.
            if (!SafePath.IsUnderRoot(state, root) || string.Equals(root, state, StringComparison.OrdinalIgnoreCase))
            {
                throw Isolation(
                    $"The {label} root must be a subdirectory of the reserved launcher state folder.");
            }
        }
        var transactionRoots = new[] { staging, backup, download };
        for (int i = 0; i < transactionRoots.Length; i++)
        {
            for (int j = i + 1; j < transactionRoots.Length; j++)
            {
                if (SafePath.IsUnderRoot(transactionRoots[i], transactionRoots[j]) ||
                    SafePath.IsUnderRoot(transactionRoots[j], transactionRoots[i]))
                {
                    throw Isolation("Staging, backup and download roots must be distinct directories.");
                }
            }
        }

        string journal = NormalizeFilePath(options.JournalFilePath, "journal");
        string lockFile = NormalizeFilePath(options.LockFilePath, "lock");
        // Journal and lock only need to be under the state folder. Their distinctness from the
        // transaction roots is not checked here.
        if (!SafePath.IsUnderRoot(state, journal) || !SafePath.IsUnderRoot(state, lockFile))
        {
            throw Isolation("The self-update journal and lock must be inside the reserved launcher state folder.");
        }

        ValidateCommonLimits(options);

        // The installation root is also the client root, so listing it once covers both.
        foreach (string existing in new[] { installRoot, staging, backup, download })
            EnsureExistingPathHasNoReparsePoints(installRoot, existing);
        EnsureExistingPathHasNoReparsePoints(installRoot, journal);
        EnsureExistingPathHasNoReparsePoints(installRoot, lockFile);

        var layout = new UpdateTransactionLayout(
            installRoot, client, staging, backup, download, journal, lockFile,
            UpdateTargetLayout.LauncherInstallRoot);
        ValidateProtectedPaths(layout, options.ProtectedRoots);
        return layout;
    }

    /// <summary>
    /// Value ranges shared by both layouts: at least 1 transaction byte, a reserve of 0 or more,
    /// retention of 0 to 365 days, 1 to 100 backup sets and a channel known to ManifestChannels.
    /// </summary>
    private static void ValidateCommonLimits(UpdateTransactionOptions options)
    {
        if (options.MaxTransactionBytes < 1)
            throw Isolation("The transaction byte limit must be positive.");
        if (options.MinimumFreeSpaceBytes < 0)
            throw Isolation("The minimum free-space reserve cannot be negative.");
        if (options.BackupRetentionDays is < 0 or > 365)
            throw Isolation("The backup retention period must be between 0 and 365 days.");
        if (options.MaxBackupSets is < 1 or > 100)
            throw Isolation("The backup set limit must be between 1 and 100.");
        if (!ManifestChannels.IsKnown(options.ExpectedChannel))
            throw Isolation("The expected update channel is invalid.");
    }

    /// <summary>
    /// Whether a (validated) manifest path is allowed for the given target
    /// layout. Launcher self-updates must never target launcher-owned
    /// installation entries (Client or .launcher): doing so would collide with
    /// the Client target, journal, lock or launcher transaction roots.
    /// </summary>
    public static bool IsTargetPathAllowed(UpdateTargetLayout layout, string relativePath)
    {
        // The relative path is always passed through ManagedFilePolicy.EnsureAllowed first, and
        // its returned form is what gets inspected.
        string validated = ManagedFilePolicy.EnsureAllowed(relativePath);
        // For the client-subdirectory layout no path is reserved beyond what ManagedFilePolicy
        // enforces.
        if (layout != UpdateTargetLayout.LauncherInstallRoot)
            return true;

        // Only the first segment matters, compared case-insensitively: "client/data.pak" and
        // ".Launcher\journal.json" are refused, while "bin/Client.dll" is allowed.
        string first = validated.Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries)[0];
        return !ReservedLauncherRootEntries.Any(
            reserved => string.Equals(reserved, first, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Combines a manifest path with the layout's client root after the reserved-entry check. Final
    /// containment under the root is left to SafePath.CombineUnderRoot.
    /// </summary>
    public static string ResolveTargetPath(UpdateTransactionLayout layout, string relativePath)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (!IsTargetPathAllowed(layout.TargetLayout, relativePath))
        {
            throw Isolation(
                "The manifest path targets a reserved launcher entry (Client or .launcher).");
        }

        return SafePath.CombineUnderRoot(layout.ClientRoot, relativePath);
    }

    public static void ValidateProtectedPaths(
        UpdateTransactionLayout layout,
        IReadOnlyList<string>? protectedRoots)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // A null or empty protected list means nothing is protected, and the method returns
        // without checking.
        if (protectedRoots is null || protectedRoots.Count == 0)
            return;

        // Directory roots are tested both ways, because a root that contains a protected
        // installation is as dangerous as one inside it. The journal and lock files are only
        // tested for lying inside a protected root.
        EnsureNotProtected(layout.ClientRoot, protectedRoots, bothDirections: true);
        EnsureNotProtected(layout.StagingRoot, protectedRoots, bothDirections: true);
        EnsureNotProtected(layout.BackupRoot, protectedRoots, bothDirections: true);
        EnsureNotProtected(layout.DownloadRoot, protectedRoots, bothDirections: true);
        EnsureNotProtected(layout.JournalFilePath, protectedRoots, bothDirections: false);
        EnsureNotProtected(layout.LockFilePath, protectedRoots, bothDirections: false);
    }

    public static void EnsureNotProtected(
        string path,
        IReadOnlyList<string>? protectedRoots,
        bool bothDirections)
    {
        if (protectedRoots is null || protectedRoots.Count == 0)
            return;

        // The candidate is made absolute with Path.GetFullPath, while each protected entry is
        // normalized with SafePath.NormalizeRoot.
        string candidate = Path.GetFullPath(path);
        foreach (string protectedRoot in protectedRoots)
        {
            // A blank protected entry throws instead of being skipped, so a malformed list cannot
            // silently drop protection.
            if (string.IsNullOrWhiteSpace(protectedRoot))
                throw Isolation("A protected installation path is invalid.");

            string normalizedProtected = SafePath.NormalizeRoot(protectedRoot);
            // Example: protected D:\Games\Other and candidate D:\Games. The first test fails, and
            // with bothDirections set the reverse test finds the protected path inside the
            // candidate and throws.
            bool overlaps = SafePath.IsUnderRoot(normalizedProtected, candidate);
            if (!overlaps && bothDirections)
                overlaps = SafePath.IsUnderRoot(candidate, normalizedProtected);
            if (overlaps)
            {
                throw Isolation(
                    $"The update path '{candidate}' overlaps the protected installation '{normalizedProtected}'.");
            }
        }
    }

    public static void EnsureExistingPathHasNoReparsePoints(string root, string path)
    {
        // The chain check on the path itself always runs, even when the root does not exist.
        SafePath.EnsurePathChainHasNoReparsePoints(path);

        // Only inspect ancestors that actually exist; the root itself may
        // legitimately not exist yet (recovery inspection of an empty layout).
        if (!Directory.Exists(root) && !File.Exists(root))
            return;

        SafePath.EnsureNoReparsePoints(root, path);
    }

    public static void EnsureDirectoryHasNoReparsePoints(string root, string directory)
    {
        // A missing directory passes silently; only an existing one is scanned relative to the
        // root.
        if (Directory.Exists(directory))
            SafePath.EnsureNoReparsePoints(root, directory);
    }

    private static void EnsureManagedRoot(string dataRoot, string path, string label)
    {
        if (!SafePath.IsUnderRoot(dataRoot, path))
            throw Isolation($"The {label} root must be inside the launcher data root.");
    }

    /// <summary>
    /// Rejects blank or relative paths: "journal.json" throws, while "D:\Cyvaria\journal.json" is
    /// returned in full-path form.
    /// </summary>
    private static string NormalizeFilePath(string path, string label)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
            throw Isolation($"An absolute {label} path is required.");
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Every policy failure uses the UpdateIsolationViolation code, so callers can tell layout
    /// refusals apart from other launcher errors.
    /// </summary>
    private static LauncherException Isolation(string message)
        => new LauncherException(LauncherErrorCode.UpdateIsolationViolation, message);
}
