namespace Cyvaria.Launcher.Update;

/// <summary>Describes a single file download and the size and SHA-256 it is expected to have.</summary>
public sealed record DownloadRequest(string SourceUri, string DestinationPath, string ExpectedSha256, long ExpectedSizeBytes);

/// <summary>The outcome of a download attempt.</summary>
public sealed record DownloadResult(DownloadOutcome Outcome, string Message, string? FailureCode = null)
{
    /// <summary>
    /// Disabled and Cancelled also count as not succeeded, so read Outcome to tell them apart from
    /// Failed.
    /// </summary>
    public bool Succeeded => Outcome == DownloadOutcome.Succeeded;

    /// <summary>
    /// The only factory that leaves FailureCode null; every other outcome carries a code.
    /// </summary>
    public static DownloadResult Success()
        => new(DownloadOutcome.Succeeded, "The file was downloaded.", null);

    public static DownloadResult Disabled()
        => new(DownloadOutcome.Disabled, "Downloads are not enabled in this build.", "DOWNLOAD_DISABLED");

    public static DownloadResult Failed(string failureCode)
        => new(DownloadOutcome.Failed, "The file could not be downloaded.", failureCode);

    public static DownloadResult Cancelled()
        => new(DownloadOutcome.Cancelled, "The download was cancelled.", "CANCELLED");
}
