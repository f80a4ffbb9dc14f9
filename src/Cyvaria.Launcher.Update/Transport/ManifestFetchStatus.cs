/*
 * Outcomes of a manifest fetch: one success value and nine other outcomes.
 */
namespace Cyvaria.Launcher.Update.Transport;

public enum ManifestFetchStatus
{
    Succeeded,
    InvalidRequest,
    HostNotAllowed,
    RedirectRejected,
    HttpError,
    Timeout,
    Cancelled,
    ResponseTooLarge,
    InvalidResponse,
    TransportFailure
}
