/*
 * Answers update checks without any network access, picking one of two fixed results from the
 * EnableUpdates option.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Cyvaria.Launcher.Core.Configuration;

namespace Cyvaria.Launcher.Update;

/// <summary>
/// Update service that never performs a network check. It reports a disabled
/// or not-configured state.
/// </summary>
public sealed class StubUpdateService : IUpdateService
{
    private readonly LauncherOptions _options;
    public StubUpdateService(LauncherOptions options)
    {
        // Null options fail at construction, so the check never has to test for them.
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        // A cancelled token throws here, before either result is produced.
        cancellationToken.ThrowIfCancellationRequested();

        // EnableUpdates false yields Disabled; otherwise NotConfigured. No path reports an update,
        // and both results pass null for their last two values.
        if (!_options.EnableUpdates)
        {
            return Task.FromResult(new UpdateCheckResult(
                UpdateCheckStatus.Disabled,
                "Updates are not enabled in this build.",
                null,
                null));
        }

        return Task.FromResult(new UpdateCheckResult(
            UpdateCheckStatus.NotConfigured,
            "The update source is not configured in this build.",
            null,
            null));
    }
}
