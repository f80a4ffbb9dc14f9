/*
 * Gives the updater process control over launcher processes through System.Diagnostics.Process:
 * waiting for a given launcher to exit, detecting any running launcher by image name, waiting for
 * a health marker while a restarted launcher is alive, and killing a launcher by id. A process
 * that cannot be found counts as exited.
 */
using System.Diagnostics;
using Cyvaria.Launcher.Update;

namespace Cyvaria.Launcher.Auxiliary.SelfUpdate;

public sealed class SystemLauncherProcessMonitor : ILauncherProcessMonitor
{
    // Detects any running launcher instance by its image name.
    private readonly IClientRunningDetector _launcherDetector =
        new ProcessClientRunningDetector([LauncherSelfUpdatePaths.LauncherExecutableName]);

    /// <summary>
    /// Returns true when the id is not positive, the process is gone or has exited, or its start
    /// time differs from startUtc by more than 2 seconds, which is taken as a different process:
    /// expected 10:00:00 and actual 10:00:05 differ by 5 s, so true. Returns false only when the
    /// timeout elapses first.
    /// </summary>
    public async Task<bool> WaitForExitAsync(int processId, DateTimeOffset? startUtc, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (processId <= 0)
        {
            return true;
        }

        Process process;
        try
        {
            process = Process.GetProcessById(processId);
        }
        catch (ArgumentException)
        {
            return true;
        }

        using (process)
        {
            try
            {
                if (process.HasExited)
                {
                    return true;
                }

                if (startUtc is { } expectedStart
                    && Math.Abs((process.StartTime.ToUniversalTime() - expectedStart.UtcDateTime).TotalSeconds) > 2)
                {
                    return true;
                }
            }
            catch (Exception exception) when (
                exception is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // The process exited or could not be inspected after the lookup.
                return true;
            }

            // The linked source fires on either the timeout or the caller's token.
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutSource.CancelAfter(timeout);
            try
            {
                await process.WaitForExitAsync(timeoutSource.Token).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return false;
            }
        }
    }

    public bool IsLauncherRunning() => _launcherDetector.IsRunning();

    /// <summary>
    /// Polls every 500 ms against DateTime.UtcNow until the deadline and checks once more after it;
    /// caller cancellation ends the wait with an exception from Task.Delay.
    /// </summary>
    public async Task<bool> WaitForHealthAsync(string markerPath, int processId, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (File.Exists(markerPath))
            {
                return true;
            }

            if (HasExited(processId))
            {
                // The launcher has exited; only a marker written before its exit counts.
                return File.Exists(markerPath);
            }

            await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken).ConfigureAwait(false);
        }

        return File.Exists(markerPath);
    }

    /// <summary>
    /// Kills only a live process whose name equals the launcher executable name without its
    /// extension, so an id now held by another program is left running; then waits up to 10 seconds
    /// for it to exit.
    /// </summary>
    public void Terminate(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            if (!process.HasExited
                && string.Equals(
                    process.ProcessName,
                    Path.GetFileNameWithoutExtension(LauncherSelfUpdatePaths.LauncherExecutableName),
                    StringComparison.OrdinalIgnoreCase))
            {
                process.Kill(entireProcessTree: false);
                process.WaitForExit(10_000);
            }
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // A process that has exited or is inaccessible is left alone.
        }
    }

    /// <summary>
    /// A missing process counts as exited; only ArgumentException is caught here.
    /// </summary>
    private static bool HasExited(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.HasExited;
        }
        catch (ArgumentException)
        {
            return true;
        }
    }
}
