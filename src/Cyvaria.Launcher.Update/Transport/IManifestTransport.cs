/*
 * Fetches the update manifest asynchronously, with optional cancellation, as a result object.
 */
namespace Cyvaria.Launcher.Update.Transport;

public interface IManifestTransport
{
    Task<ManifestFetchResult> FetchAsync(CancellationToken cancellationToken = default);
}
