/*
 * Defines the inputs and the output of update-service composition. Paths can be copied from an
 * IAppPaths provider. Overrides are all optional and init-only, so a caller sets only the ones it
 * needs. The result reports one of three statuses and owns disposal of the composed service and of
 * any downloader handed to it.
 */
using Cyvaria.Launcher.Core.IO;
using Cyvaria.Launcher.Core.Time;
using Cyvaria.Launcher.Update;
using Cyvaria.Launcher.Update.Transport;

namespace Cyvaria.Launcher.Presentation.Composition;

public sealed record UpdateCompositionPaths(
    string DataRoot,
    string ClientRoot,
    string StateRoot,
    string InstalledStateFile)
{
    public static UpdateCompositionPaths From(IAppPaths paths)
    {
        // Throws ArgumentNullException at once, so From never builds a record from a null
        // provider.
        ArgumentNullException.ThrowIfNull(paths);
        return new(paths.DataRoot, paths.ClientRoot, paths.StateRoot, paths.InstalledStateFile);
    }
}

public sealed class UpdateCompositionOverrides
{
    public RootTrustAnchor? Anchor { get; init; }
    public IManifestTransport? Transport { get; init; }
    public Uri? DownloadBaseUri { get; init; }
    public IUpdateFileDownloader? Downloader { get; init; }
    public Func<IUpdateFileDownloader>? OwnedDownloaderFactory { get; init; }
    public IInstalledStateStore? InstalledStateStore { get; init; }
    public IUpdateJournalStore? JournalStore { get; init; }
    public ITrustStateStore? TrustStateStore { get; init; }
    public IClientRunningDetector? ClientRunningDetector { get; init; }
    public IDiskSpaceProvider? DiskSpaceProvider { get; init; }
    public IUpdateFaultInjector? FaultInjector { get; init; }
    public IClock? Clock { get; init; }
    public IReadOnlyList<string>? ProtectedRoots { get; init; }
    public TimeSpan? PlanMaxAge { get; init; }
    public bool? RecoverBeforeCheck { get; init; }
}

public enum UpdateCompositionStatus
{
    Disabled,
    Composed,
    FailedClosed
}

public sealed class UpdateCompositionResult : IDisposable
{
    /// <summary>
    /// Downloader released together with the service; null when none was handed over, in which case
    /// Dispose only touches the service.
    /// </summary>
    private readonly IDisposable? _ownedDownloader;
    /// <summary>
    /// Makes Dispose idempotent: the flag is set before any disposal, so a second call does nothing
    /// even if the first one threw.
    /// </summary>
    private bool _disposed;

    internal UpdateCompositionResult(
        UpdateCompositionStatus status,
        string message,
        IUpdateService? updateService,
        LauncherUpdateOrchestrator? orchestrator,
        IDisposable? ownedDownloader = null)
    {
        Status = status;
        Message = message;
        UpdateService = updateService;
        Orchestrator = orchestrator;
        _ownedDownloader = ownedDownloader;
    }

    public UpdateCompositionStatus Status { get; }
    public string Message { get; }
    public IUpdateService? UpdateService { get; }
    public LauncherUpdateOrchestrator? Orchestrator { get; }
    /// <summary>
    /// Needs both the Composed status and a non-null orchestrator, so a Composed result without an
    /// orchestrator still reads as not composed.
    /// </summary>
    public bool IsComposed => Status == UpdateCompositionStatus.Composed && Orchestrator is not null;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            // The service is disposed only when its runtime type implements IDisposable.
            if (UpdateService is IDisposable disposableService)
                disposableService.Dispose();
        }
        finally
        {
            // Sits in finally, so the owned downloader is still released when disposing the
            // service throws; that exception then propagates.
            _ownedDownloader?.Dispose();
        }
    }
}
