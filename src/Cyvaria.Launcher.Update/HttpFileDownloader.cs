/*
 * Downloads one update file over HTTP into a staging destination, resuming interrupted transfers
 * and accepting the file only after its size and SHA-256 match the request. DownloadAsync
 * validates the request and derives the source URI, loads resume state from a part file and its
 * JSON metadata sidecar, then runs attempts with capped linear backoff. Each attempt follows
 * redirects by hand through the host policy, checks status and range headers, records metadata,
 * and streams the body into the part file. It then hashes the part file, moves it into place and
 * hashes it again. The part file and sidecar carry state between attempts and between calls for
 * the same destination.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.IO;
using Cyvaria.Launcher.Update.Transport;

namespace Cyvaria.Launcher.Update;

public sealed class HttpFileDownloader : IUpdateFileDownloader, IDisposable
{
    /// <summary>
    /// Only these statuses mark a failed response as retryable; any other non-success code, such as
    /// 404, ends the download after the first attempt.
    /// </summary>
    private static readonly HashSet<int> TransientStatusCodes =
    [
        408, 425, 429, 500, 502, 503, 504
    ];

    private readonly HttpClient _client;
    private readonly UpdateDownloadOptions _options;
    /// <summary>
    /// Host list returned by options.Validate; every initial, content-addressed and redirect URI is
    /// checked against it.
    /// </summary>
    private readonly IReadOnlyList<string> _allowedHosts;
    /// <summary>
    /// Always ends with a slash (see NormalizeBaseUri), so relative paths are appended under it
    /// instead of replacing its last segment.
    /// </summary>
    private readonly Uri _baseUri;
    /// <summary>
    /// Injectable wait used between attempts; defaults to Task.Delay and receives the caller's
    /// token, so cancellation also ends a pending backoff.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly IDiskSpaceProvider _diskSpace;
    private bool _disposed;

    public HttpFileDownloader(
        UpdateDownloadOptions options,
        HttpMessageHandler? handler = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        IDiskSpaceProvider? diskSpace = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        // Validate runs before anything else is built, so invalid options throw from the
        // constructor and no HttpClient is created.
        _allowedHosts = options.Validate();
        _baseUri = NormalizeBaseUri(options.BaseUri);
        _delay = delay ?? ((duration, token) => Task.Delay(duration, token));
        _diskSpace = diskSpace ?? new DriveDiskSpaceProvider();

        if (handler is null)
        {
            // Redirects are disabled so each hop can be checked against the allowed hosts.
            // Decompression is off so the bytes written, counted and hashed are the raw body.
            // Pooled connections are recycled after five minutes.
            var socketsHandler = new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.None,
                UseCookies = false,
                ConnectTimeout = options.Timeout,
                PooledConnectionLifetime = TimeSpan.FromMinutes(5)
            };
            // The client's own timeout is infinite because each request gets a linked token source
            // whose timer is reset on every read, giving an inactivity timeout rather than a
            // whole-download limit.
            _client = new HttpClient(socketsHandler, disposeHandler: true)
            {
                Timeout = Timeout.InfiniteTimeSpan
            };
        }
        else
        {
            // A supplied handler is not disposed with the client, so its caller keeps ownership of
            // it.
            _client = new HttpClient(handler, disposeHandler: false)
            {
                Timeout = Timeout.InfiniteTimeSpan
            };
        }
    }

    public UpdateDownloadAddressing Addressing => _options.Addressing;

    /// <summary>
    /// Without a hash there is no blob name to build, so this overload refuses content-addressed
    /// mode and serves only path-addressed downloads.
    /// </summary>
    public Uri ResolveSourceUri(string relativePath)
    {
        if (_options.Addressing == UpdateDownloadAddressing.ContentAddressed)
        {
            throw new LauncherException(LauncherErrorCode.PathSecurity,
                "Content-addressed downloads require the expected SHA-256.");
        }

        return ResolveRelativePathUri(relativePath);
    }

    /// <summary>
    /// In path-addressed mode the hash is ignored. In content-addressed mode the lowercased hash
    /// names the blob and its first two characters pick a subfolder, so a hash starting "3f9a"
    /// resolves to BlobFolderName/3f/3f9a... under the base URI.
    /// </summary>
    public Uri ResolveSourceUri(string relativePath, string expectedSha256)
    {
        // The relative path is policy-checked even in content-addressed mode, where it plays no
        // part in the URI.
        var relative = ManagedFilePolicy.EnsureAllowed(relativePath);
        if (_options.Addressing != UpdateDownloadAddressing.ContentAddressed)
        {
            return ResolveRelativePathUri(relative);
        }
        if (!Sha256FileVerifier.IsSha256Hex(expectedSha256))
        {
            throw new LauncherException(LauncherErrorCode.IntegrityFailure,
                "A content-addressed download requires a valid SHA-256.");
        }

        var normalized = expectedSha256.ToLowerInvariant();
        var uri = new Uri(_baseUri, $"{UpdateDownloadOptions.BlobFolderName}/{normalized[..2]}/{normalized}");
        ManifestUriPolicy.EnsureAllowed(uri, _allowedHosts, "file");
        return uri;
    }

    private Uri ResolveRelativePathUri(string relativePath)
    {
        var relative = ManagedFilePolicy.EnsureAllowed(relativePath);
        // Splitting on both separator characters and dropping empty entries turns "a\\b c.bin"
        // into segments "a" and "b c.bin". Each segment is escaped on its own, so a space becomes
        // %20 and characters such as '?' or '#' stay in the path, while the joining slashes stay
        // literal.
        var segments = relative
            .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.EscapeDataString);
        var uri = new Uri(_baseUri, string.Join('/', segments));
        ManifestUriPolicy.EnsureAllowed(uri, _allowedHosts, "file");
        return uri;
    }

    /// <summary>
    /// Never throws for a bad request: validation problems come back as RequestRejected with zero
    /// attempts.
    /// </summary>
    public async Task<UpdateFileDownloadResult> DownloadAsync(
        UpdateFileDownloadRequest request,
        CancellationToken cancellationToken = default)
    {
        if (!TryValidateRequest(request, out var validationError, out var sourceUri))
        {
            return UpdateFileDownloadResult.Failure(
                UpdateFileDownloadStatus.RequestRejected,
                validationError,
                0);
        }

        // Both sidecar names derive from the destination, so an interrupted download of the same
        // destination finds its part file on the next call.
        var partPath = request.DestinationPath + _options.PartialExtension;
        var metadataPath = request.DestinationPath + _options.PartialMetadataExtension;
        var resume = LoadResumeState(partPath, metadataPath, request, sourceUri);

        // A negative MaxRetries retries without limit; otherwise there are MaxRetries + 1
        // attempts, so MaxRetries = 2 runs attempts 1, 2 and 3.
        for (var attempt = 1;
             _options.MaxRetries < 0 || attempt <= _options.MaxRetries + 1;
             attempt++)
        {
            DownloadOutcome outcome;
            // Only network failures and cancellations not requested by the caller are caught; a
            // cancellation the caller asked for propagates as an exception.
            try
            {
                outcome = await DownloadWithRedirectsAsync(
                        request,
                        sourceUri,
                        partPath,
                        metadataPath,
                        resume,
                        attempt,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (
                exception is HttpRequestException or HttpIOException or IOException { InnerException: SocketException } ||
                (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            {
                // A refused, dropped or timed-out connection is retried; the part file keeps what arrived.
                outcome = new DownloadOutcome(
                    UpdateFileDownloadResult.Failure(
                        UpdateFileDownloadStatus.Failed,
                        "The connection to the update server failed.",
                        attempt),
                    Retry: true);
            }

            // With MaxRetries = 2, attempt 3 satisfies attempt > MaxRetries and its result is
            // returned even when it is marked retryable.
            if (outcome.Result.Succeeded || !outcome.Retry ||
                (_options.MaxRetries >= 0 && attempt > _options.MaxRetries))
            {
                return outcome.Result;
            }

            // The delay grows with the attempt number, and resume state is reloaded afterwards
            // because the failed attempt may have extended, kept or deleted the part file and
            // sidecar.
            await _delay(GetRetryDelay(attempt), cancellationToken).ConfigureAwait(false);
            resume = LoadResumeState(partPath, metadataPath, request, sourceUri);
        }

        // Reached only if the loop condition ends it; it reports MaxRetries + 1 as the attempt
        // count.
        return UpdateFileDownloadResult.Failure(
            UpdateFileDownloadStatus.Failed,
            "The update file could not be downloaded.",
            _options.MaxRetries + 1);
    }

    /// <summary>
    /// Repeated calls are harmless; disposing the client also disposes the handler only when the
    /// constructor created it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _client.Dispose();
    }

    private async Task<DownloadOutcome> DownloadWithRedirectsAsync(
        UpdateFileDownloadRequest request,
        Uri initialUri,
        string partPath,
        string metadataPath,
        ResumeState resume,
        int attempt,
        CancellationToken cancellationToken)
    {
        var uri = initialUri;
        // Visited URIs are compared case-insensitively, so a redirect back to any earlier hop,
        // differing only in letter case, counts as a loop.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { uri.AbsoluteUri };
        var redirects = 0;

        while (true)
        {
            // A fresh linked source per hop: the caller's token still cancels, and the timer
            // covers waiting for response headers.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(_options.Timeout);

            // The same resume state goes to every hop, so each redirect target is asked for the
            // same byte range and validator.
            using var httpRequest = CreateRequest(uri, resume);
            using var response = await _client.SendAsync(
                    httpRequest,
                    HttpCompletionOption.ResponseHeadersRead,
                    timeoutCts.Token)
                .ConfigureAwait(false);

            if (IsRedirect(response.StatusCode))
            {
                // With MaxRedirects = 3, the fourth redirect response is rejected without being
                // followed. Redirect failures are never retried.
                if (redirects >= _options.MaxRedirects)
                {
                    return Failure(
                        UpdateFileDownloadStatus.RequestRejected,
                        "The update file request exceeded the redirect limit.",
                        attempt);
                }
                if (!ManifestUriPolicy.TryResolveRedirect(
                        uri,
                        response.Headers.Location,
                        _allowedHosts,
                        out var redirect,
                        out var error))
                {
                    return Failure(UpdateFileDownloadStatus.RequestRejected, error, attempt);
                }
                if (!visited.Add(redirect.AbsoluteUri))
                {
                    return Failure(
                        UpdateFileDownloadStatus.RequestRejected,
                        "The update file redirect looped.",
                        attempt);
                }
                uri = redirect;
                redirects++;
                continue;
            }

            // A 416 means the stored offset is useless, so part and metadata are dropped and the
            // retry starts from byte zero.
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                DeleteFile(partPath);
                DeleteFile(metadataPath);
                resume = ResumeState.Empty;
                return new DownloadOutcome(
                    UpdateFileDownloadResult.Failure(
                        UpdateFileDownloadStatus.SourceUnavailable,
                        "The server rejected the requested resume range.",
                        attempt),
                    Retry: true);
            }

            if (!response.IsSuccessStatusCode)
            {
                var code = (int)response.StatusCode;
                return new DownloadOutcome(
                    UpdateFileDownloadResult.Failure(
                        UpdateFileDownloadStatus.SourceUnavailable,
                        $"The update server returned HTTP {code}.",
                        attempt),
                    Retry: TransientStatusCodes.Contains(code));
            }

            long start;
            // A 206 is accepted only when a resume was requested and the Content-Range and ETag
            // prove it continues the same file. Otherwise the partial data is discarded and the
            // attempt retried from scratch.
            if (response.StatusCode == HttpStatusCode.PartialContent)
            {
                if (resume.PartLength <= 0 ||
                    !IsValidContentRange(
                        response.Content.Headers.ContentRange,
                        resume.PartLength,
                        request.ExpectedSizeBytes) ||
                    !string.Equals(resume.ETag, response.Headers.ETag?.ToString(), StringComparison.Ordinal))
                {
                    DeleteFile(partPath);
                    DeleteFile(metadataPath);
                    resume = ResumeState.Empty;
                    return new DownloadOutcome(
                        UpdateFileDownloadResult.Failure(
                            UpdateFileDownloadStatus.Failed,
                            "The server could not prove the resume identity.",
                            attempt),
                        Retry: true);
                }
                start = resume.PartLength;
            }
            else
            {
                start = 0;
                resume = new ResumeState(0, response.Headers.ETag?.ToString(), false);
            }

            // Example: expected 10,000 bytes resumed at 4,000 leaves 6,000; a declared
            // Content-Length above that is rejected before any byte is written, and such failures
            // are not retried.
            var remaining = request.ExpectedSizeBytes - start;
            if (remaining < 0)
            {
                return Failure(
                    UpdateFileDownloadStatus.ResponseTooLarge,
                    "The server returned more data than the manifest authorises.",
                    attempt);
            }
            if (response.Content.Headers.ContentLength is { } contentLength &&
                contentLength > remaining)
            {
                return Failure(
                    UpdateFileDownloadStatus.ResponseTooLarge,
                    "The update file exceeds the size authorised by the manifest.",
                    attempt);
            }

            // Metadata is written before streaming, so if the body is cut off the part file can
            // still be resumed next attempt. It is keyed by the initial URI, not the redirect
            // target, to match what LoadResumeState compares.
            SaveMetadata(metadataPath, request, initialUri, resume.ETag);

            var write = await WriteResponseAsync(
                    response.Content,
                    partPath,
                    start,
                    request.ExpectedSizeBytes,
                    timeoutCts,
                    attempt)
                .ConfigureAwait(false);
            // Stops the inactivity timer so hashing below, which uses the same token, is not
            // cancelled by a slow disk.
            timeoutCts.CancelAfter(Timeout.InfiniteTimeSpan);

            if (write.Result is null || !write.Result.Succeeded)
            {
                return new DownloadOutcome(
                    write.Result ??
                    UpdateFileDownloadResult.Failure(
                        UpdateFileDownloadStatus.Failed,
                        "The update file could not be written.",
                        attempt),
                    write.Retry);
            }

            // A body that ended early keeps the part file and sidecar and is retried, so the next
            // attempt resumes from the bytes already on disk.
            var downloadedLength = new FileInfo(partPath).Length;
            if (downloadedLength != request.ExpectedSizeBytes)
            {
                SaveMetadata(metadataPath, request, initialUri, resume.ETag);
                return new DownloadOutcome(
                    UpdateFileDownloadResult.Failure(
                        UpdateFileDownloadStatus.Failed,
                        "The update file download ended before the expected size.",
                        attempt),
                    Retry: true);
            }

            // The part file is hashed before it replaces anything, so a corrupt download never
            // overwrites an existing destination file.
            if (!await VerifyFileAsync(
                    partPath,
                    request.ExpectedSha256,
                    request.ExpectedSizeBytes,
                    timeoutCts.Token)
                .ConfigureAwait(false))
            {
                DeleteFile(partPath);
                DeleteFile(metadataPath);
                return Failure(
                    UpdateFileDownloadStatus.ChecksumMismatch,
                    "The downloaded file failed its SHA-256 verification.",
                    attempt);
            }

            EnsureDestinationDirectory(request.DestinationPath);
            // The move overwrites an existing destination; the sidecar is removed only after the
            // move succeeds.
            File.Move(partPath, request.DestinationPath, overwrite: true);
            DeleteFile(metadataPath);

            // The file is hashed again at its final path, and a mismatch deletes the destination.
            if (!await VerifyFileAsync(
                    request.DestinationPath,
                    request.ExpectedSha256,
                    request.ExpectedSizeBytes,
                    timeoutCts.Token)
                .ConfigureAwait(false))
            {
                DeleteFile(request.DestinationPath);
                return Failure(
                    UpdateFileDownloadStatus.ChecksumMismatch,
                    "The staged file failed its final SHA-256 verification.",
                    attempt);
            }

            return new DownloadOutcome(
                UpdateFileDownloadResult.Success(
                    request.DestinationPath,
                    request.ExpectedSizeBytes,
                    attempt),
                Retry: false);
        }
    }

    /// <summary>
    /// Streams the body into the part file, appending after startOffset or starting a new file. The
    /// running total includes the resumed bytes, so the size limit applies to the whole file, not
    /// just this response.
    /// </summary>
    private async Task<WriteOutcome> WriteResponseAsync(
        HttpContent content,
        string partPath,
        long startOffset,
        long expectedSize,
        CancellationTokenSource inactivity,
        int attempt)
    {
        var cancellationToken = inactivity.Token;
        // The timer is restarted before opening the stream and before every read, so only a stall
        // longer than Timeout cancels, however long the full transfer takes.
        inactivity.CancelAfter(_options.Timeout);
        await using var source = await content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var destination = new FileStream(
            partPath,
            startOffset > 0 ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        if (startOffset == 0 && destination.Length > 0)
        {
            destination.SetLength(0);
        }

        var buffer = new byte[81920];
        var total = startOffset;
        while (true)
        {
            inactivity.CancelAfter(_options.Timeout);
            var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            total += read;
            // The oversized chunk is never written and the part file is truncated to zero, so the
            // next call starts fresh. The failure is not retried.
            if (total > expectedSize)
            {
                destination.SetLength(0);
                return new WriteOutcome(
                    UpdateFileDownloadResult.Failure(
                        UpdateFileDownloadStatus.ResponseTooLarge,
                        "The update file exceeds the size authorised by the manifest.",
                        attempt),
                    Retry: false);
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken)
                .ConfigureAwait(false);
        }

        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        // Success here only means the stream ended; the caller still checks the length and the
        // hash.
        return new WriteOutcome(UpdateFileDownloadResult.Success(partPath, total, 1), false);
    }

    /// <summary>
    /// Sends a Range request only when all three resume fields are usable. If-Range carries the
    /// stored ETag, so a server whose file changed answers with the full body instead of a
    /// mismatched tail.
    /// </summary>
    private static HttpRequestMessage CreateRequest(Uri uri, ResumeState resume)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // Asking for identity encoding keeps the body byte-for-byte equal to the file being
        // hashed.
        request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
        request.Headers.UserAgent.ParseAdd("CYVARIA-Launcher/1.0");
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        if (resume.CanResume && resume.PartLength > 0 && !string.IsNullOrWhiteSpace(resume.ETag))
        {
            request.Headers.Range = new RangeHeaderValue(resume.PartLength, null);
            request.Headers.TryAddWithoutValidation("If-Range", resume.ETag);
        }
        return request;
    }

    /// <summary>
    /// Checks run in order, and the first failure sets the message and returns false: null request,
    /// unsafe relative path, malformed hash, size outside zero to MaxFileBytes, then the
    /// destination and source URI.
    /// </summary>
    private bool TryValidateRequest(
        UpdateFileDownloadRequest? request,
        out string error,
        out Uri sourceUri)
    {
        error = string.Empty;
        sourceUri = null!;
        if (request is null)
        {
            error = "The download request is empty.";
            return false;
        }
        try
        {
            ManagedFilePolicy.EnsureAllowed(request.RelativePath);
        }
        catch (PathSecurityException)
        {
            error = "The download path is unsafe.";
            return false;
        }
        if (!Sha256FileVerifier.IsSha256Hex(request.ExpectedSha256))
        {
            error = "The expected SHA-256 is invalid.";
            return false;
        }
        if (request.ExpectedSizeBytes < 0 || request.ExpectedSizeBytes > _options.MaxFileBytes)
        {
            error = "The expected file size exceeds the configured limit.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(request.DestinationPath) ||
            !Path.IsPathRooted(request.DestinationPath))
        {
            error = "An absolute staging destination is required.";
            return false;
        }
        try
        {
            // The destination, taken relative to its drive or root, must pass the same
            // managed-file policy as the relative path, and no folder on its chain may be a
            // reparse point.
            var destination = Path.GetFullPath(request.DestinationPath);
            ManagedFilePolicy.EnsureAllowed(
                Path.GetRelativePath(Path.GetPathRoot(destination)!, destination));
            SafePath.EnsurePathChainHasNoReparsePoints(destination);
            sourceUri = ResolveSourceUri(request.RelativePath, request.ExpectedSha256);
        }
        catch (LauncherException exception)
        {
            error = exception.Message;
            return false;
        }

        // The caller's SourceUri must equal the URI derived here, ignoring case; a null SourceUri
        // never matches, so the request is rejected.
        if (!string.Equals(
                sourceUri.AbsoluteUri,
                request.SourceUri?.AbsoluteUri,
                StringComparison.OrdinalIgnoreCase))
        {
            error = "The requested source URI does not match the configured download base.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns a resumable state only when both files exist, the part holds between one byte and
    /// the expected size, and the sidecar matches this request. Any other case deletes the
    /// leftovers and returns Empty.
    /// </summary>
    private ResumeState LoadResumeState(
        string partPath,
        string metadataPath,
        UpdateFileDownloadRequest request,
        Uri sourceUri)
    {
        if (!File.Exists(partPath) || !File.Exists(metadataPath))
        {
            // A part file without metadata is not deleted here; the next full response reopens it
            // with FileMode.Create and truncates it.
            DeleteFile(metadataPath);
            return ResumeState.Empty;
        }

        try
        {
            var info = new FileInfo(partPath);
            if (info.Length <= 0 || info.Length > request.ExpectedSizeBytes)
            {
                DeleteFile(partPath);
                DeleteFile(metadataPath);
                return ResumeState.Empty;
            }

            // The sidecar read is limited to 16 KiB, and strict deserialization rejects unknown
            // members, so any sidecar it cannot parse discards the resume.
            var data = BoundedJsonFile.Read(metadataPath, maxBytes: 16 * 1024);
            var metadata = JsonSerializer.Deserialize<PartMetadata>(
                data,
                MetadataOptions);
            if (metadata is null ||
                metadata.SchemaVersion != PartMetadata.CurrentSchemaVersion ||
                !string.Equals(metadata.SourceUri, sourceUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(metadata.ExpectedSha256, request.ExpectedSha256, StringComparison.OrdinalIgnoreCase) ||
                metadata.ExpectedSizeBytes != request.ExpectedSizeBytes ||
                string.IsNullOrWhiteSpace(metadata.ETag))
            {
                DeleteFile(partPath);
                DeleteFile(metadataPath);
                return ResumeState.Empty;
            }

            return new ResumeState(info.Length, metadata.ETag, CanResume: true);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException)
        {
            DeleteFile(partPath);
            DeleteFile(metadataPath);
            return ResumeState.Empty;
        }
    }

    /// <summary>
    /// Writes to a uniquely named temporary file and then moves it over the sidecar, so a reader
    /// sees either the old or the new JSON, never a partial write. A blank ETag saves nothing,
    /// which leaves the part file unresumable.
    /// </summary>
    private void SaveMetadata(
        string metadataPath,
        UpdateFileDownloadRequest request,
        Uri sourceUri,
        string? etag)
    {
        if (string.IsNullOrWhiteSpace(etag))
        {
            return;
        }
        try
        {
            var metadata = new PartMetadata
            {
                SourceUri = sourceUri.AbsoluteUri,
                ExpectedSha256 = request.ExpectedSha256,
                ExpectedSizeBytes = request.ExpectedSizeBytes,
                ETag = etag
            };
            var directory = Path.GetDirectoryName(metadataPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
            var temporary = metadataPath + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(temporary, JsonSerializer.Serialize(metadata, MetadataOptions));
            File.Move(temporary, metadataPath, overwrite: true);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // On failure the sidecar is removed so older metadata cannot be paired with newer part
            // contents.
            DeleteFile(metadataPath);
        }
    }

    private bool HasEnoughFreeSpace(string destinationPath, long expectedSize, long existingBytes)
    {
        var remaining = Math.Max(0, expectedSize - existingBytes);
        var directory = Path.GetDirectoryName(destinationPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return false;
        }

        try
        {
            return _diskSpace.GetAvailableFreeSpace(directory) >=
                   remaining + _options.MinimumFreeSpaceBytes;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Demands an exact continuation: with 4,000 bytes on disk and 10,000 expected, only "bytes
    /// 4000-9999/10000" is accepted.
    /// </summary>
    private static bool IsValidContentRange(
        ContentRangeHeaderValue? range,
        long start,
        long expectedSize)
    {
        return range is not null &&
               range.HasRange &&
               range.From == start &&
               range.To == expectedSize - 1 &&
               range.Length == expectedSize;
    }

    /// <summary>
    /// Checks existence and length before hashing, so a wrong-size file is rejected without being
    /// read. Read failures return false, while cancellation propagates.
    /// </summary>
    private static async Task<bool> VerifyFileAsync(
        string path,
        string expectedSha256,
        long expectedSize,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return false;
        }
        if (new FileInfo(path).Length != expectedSize)
        {
            return false;
        }
        try
        {
            await using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 81920,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            // The hex string was validated as SHA-256 earlier, so this yields 32 bytes for a
            // constant-time comparison.
            var expected = Convert.FromHexString(expectedSha256);
            return CryptographicOperations.FixedTimeEquals(hash, expected);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }

    private static void EnsureDestinationDirectory(string destinationPath)
    {
        var directory = Path.GetDirectoryName(destinationPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new IOException("The staging destination directory is invalid.");
        }
        Directory.CreateDirectory(directory);
    }

    /// <summary>
    /// Example: a base ending in "/updates" would resolve "a.bin" beside "updates"; appending "/"
    /// resolves it inside it.
    /// </summary>
    private static Uri NormalizeBaseUri(Uri baseUri)
    {
        var text = baseUri.AbsoluteUri;
        if (!text.EndsWith('/'))
        {
            text += "/";
        }
        return new Uri(text, UriKind.Absolute);
    }

    /// <summary>
    /// Linear backoff capped at ten seconds: with a two-second base, attempt 3 waits six seconds
    /// and attempt 7 waits ten, not fourteen.
    /// </summary>
    private TimeSpan GetRetryDelay(int attempt)
    {
        var raw = _options.RetryBaseDelay.Ticks * attempt;
        var max = TimeSpan.FromSeconds(10).Ticks;
        return TimeSpan.FromTicks(Math.Min(raw, max));
    }

    /// <summary>
    /// Only these five redirect codes are followed; any other 3xx is treated as a failed,
    /// non-retryable response.
    /// </summary>
    private static bool IsRedirect(HttpStatusCode statusCode) =>
        statusCode is HttpStatusCode.MovedPermanently
            or HttpStatusCode.Redirect
            or HttpStatusCode.RedirectMethod
            or HttpStatusCode.TemporaryRedirect
            or HttpStatusCode.PermanentRedirect;

    /// <summary>
    /// Shorthand for a failure that ends the retry loop at once.
    /// </summary>
    private static DownloadOutcome Failure(
        UpdateFileDownloadStatus status,
        string message,
        int attempt) =>
        new(UpdateFileDownloadResult.Failure(status, message, attempt), false);

    /// <summary>
    /// Cleanup errors are swallowed so a locked or protected file never replaces the result being
    /// reported.
    /// </summary>
    private static void DeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Shared by SaveMetadata and LoadResumeState: camel-case names, with comments, trailing commas
    /// and unknown members all rejected.
    /// </summary>
    private static readonly JsonSerializerOptions MetadataOptions =
        new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            MaxDepth = 8,
            AllowTrailingCommas = false,
            ReadCommentHandling = JsonCommentHandling.Disallow,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
        };

    /// <summary>
    /// Sidecar contents tying a part file to one source URI, hash, size and ETag; a schema version
    /// other than the current one discards the resume.
    /// </summary>
    private sealed class PartMetadata
    {
        public const int CurrentSchemaVersion = 1;
        public int SchemaVersion { get; init; } = CurrentSchemaVersion;
        public string SourceUri { get; init; } = string.Empty;
        public string ExpectedSha256 { get; init; } = string.Empty;
        public long ExpectedSizeBytes { get; init; }
        public string? ETag { get; init; }
    }

    /// <summary>
    /// CanResume is set only by LoadResumeState after the sidecar checks pass. A fresh state built
    /// from a full response stays false, so it never produces a Range request.
    /// </summary>
    private readonly record struct ResumeState(long PartLength, string? ETag, bool CanResume)
    {
        public static readonly ResumeState Empty = new(0, null, false);
    }

    /// <summary>
    /// Retry tells the loop in DownloadAsync whether another attempt may follow this result.
    /// </summary>
    private readonly record struct DownloadOutcome(
        UpdateFileDownloadResult Result,
        bool Retry);

    private readonly record struct WriteOutcome(
        UpdateFileDownloadResult Result,
        bool Retry);
}
