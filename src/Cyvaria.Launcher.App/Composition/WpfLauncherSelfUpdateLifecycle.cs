/*
 * Gives the self-update flow two steps on a WPF application. RequestShutdownAsync refuses while
 * the client runs, waits for pending updates to drain and then shuts the application down on its
 * dispatcher. RestartUpdatedLauncherAsync is allowed only after such a request, and starts the
 * updated launcher only if the file's SHA-256 matches the approved hash. An interlocked flag links
 * the two calls and blocks a second concurrent shutdown request.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Cyvaria.Launcher.Auxiliary;
using Cyvaria.Launcher.Core.Client;

namespace Cyvaria.Launcher.App.Composition;

/// <summary>
/// Controls the launcher shutdown only after pending updates drain.
/// It never touches the Tibia client and refuses while the client is running.
/// </summary>
public sealed class WpfLauncherSelfUpdateLifecycle : ILauncherSelfUpdateLifecycle
{
    private readonly Application _application;
    private readonly Func<Task> _drainUpdates;
    private readonly Func<bool> _clientRunning;
    private readonly string _approvedLauncherPath;
    private readonly string _approvedLauncherSha256;
    private readonly IProcessStarter _processStarter;
    /// <summary>
    /// Holds 0 or 1: it is set to 1 by the first shutdown request and reset to 0 if that request
    /// fails.
    /// </summary>
    private int _shutdownRequested;

    public WpfLauncherSelfUpdateLifecycle(
        Application application,
        Func<Task> drainUpdates,
        Func<bool> clientRunning,
        string approvedLauncherPath,
        string approvedLauncherSha256,
        IProcessStarter processStarter)
    {
        _application = application ?? throw new ArgumentNullException(nameof(application));
        _drainUpdates = drainUpdates ?? throw new ArgumentNullException(nameof(drainUpdates));
        _clientRunning = clientRunning ?? throw new ArgumentNullException(nameof(clientRunning));
        // The path is made absolute once here, so the later existence check, hash and process
        // start all use the same full path.
        _approvedLauncherPath = Path.GetFullPath(approvedLauncherPath);
        _approvedLauncherSha256 = approvedLauncherSha256;
        _processStarter = processStarter ?? throw new ArgumentNullException(nameof(processStarter));
        if (!IsSha256(_approvedLauncherSha256))
        {
            throw new ArgumentException("The approved launcher hash is invalid.", nameof(approvedLauncherSha256));
        }
    }

    public async Task RequestShutdownAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_clientRunning())
        {
            throw new InvalidOperationException("The Tibia client is running; self-update shutdown is refused.");
        }

        // Exchange sets the flag and returns its previous value atomically, so of two concurrent
        // callers only the first proceeds.
        if (Interlocked.Exchange(ref _shutdownRequested, 1) != 0)
        {
            throw new InvalidOperationException("Launcher shutdown was already requested.");
        }

        try
        {
            // The token only stops the wait; the drain task itself is not given the token and may
            // keep running after cancellation.
            await _drainUpdates().WaitAsync(cancellationToken).ConfigureAwait(true);
            cancellationToken.ThrowIfCancellationRequested();
            // Send priority runs the shutdown ahead of other queued dispatcher work.
            await _application.Dispatcher.InvokeAsync(() => _application.Shutdown(), DispatcherPriority.Send, cancellationToken);
        }
        catch
        {
            // The launcher did not shut down: a later request may try again, and no restart is allowed.
            Volatile.Write(ref _shutdownRequested, 0);
            throw;
        }
    }

    public Task RestartUpdatedLauncherAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (Volatile.Read(ref _shutdownRequested) == 0)
        {
            throw new InvalidOperationException("The launcher cannot restart before a controlled shutdown request.");
        }

        // The hash is recomputed from the file at restart time and compared ignoring case, so an
        // approved hash given in uppercase hex still matches the lowercase result.
        if (!File.Exists(_approvedLauncherPath) || !string.Equals(Hash(_approvedLauncherPath), _approvedLauncherSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The updated launcher failed the approved hash check before restart.");
        }

        // The approved file is started directly, without the shell and without a window, with its
        // own folder as the working directory.
        ProcessStartInfo startInfo = new()
        {
            FileName = _approvedLauncherPath,
            WorkingDirectory = Path.GetDirectoryName(_approvedLauncherPath),
            UseShellExecute = false,
            CreateNoWindow = true
        };
        _processStarter.Start(startInfo);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A 64-character string of hex digits in either case passes; 63 characters, or any non-hex
    /// character such as 'g', fails.
    /// </summary>
    private static bool IsSha256(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);

    private static string Hash(string path)
    {
        // The whole file is read into memory before hashing, so memory use grows with the
        // launcher's size.
        byte[] bytes = File.ReadAllBytes(path);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }
}
