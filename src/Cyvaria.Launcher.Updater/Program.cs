/*
 * Runs the launcher's self-update handoff. It checks its one argument, resolves the self-update
 * paths and confirms it was started from the run directory. It then loads local options and stops
 * unless updates, a distribution channel, a manifest URI and the embedded trust anchor are
 * present. Next it wires a logger, trust manager, manifest coordinator, downloader and transaction
 * manager into a self-update service, runs it with an optional progress window and returns the
 * service's exit code.
 */
using Cyvaria.Launcher.Auxiliary.SelfUpdate;
using Cyvaria.Launcher.Core.Configuration;
using Cyvaria.Launcher.Core.Diagnostics;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.IO;
using Cyvaria.Launcher.Core.Time;
using Cyvaria.Launcher.Update;
using Cyvaria.Launcher.Update.Manifests;
using Cyvaria.Launcher.Update.Transport;

namespace Cyvaria.Launcher.Updater;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Argument problems, path resolution errors and a wrong starting directory all map to exit
        // code 10.
        if (!TryParseArguments(args, out var installRoot))
        {
            return 10;
        }

        LauncherSelfUpdatePaths paths;
        try
        {
            paths = LauncherSelfUpdatePaths.For(installRoot);
        }
        catch (ArgumentException)
        {
            return 10;
        }
        catch (LauncherException)
        {
            return 10;
        }

        // The handoff copy must have been started from inside this run directory.
        if (!SafePath.IsUnderRoot(paths.RunRoot, AppContext.BaseDirectory))
        {
            return 10;
        }

        // Configuration and trust-anchor problems below return 15, before any directory or log
        // file is created.
        LauncherOptions options;
        try
        {
            options = new LauncherOptionsLoader().Load(Path.Combine(paths.InstallRoot, "appsettings.local.json"));
        }
        catch (LauncherException)
        {
            return 15;
        }

        // All three must hold: updates enabled, a channel that ManifestChannels accepts as
        // distribution, and a non-blank manifest URI, which the null-forgiving use at the Uri
        // constructor relies on.
        if (!options.EnableUpdates || !ManifestChannels.IsDistribution(options.Channel) ||
            string.IsNullOrWhiteSpace(options.LauncherManifestUri))
        {
            return 15;
        }

        var anchor = RootTrustAnchor.LoadEmbedded();
        if (!anchor.IsConfigured)
        {
            return 15;
        }

        // The directories must exist before the logger is built, since the logger writes into the
        // logs directory.
        paths.EnsureDirectories();
        using var logger = new FileLauncherLogger(
            paths.LogsDirectory, options.MinimumLogLevel, options.LogRetentionDays, SystemClock.Instance);

        // This catch also covers exceptions from the update run and the window, not only
        // composition, so any of them is logged and returns 99; a malformed manifest URI string
        // lands here too.
        try
        {
            // The same normalized host list restricts both manifest fetching and file downloads.
            var allowedHosts = ManifestUriPolicy.NormalizeHosts(options.ManifestTrustedHosts);
            var manifestUri = new Uri(options.LauncherManifestUri!, UriKind.Absolute);
            ManifestUriPolicy.EnsureAllowed(manifestUri, allowedHosts, nameof(options.LauncherManifestUri));

            var trust = new TrustManager(
                anchor,
                new JsonTrustStateStore(Path.Combine(paths.StateRoot, "trust-state.json")),
                SystemClock.Instance,
                logger);

            var coordinator = new ManifestUpdateCoordinator(
                new HttpManifestTransport(new ManifestTransportOptions
                {
                    ManifestUri = manifestUri,
                    AllowedHosts = allowedHosts,
                    Timeout = TimeSpan.FromSeconds(options.ManifestTimeoutSeconds),
                    MaxAttempts = options.ManifestMaxAttempts,
                    MaxRedirects = options.ManifestMaxRedirects,
                    MaxResponseBytes = options.ManifestMaxResponseBytes
                }),
                new SignedManifestVerifier(trust.CreateEffectiveKeyRing()),
                trust,
                logger);

            // The nested finally blocks dispose the downloader first and the coordinator second,
            // on success and on failure.
            try
            {
                var downloader = new HttpFileDownloader(new UpdateDownloadOptions
                {
                    BaseUri = string.IsNullOrWhiteSpace(options.UpdateDownloadBaseUri)
                        ? new Uri(manifestUri, ".")
                        : new Uri(options.UpdateDownloadBaseUri, UriKind.Absolute),
                    AllowedHosts = allowedHosts,
                    Addressing = options.ContentAddressedDownloads
                        ? UpdateDownloadAddressing.ContentAddressed
                        : UpdateDownloadAddressing.Flat,
                    Timeout = TimeSpan.FromSeconds(options.ManifestTimeoutSeconds),
                    MaxAttempts = options.ManifestMaxAttempts,
                    MaxRedirects = options.ManifestMaxRedirects
                });

                try
                {
                    var installedStore = new JsonInstalledStateStore(paths.InstalledStateFile);
                    // The transaction manager receives CreateEffectiveKeyRing as a method it can
                    // call later, while the verifier above got a key ring created once here.
                    var transactions = new UpdateTransactionManager(
                        paths.CreateTransactionOptions(options.Channel, 67_108_864L),
                        downloader,
                        installedStore,
                        new JsonUpdateJournalStore(paths.JournalFile),
                        new ProcessClientRunningDetector([LauncherSelfUpdatePaths.LauncherExecutableName]),
                        SystemClock.Instance,
                        logger,
                        null,
                        null,
                        trust.CreateEffectiveKeyRing);

                    var service = new LauncherSelfUpdateService(
                        paths,
                        coordinator,
                        transactions,
                        installedStore,
                        options.LauncherVersion,
                        new SystemLauncherProcessMonitor(),
                        new SystemLauncherRestarter(),
                        SystemClock.Instance,
                        logger);

                    // The window may be null when no UI can be shown; the service then runs with a
                    // null Progress.
                    var window = UpdaterWindow.TryStart(paths.InstallRoot);
                    service.Progress = window;
                    var outcome = await service.RunAsync().ConfigureAwait(false);
                    // Finish blocks this thread for a few seconds so the result stays visible
                    // before the process exits.
                    window?.Finish(
                        outcome.ExitCode == SelfUpdateExitCode.Succeeded,
                        outcome.ExitCode == SelfUpdateExitCode.Succeeded
                            ? "Update complete."
                            : "The update could not be completed. The previous version was kept.");
                    return (int)outcome.ExitCode;
                }
                finally
                {
                    downloader.Dispose();
                }
            }
            finally
            {
                coordinator.Dispose();
            }
        }
        catch (Exception exception)
        {
            logger.Log(LogLevel.Error, "The launcher updater failed during composition.", exception);
            return 99;
        }
    }

    /// <summary>Accepts exactly <c>--install-root &lt;rooted path&gt;</c>.</summary>
    public static bool TryParseArguments(IReadOnlyList<string>? args, out string installRoot)
    {
        // The out value is cleared first so every rejected input leaves it empty.
        installRoot = string.Empty;
        // Rejected: a null list, any count but two, a first item not ordinally equal to the
        // handoff argument name, or a blank, relative or invalid-character path such as a bare
        // folder name.
        if (args is null || args.Count != 2 ||
            !string.Equals(args[0], SelfUpdateHandoff.InstallRootArgument, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(args[1]) ||
            !Path.IsPathRooted(args[1]) ||
            args[1].IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            return false;
        }

        installRoot = args[1];
        return true;
    }
}
