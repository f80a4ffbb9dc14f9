/*
 * Hands a launcher self-update over to a separate updater process. Start accepts only a signed
 * manifest for the launcher component on a distribution channel. It then creates a request id,
 * copies the updater runtime files into a new run folder for that id, saves a SelfUpdateRequest
 * with the launcher's process details and manifest hash, and starts the copied updater with the
 * install root as its argument. SystemUpdaterProcessStarter starts the process directly, with no
 * shell and no window, and returns its id without waiting for it.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.IO;
using Cyvaria.Launcher.Core.Time;
using Cyvaria.Launcher.Update;
using Cyvaria.Launcher.Update.Manifests;

namespace Cyvaria.Launcher.Auxiliary.SelfUpdate;

/// <summary>Starts the updater process.</summary>
public interface IUpdaterProcessStarter
{
    /// <returns>The started process id.</returns>
    int Start(string executablePath, string arguments, string workingDirectory);
}

public sealed class SystemUpdaterProcessStarter : IUpdaterProcessStarter
{
    public int Start(string executablePath, string arguments, string workingDirectory)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            Arguments = arguments,
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // Disposing the Process object releases only the handle; the updater keeps running.
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("The launcher updater could not be started.");
        return process.Id;
    }
}

public sealed record SelfUpdateHandoffResult(string RequestId, string UpdaterPath, int UpdaterProcessId);

/// <summary>
/// Before the launcher closes: record a self-update request for the signed launcher manifest
/// and start a copy of the updater taken out of the install folder.
/// </summary>
public sealed class SelfUpdateHandoff
{
    public const string InstallRootArgument = "--install-root";

    private readonly LauncherSelfUpdatePaths _paths;
    private readonly IUpdaterProcessStarter _starter;
    private readonly IClock _clock;

    public SelfUpdateHandoff(LauncherSelfUpdatePaths paths, IUpdaterProcessStarter starter, IClock clock)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _starter = starter ?? throw new ArgumentNullException(nameof(starter));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public SelfUpdateHandoffResult Start(AuthenticatedManifest launcherManifest, int launcherProcessId, DateTimeOffset? launcherProcessStartUtc, bool restartLauncher = true)
    {
        ArgumentNullException.ThrowIfNull(launcherManifest);
        var signed = launcherManifest.Manifest;
        // Three conditions each reject the request: an unsigned local manifest, a component other
        // than "launcher", or a channel that is not a distribution channel.
        if (launcherManifest.IsUnsignedLocal
            || !string.Equals(ManifestComponents.EffectiveComponent(signed), "launcher", StringComparison.Ordinal)
            || !ManifestChannels.IsDistribution(signed.Channel))
        {
            throw new LauncherException(LauncherErrorCode.InvalidArgument, "Only a signed launcher manifest of a distribution channel can start a self-update.");
        }

        // The steps run in order: copy the updater, save the request, start the process. A failed
        // copy throws before any request is saved.
        var requestId = SelfUpdateRequestStore.NewRequestId();
        var updaterPath = PrepareUpdaterCopy(requestId);
        new SelfUpdateRequestStore(_paths).Save(new SelfUpdateRequest
        {
            RequestId = requestId,
            InstallRoot = _paths.InstallRoot,
            LauncherProcessId = launcherProcessId,
            LauncherProcessStartUtc = launcherProcessStartUtc,
            Channel = signed.Channel,
            ReleaseId = signed.ReleaseId,
            Version = signed.Version,
            ManifestSha256 = launcherManifest.CanonicalSha256,
            CreatedAtUtc = _clock.UtcNow,
            RestartLauncher = restartLauncher,
        }, _clock.UtcNow);

        // The install root is wrapped in double quotes so a path containing spaces stays a single
        // argument. The working directory is the run folder, not the install root.
        var pid = _starter.Start(updaterPath, InstallRootArgument + " \"" + _paths.InstallRoot + "\"", Path.GetDirectoryName(updaterPath)!);
        return new SelfUpdateHandoffResult(requestId, updaterPath, pid);
    }

    /// <summary>
    /// Copies the updater runtime into a fresh run folder, verifying each copy's hash, and
    /// returns the path of the copied updater.
    /// </summary>
    public string PrepareUpdaterCopy(string requestId)
    {
        _paths.EnsureDirectories();
        // The request id must be a simple name, so it maps to exactly one folder under RunRoot.
        var target = Path.Combine(_paths.RunRoot, SafePath.ValidateSimpleName(requestId));
        // Each request gets its own folder; an existing folder throws instead of reusing files
        // that may be stale.
        if (Directory.Exists(target))
        {
            throw new LauncherException(LauncherErrorCode.InvalidArgument, "The updater run folder already exists.");
        }

        Directory.CreateDirectory(target);
        // The new folder is checked for reparse points, relative to the install root, before
        // anything is copied into it.
        SafePath.EnsureNoReparsePoints(_paths.InstallRoot, target);
        foreach (var relative in LauncherSelfUpdatePaths.UpdaterRuntimeFiles)
        {
            var source = Path.Combine(_paths.InstallRoot, relative);
            SafePath.EnsureNoReparsePoints(_paths.InstallRoot, source);
            if (!File.Exists(source))
            {
                throw new LauncherException(LauncherErrorCode.IoFailure, "The updater file '" + relative + "' is missing.");
            }

            var destination = Path.Combine(target, relative);
            // The copy never overwrites, and its hash is then compared with the source, so a
            // truncated or altered copy throws IntegrityFailure.
            File.Copy(source, destination, overwrite: false);
            if (!string.Equals(Hash(source), Hash(destination), StringComparison.Ordinal))
            {
                throw new LauncherException(LauncherErrorCode.IntegrityFailure, "The updater copy of '" + relative + "' is corrupted.");
            }
        }

        // The returned path points at the updater executable inside the run folder, which is the
        // copy that gets started.
        return Path.Combine(target, LauncherSelfUpdatePaths.UpdaterExecutableName);
    }

    private static string Hash(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The hex is uppercase, unlike PostUpdateRollback; this is harmless here because both
        // sides of the comparison come from this method.
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
