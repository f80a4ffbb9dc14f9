/*
 * Holds the settings the HTTP manifest transport reads, and the result record it returns. The
 * defaults are a 30-second timeout per attempt, three attempts and two followed redirects.
 */
using Cyvaria.Launcher.Update.Manifests;

namespace Cyvaria.Launcher.Update.Transport;

public sealed class ManifestTransportOptions
{
    public Uri? ManifestUri { get; init; }
    public IReadOnlyList<string> AllowedHosts { get; init; } = [];
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);
    public int MaxAttempts { get; init; } = 3;
    public int MaxRedirects { get; init; } = 2;
    /// <summary>
    /// The default size cap comes from the shared manifest limits.
    /// </summary>
    public long MaxResponseBytes { get; init; } = ManifestLimits.MaxManifestBytes;
}

/// <summary>The outcome of fetching the manifest document.</summary>
public sealed record ManifestFetchResult(
    ManifestFetchStatus Status,
    string Content,
    string Message,
    int? HttpStatusCode,
    int Attempts)
{
    public bool Succeeded => Status == ManifestFetchStatus.Succeeded;
}
