using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvaria.Launcher.Update;

/// <summary>
/// Download service that performs no network I/O and writes nothing.
/// </summary>
public sealed class DisabledDownloadService : IDownloadService
{
    public Task<DownloadResult> DownloadAsync(
        DownloadRequest request,
        CancellationToken cancellationToken = default)
    {
        // The request is validated even though it is unused, so callers see one argument contract.
        ArgumentNullException.ThrowIfNull(request);
        // A cancelled token throws instead of returning Disabled, the same as a real download
        // would.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(DownloadResult.Disabled());
    }
}
