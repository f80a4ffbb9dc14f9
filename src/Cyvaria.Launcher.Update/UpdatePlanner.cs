/*
 * Decides which manifest files an update must write by classifying each entry as Install, Skip or
 * Update against the client directory and the recorded installed state. Both public CreatePlan
 * overloads check the client root, project manifest entries into PlanFile values and hand them to
 * BuildPlan. The legacy overload also checks the channel and runs the validator first. A file on
 * disk is never hashed: Skip rests only on the hash recorded in InstalledState, and the disk is
 * only probed for existence.
 */
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.IO;
using Cyvaria.Launcher.Update.Manifests;

namespace Cyvaria.Launcher.Update
{
    public sealed record UpdatePlanItem(
        string RelativePath,
        UpdatePlanAction Action,
        long SizeBytes,
        string Sha256);

    public sealed record UpdatePlan(
        string Version,
        IReadOnlyList<UpdatePlanItem> Items)
    {
        /// <summary>
        /// Counts every item whose action is not Skip; for items Install, Skip and Update it gives
        /// 2.
        /// </summary>
        public int FilesToWrite => Items.Count(item => item.Action != UpdatePlanAction.Skip);

        /// <summary>
        /// Sums sizes over the same non-Skip items; sizes 100 (Install), 50 (Skip) and 20 (Update)
        /// give 120.
        /// </summary>
        public long BytesToWrite => Items
            .Where(item => item.Action != UpdatePlanAction.Skip)
            .Sum(item => item.SizeBytes);
    }

    /// <summary>
    /// Compares authenticated manifests to the local installation and selects
    /// only eligible client files. Never deletes or writes files.
    /// </summary>
    public sealed class UpdatePlanner
    {
        private readonly ManifestValidator _validator;

        public UpdatePlanner(ManifestValidator? validator = null)
        {
            // The validator is only used by the legacy plaintext overload; the authenticated
            // overload relies on the manifest already being authenticated.
            _validator = validator ?? new ManifestValidator();
        }

        /// <summary>
        /// Creates the plan from an issuer-authenticated manifest. This is the
        /// preferred path for remote and local updates.
        /// </summary>
        public UpdatePlan CreatePlan(
            AuthenticatedManifest authenticatedManifest,
            InstalledState installedState,
            string clientRoot)
        {
            ArgumentNullException.ThrowIfNull(authenticatedManifest);
            // Null, empty and whitespace roots are rejected here, before SafePath.NormalizeRoot
            // runs.
            if (string.IsNullOrWhiteSpace(clientRoot))
            {
                throw new PathSecurityException("A client root directory is required.");
            }

            var manifest = authenticatedManifest.Manifest;
            var normalizedRoot = SafePath.NormalizeRoot(clientRoot);
            return BuildPlan(
                manifest.Version,
                manifest.Files.Select(
                    static file => new PlanFile(file.Path, file.SizeBytes, file.Sha256)),
                installedState,
                normalizedRoot);
        }

        /// <summary>
        /// Legacy plaintext-manifest path, restricted to the local channel.
        /// Remote channels must use <see cref="CreatePlan(AuthenticatedManifest,
        /// InstalledState, string)"/>.
        /// </summary>
        public UpdatePlan CreatePlan(
            UpdateManifest manifest,
            InstalledState installedState,
            string clientRoot)
        {
            ArgumentNullException.ThrowIfNull(manifest);
            if (string.IsNullOrWhiteSpace(clientRoot))
            {
                throw new PathSecurityException("A client root directory is required.");
            }

            // Ordinal comparison, so a channel such as "Local" or "LOCAL" is rejected as well.
            if (!string.Equals(manifest.Channel, "local", StringComparison.Ordinal))
            {
                throw new LauncherException(
                    LauncherErrorCode.ManifestInvalid,
                    "The legacy planning path is restricted to the local channel. Use an authenticated manifest.");
            }

            // Runs after the channel check, so a non-local manifest fails with the channel error
            // even if it is also malformed.
            _validator.ThrowIfInvalid(manifest);
            var normalizedRoot = SafePath.NormalizeRoot(clientRoot);
            return BuildPlan(
                manifest.Version,
                manifest.Files.Select(
                    static file => new PlanFile(file.Path, file.SizeBytes, file.Sha256)),
                installedState,
                normalizedRoot);
        }

        private static UpdatePlan BuildPlan(
            string version,
            IEnumerable<PlanFile> files,
            InstalledState installedState,
            string normalizedRoot)
        {
            var installedByPath = BuildInstalledLookup(installedState);
            // Duplicates are detected case-insensitively on the path returned by
            // ManagedFilePolicy, so "Data/a.bin" and "data/A.bin" count as one path and the second
            // throws.
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var items = new List<UpdatePlanItem>();

            foreach (var file in files)
            {
                // The returned path, not the raw manifest path, is what is deduplicated, joined to
                // the root and stored in the plan item.
                var relativePath = ManagedFilePolicy.EnsureAllowed(file.Path);
                if (!seenPaths.Add(relativePath))
                {
                    throw new LauncherException(
                        LauncherErrorCode.ManifestInvalid,
                        $"The manifest contains the duplicate path '{relativePath}'.");
                }

                var destination = SafePath.CombineUnderRoot(normalizedRoot, relativePath);
                UpdatePlanAction action;
                // A missing destination is Install even when the installed state still lists the
                // path with a matching hash.
                if (!File.Exists(destination))
                {
                    action = UpdatePlanAction.Install;
                }
                else if (installedByPath.TryGetValue(relativePath, out var installed)
                         && string.Equals(installed.Sha256, file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // Skip needs both an existing file and a recorded hash equal to the manifest
                    // hash, ignoring hex letter case.
                    action = UpdatePlanAction.Skip;
                }
                else
                {
                    // Covers files present on disk but absent from the installed state, and files
                    // whose recorded hash differs from the manifest.
                    action = UpdatePlanAction.Update;
                }

                items.Add(new UpdatePlanItem(
                    relativePath,
                    action,
                    file.SizeBytes,
                    file.Sha256));
            }

            return new UpdatePlan(version, items);
        }

        private static Dictionary<string, InstalledFile> BuildInstalledLookup(
            InstalledState installedState)
        {
            var lookup = new Dictionary<string, InstalledFile>(StringComparer.OrdinalIgnoreCase);
            // A null state or null file list yields an empty lookup, so every existing destination
            // file is planned as Update.
            if (installedState?.Files is null)
            {
                return lookup;
            }

            foreach (var installed in installedState.Files)
            {
                if (installed is null || string.IsNullOrWhiteSpace(installed.Path))
                {
                    continue;
                }

                try
                {
                    // Keys are the checked relative paths compared case-insensitively; if two
                    // entries map to the same key, the later one replaces the earlier.
                    lookup[SafePath.EnsureSafeRelativePath(installed.Path)] = installed;
                }
                catch (PathSecurityException)
                {
                    // A malformed entry in local state must not block the planner.
                    // Whatever suspicious content it refers to will be reinstalled
                    // or evaluated like any other new file.
                }
            }

            return lookup;
        }

        /// <summary>
        /// Common shape for files from either manifest type, letting BuildPlan serve both
        /// overloads.
        /// </summary>
        private readonly record struct PlanFile(string Path, long SizeBytes, string Sha256);
    }
}
