/*
 * Defines the data used by an update transaction: progress reports, option defaults for size
 * limits and backup retention, a path layout, and a journal that records manifests and the state
 * of each file. It also includes a fault injector that ignores every phase.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyvaria.Launcher.Update;

public sealed record UpdateTransactionProgress(
    UpdateTransactionPhase Phase,
    string Message,
    string? TransactionId = null,
    string? RelativePath = null,
    int CompletedFiles = 0,
    int TotalFiles = 0,
    long CompletedBytes = 0,
    long TotalBytes = 0);

public sealed class UpdateTransactionOptions
{
    /// <summary>
    /// 8L * 1024 * 1024 * 1024 = 8,589,934,592 bytes (8 GiB). The L suffix keeps the arithmetic in
    /// 64-bit, so it does not overflow int.
    /// </summary>
    public const long DefaultMaxTransactionBytes = 8L * 1024 * 1024 * 1024;
    /// <summary>
    /// 256L * 1024 * 1024 = 268,435,456 bytes (256 MiB).
    /// </summary>
    public const long DefaultMinimumFreeSpaceBytes = 256L * 1024 * 1024;

    /// <summary>
    /// Has no initializer, so it defaults to the enum's zero value. The layout record instead
    /// defaults to ClientSubdirectory.
    /// </summary>
    public UpdateTargetLayout TargetLayout { get; init; }
    /// <summary>
    /// Path settings default to an empty string rather than null.
    /// </summary>
    public string DataRoot { get; init; } = string.Empty;
    public string ClientRoot { get; init; } = string.Empty;
    public string StagingRoot { get; init; } = string.Empty;
    public string BackupRoot { get; init; } = string.Empty;
    public string DownloadRoot { get; init; } = string.Empty;
    public string JournalFilePath { get; init; } = string.Empty;
    public string LockFilePath { get; init; } = string.Empty;
    public string ExpectedChannel { get; init; } = "local";
    public string ExpectedComponent { get; init; } = "client";
    /// <summary>
    /// Defaults to a shared empty array, so the list is non-null unless an initializer sets it to
    /// null.
    /// </summary>
    public IReadOnlyList<string> ProtectedRoots { get; init; } = Array.Empty<string>();
    public long MaxTransactionBytes { get; init; } = DefaultMaxTransactionBytes;
    public long MinimumFreeSpaceBytes { get; init; } = DefaultMinimumFreeSpaceBytes;
    public int BackupRetentionDays { get; init; } = 7;
    public int MaxBackupSets { get; init; } = 5;
}

/// <summary>
/// When TargetLayout is omitted, the positional constructor fills in ClientSubdirectory.
/// </summary>
public sealed record UpdateTransactionLayout(
    string DataRoot,
    string ClientRoot,
    string StagingRoot,
    string BackupRoot,
    string DownloadRoot,
    string JournalFilePath,
    string LockFilePath,
    UpdateTargetLayout TargetLayout = UpdateTargetLayout.ClientSubdirectory);

public sealed class UpdateJournalFile
{
    public string RelativePath { get; init; } = string.Empty;
    public string ExpectedSha256 { get; init; } = string.Empty;
    public long ExpectedSizeBytes { get; init; }
    public UpdatePlanAction Action { get; init; }
    /// <summary>
    /// The original hash and size are nullable, so an entry can carry no original-file data.
    /// </summary>
    public string? OriginalSha256 { get; init; }
    public long? OriginalSizeBytes { get; init; }
    public string? StagedRelativePath { get; init; }
    public string? BackupRelativePath { get; init; }
    public UpdateJournalFileState State { get; init; }
    public string? LastError { get; init; }
}

/// <summary>
/// As a record with init-only properties, a changed journal is made as a new instance, such as
/// through a with-expression.
/// </summary>
public sealed record UpdateJournal
{
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// A newly constructed journal is stamped with CurrentSchemaVersion, which is 2.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string TransactionId { get; init; } = string.Empty;
    public UpdateJournalState State { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }
    public string Product { get; init; } = "CYVARIA";
    public string ReleaseId { get; init; } = string.Empty;
    public string ManifestSha256 { get; init; } = string.Empty;
    public string ManifestEnvelope { get; init; } = string.Empty;
    public string PreviousManifestEnvelope { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string Channel { get; init; } = string.Empty;
    public string ClientRoot { get; init; } = string.Empty;
    public string StagingRoot { get; init; } = string.Empty;
    public string BackupRoot { get; init; } = string.Empty;
    public IReadOnlyList<UpdateJournalFile> Files { get; init; } = Array.Empty<UpdateJournalFile>();
}

/// <summary>
/// The constructor is private, so Instance is the only object of this type.
/// </summary>
public sealed class NoOpUpdateFaultInjector : IUpdateFaultInjector
{
    public static readonly NoOpUpdateFaultInjector Instance = new();

    private NoOpUpdateFaultInjector()
    {
    }

    public void OnPhase(UpdateFaultPhase phase, string? relativePath = null)
    {
    }
}
