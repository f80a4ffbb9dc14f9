/*
 * Defines the contract for fetching one update file from a resolved source URI, along with the
 * request, status and result types it exchanges. The request carries the expected SHA-256 and size
 * that a download is checked against.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Cyvaria.Launcher.Update;

public enum UpdateFileDownloadStatus
{
    Succeeded,
    RequestRejected,
    SourceUnavailable,
    ResponseTooLarge,
    SizeMismatch,
    Timeout,
    Cancelled,
    RangeNotSatisfied,
    ChecksumMismatch,
    DiskSpaceInsufficient,
    Failed,
    Throttled
}

public sealed record UpdateFileDownloadResult(
    UpdateFileDownloadStatus Status,
    string Message,
    string? DestinationPath = null,
    long BytesWritten = 0,
    int Attempts = 0)
{
    public bool Succeeded => Status == UpdateFileDownloadStatus.Succeeded;

    /// <summary>
    /// Success records the destination and byte count along with the number of attempts made.
    /// </summary>
    public static UpdateFileDownloadResult Success(string destinationPath, long bytesWritten, int attempts) =>
        new(UpdateFileDownloadStatus.Succeeded, "The update file was downloaded and verified.", destinationPath, bytesWritten, attempts);

    /// <summary>
    /// A failure always carries a null destination and zero bytes written, and keeps only the
    /// attempt count.
    /// </summary>
    public static UpdateFileDownloadResult Failure(UpdateFileDownloadStatus status, string message, int attempts = 0) =>
        new(status, message, null, 0, attempts);
}

public sealed record UpdateFileDownloadRequest(
    string RelativePath,
    Uri SourceUri,
    string ExpectedSha256,
    long ExpectedSizeBytes,
    string DestinationPath);

public interface IUpdateFileDownloader
{
    Uri ResolveSourceUri(string relativePath);

    /// <summary>
    /// By default the expected hash is ignored and the one-argument overload is used, so
    /// implementers only need to override this if they resolve sources by content hash.
    /// </summary>
    Uri ResolveSourceUri(string relativePath, string expectedSha256) => ResolveSourceUri(relativePath);

    Task<UpdateFileDownloadResult> DownloadAsync(UpdateFileDownloadRequest request, CancellationToken cancellationToken = default);
}
