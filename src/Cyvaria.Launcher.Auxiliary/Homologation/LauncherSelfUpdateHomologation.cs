using Cyvaria.Launcher.Core.Errors;

namespace Cyvaria.Launcher.Auxiliary;

/// <summary>How the running launcher shuts down for a self-update and starts the updated one.</summary>
public interface ILauncherSelfUpdateLifecycle
{
    Task RequestShutdownAsync(CancellationToken cancellationToken = default);

    Task RestartUpdatedLauncherAsync(CancellationToken cancellationToken = default);
}

/// <summary>Tells whether a file carries a trusted Authenticode signature; Windows does the check.</summary>
public interface IAuxiliaryAuthenticodeVerifier
{
    bool IsTrusted(string filePath);
}

/// <summary>
/// Create rejects these options unless Enabled is set and the path is absolute.
/// </summary>
public sealed class LauncherSelfUpdateHomologationOptions
{
    /// <summary>The homologation path runs only when this is set explicitly.</summary>
    public bool Enabled { get; init; }

    /// <summary>The updated launcher executable that the lab approved.</summary>
    public string ApprovedLauncherPath { get; init; } = string.Empty;
}

/// <summary>
/// Lab homologation of a launcher self-update: the approved launcher must carry a trusted
/// Authenticode signature before the running launcher shuts down and restarts into it.
/// </summary>
public sealed class LauncherSelfUpdateHomologation : IDisposable
{
    private readonly string _approvedLauncherPath;
    private readonly IAuxiliaryAuthenticodeVerifier _authenticode;
    private readonly ILauncherSelfUpdateLifecycle _lifecycle;
    /// <summary>
    /// Only one RunAsync runs at a time, so a second caller waits instead of overlapping shutdown
    /// and restart.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private LauncherSelfUpdateHomologation(
        string approvedLauncherPath,
        IAuxiliaryAuthenticodeVerifier authenticode,
        ILauncherSelfUpdateLifecycle lifecycle)
    {
        _approvedLauncherPath = approvedLauncherPath;
        _authenticode = authenticode;
        _lifecycle = lifecycle;
    }

    public static LauncherSelfUpdateHomologation Create(
        LauncherSelfUpdateHomologationOptions options,
        IAuxiliaryAuthenticodeVerifier authenticode,
        ILauncherSelfUpdateLifecycle lifecycle)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(authenticode);
        ArgumentNullException.ThrowIfNull(lifecycle);
        if (!options.Enabled)
        {
            throw new InvalidOperationException("Launcher self-update homologation is not explicitly enabled.");
        }

        // A relative path is refused so that the approved file does not depend on the working
        // directory. GetFullPath then normalizes the accepted path.
        if (string.IsNullOrWhiteSpace(options.ApprovedLauncherPath) || !Path.IsPathRooted(options.ApprovedLauncherPath))
        {
            throw new LauncherException(LauncherErrorCode.ConfigurationInvalid, "An absolute approved launcher path is required.");
        }

        return new LauncherSelfUpdateHomologation(Path.GetFullPath(options.ApprovedLauncherPath), authenticode, lifecycle);
    }

    /// <summary>Checks the approved launcher's signature, then shuts down and restarts into it.</summary>
    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The signature is checked before shutdown is requested, so an untrusted or missing
            // file leaves the launcher running.
            if (!File.Exists(_approvedLauncherPath) || !_authenticode.IsTrusted(_approvedLauncherPath))
            {
                throw new LauncherException(
                    LauncherErrorCode.SignatureInvalid,
                    "The approved launcher does not carry a trusted Authenticode signature.");
            }

            // The restart follows only a completed shutdown request, because a failing request
            // throws past it.
            await _lifecycle.RequestShutdownAsync(cancellationToken).ConfigureAwait(false);
            await _lifecycle.RestartUpdatedLauncherAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose() => _gate.Dispose();
}

/// <summary>The launcher's self-update composition as the composition root exposes it.</summary>
public sealed class LauncherSelfUpdateComposition
{
    private LauncherSelfUpdateComposition()
    {
    }

    /// <summary>
    /// This is one shared instance, and it is the composition root's default.
    /// </summary>
    public static LauncherSelfUpdateComposition Disabled { get; } = new();
}
