/*
 * Downloads the update manifest text over HTTPS, handling retries, redirects and timeouts itself
 * instead of leaving them to HttpClient defaults. FetchAsync checks the configured address and
 * hosts, then runs up to MaxAttempts attempts with a growing delay between them. Each attempt
 * follows redirects by hand, checks every hop with the URI policy and rejects loops. Expected
 * failures come back as a ManifestFetchResult holding a status, the attempt number and any HTTP
 * code; only timeouts, connection errors and a short list of transient HTTP codes are retried.
 */
using System.Net;
using System.Text;
using Cyvaria.Launcher.Core.Errors;

namespace Cyvaria.Launcher.Update.Transport;

/// <summary>
/// Fetches the manifest over HTTPS: every redirect hop is checked by <see cref="ManifestUriPolicy"/>,
/// transient failures are retried, each attempt has a timeout and the body is size-limited strict UTF-8.
/// </summary>
public sealed class HttpManifestTransport : IManifestTransport, IDisposable
{
    /// <summary>
    /// These are the request-timeout, too-early, too-many-requests and 5xx server or gateway codes.
    /// Any other non-success status ends the fetch at once.
    /// </summary>
    private static readonly HashSet<int> TransientStatusCodes = [408, 425, 429, 500, 502, 503, 504];

    private readonly ManifestTransportOptions _options;
    private readonly HttpClient _client;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public HttpManifestTransport(
        ManifestTransportOptions options,
        HttpMessageHandler? handler = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _delay = delay ?? ((duration, token) => Task.Delay(duration, token));
        // Automatic redirects are off so every hop is seen and checked here. A supplied handler is
        // not disposed with the client, so its owner stays responsible for it.
        _client = handler is null
            ? new HttpClient(new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.None,
                UseCookies = false,
                ConnectTimeout = options.Timeout
            }, disposeHandler: true)
            : new HttpClient(handler, disposeHandler: false);
        // The client's own timeout is disabled because each attempt applies Timeout through a
        // linked token that covers all its redirects and the body read.
        _client.Timeout = Timeout.InfiniteTimeSpan;
    }

    public async Task<ManifestFetchResult> FetchAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<string> hosts;
        try
        {
            hosts = ManifestUriPolicy.NormalizeHosts(_options.AllowedHosts);
            ManifestUriPolicy.EnsureAllowed(_options.ManifestUri!, hosts, nameof(_options.ManifestUri));
        }
        catch (LauncherException exception)
        {
            // A missing ManifestUri also ends up here, since the policy treats a null address as
            // not allowed. No request is sent, and Attempts is 0.
            return Failure(ManifestFetchStatus.HostNotAllowed, exception.Message, null, 0);
        }

        // A MaxAttempts of zero or less still makes one attempt.
        int maxAttempts = Math.Max(1, _options.MaxAttempts);
        ManifestFetchResult result = Failure(ManifestFetchStatus.TransportFailure, "The manifest could not be retrieved.", null, 0);
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            if (attempt > 1)
            {
                try
                {
                    // The wait grows linearly: with three attempts it is 250 ms before the second
                    // and 500 ms before the third.
                    await _delay(TimeSpan.FromMilliseconds(250 * (attempt - 1)), cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return Failure(ManifestFetchStatus.Cancelled, "The manifest request was cancelled.", null, attempt - 1);
                }
            }

            bool retry;
            (result, retry) = await FetchOnceAsync(hosts, attempt, cancellationToken).ConfigureAwait(false);
            if (result.Succeeded || !retry)
            {
                return result;
            }
        }

        // When the last attempt also asks for a retry, the loop ends and that failure is returned
        // as it is.
        return result;
    }

    public void Dispose() => _client.Dispose();

    private async Task<(ManifestFetchResult Result, bool Retry)> FetchOnceAsync(
        IReadOnlyList<string> hosts,
        int attempt,
        CancellationToken cancellationToken)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(_options.Timeout);
        Uri uri = _options.ManifestUri!;
        // Holds the absolute URIs seen in this attempt, compared without case, so a redirect back
        // to any earlier hop is rejected as a loop.
        HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase) { uri.AbsoluteUri };
        try
        {
            for (int redirects = 0; ; redirects++)
            {
                using HttpRequestMessage request = new(HttpMethod.Get, uri);
                using HttpResponseMessage response = await _client
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                    .ConfigureAwait(false);
                int status = (int)response.StatusCode;
                if (status is 301 or 302 or 303 or 307 or 308)
                {
                    // With MaxRedirects at 2, the first two redirect responses are followed and a
                    // third is rejected, because the check runs before following.
                    if (redirects >= _options.MaxRedirects)
                    {
                        return (Failure(ManifestFetchStatus.RedirectRejected, "The manifest request exceeded the redirect limit.", status, attempt), false);
                    }

                    if (!ManifestUriPolicy.TryResolveRedirect(uri, response.Headers.Location, hosts, out Uri next, out string error))
                    {
                        return (Failure(ManifestFetchStatus.RedirectRejected, error, status, attempt), false);
                    }

                    if (!visited.Add(next.AbsoluteUri))
                    {
                        return (Failure(ManifestFetchStatus.RedirectRejected, "The manifest redirect looped.", status, attempt), false);
                    }

                    uri = next;
                    continue;
                }

                if (!response.IsSuccessStatusCode)
                {
                    // Redirect and policy rejections are never retried; an HTTP error is retried
                    // only when its code is in the transient set.
                    return (Failure(ManifestFetchStatus.HttpError, $"The update server returned HTTP {status}.", status, attempt),
                        TransientStatusCodes.Contains(status));
                }

                return (await ReadBodyAsync(response, attempt, timeout.Token).ConfigureAwait(false), false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Checking the caller's token tells caller cancellation apart from the per-attempt
            // timeout, and only the timeout case is retried.
            return (Failure(ManifestFetchStatus.Cancelled, "The manifest request was cancelled.", null, attempt), false);
        }
        catch (OperationCanceledException)
        {
            return (Failure(ManifestFetchStatus.Timeout, "The manifest request timed out.", null, attempt), true);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            return (Failure(ManifestFetchStatus.TransportFailure, "The update server could not be reached: " + exception.Message, null, attempt), true);
        }
    }

    private async Task<ManifestFetchResult> ReadBodyAsync(HttpResponseMessage response, int attempt, CancellationToken cancellationToken)
    {
        int status = (int)response.StatusCode;
        long limit = _options.MaxResponseBytes;
        // A declared Content-Length over the limit is refused before reading. With no header the
        // comparison is false, and the streamed check below enforces the limit.
        if (response.Content.Headers.ContentLength > limit)
        {
            return Failure(ManifestFetchStatus.ResponseTooLarge, "The manifest exceeds its size limit.", status, attempt);
        }

        using MemoryStream body = new();
        await using (Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        {
            byte[] buffer = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                // The check runs before writing, so no more than limit bytes are ever buffered,
                // and reading stops at the first chunk that would go over.
                if (body.Length + read > limit)
                {
                    return Failure(ManifestFetchStatus.ResponseTooLarge, "The manifest exceeds its size limit.", status, attempt);
                }

                body.Write(buffer, 0, read);
            }
        }

        try
        {
            // GetBuffer avoids a copy, but the buffer can be longer than the data, so only Length
            // bytes are decoded. Invalid UTF-8 throws instead of being replaced.
            string content = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(body.GetBuffer(), 0, (int)body.Length);
            return new ManifestFetchResult(ManifestFetchStatus.Succeeded, content, "The manifest was retrieved.", status, attempt);
        }
        catch (DecoderFallbackException)
        {
            return Failure(ManifestFetchStatus.InvalidResponse, "The manifest is not valid UTF-8.", status, attempt);
        }
    }

    /// <summary>
    /// Failure results carry empty content.
    /// </summary>
    private static ManifestFetchResult Failure(ManifestFetchStatus status, string message, int? httpStatus, int attempts) =>
        new(status, string.Empty, message, httpStatus, attempts);
}
