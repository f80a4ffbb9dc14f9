using Cyvaria.Launcher.Core.Diagnostics;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.Time;
using Cyvaria.Launcher.Update.Manifests;

namespace Cyvaria.Launcher.Update;

/// <summary>
/// Combines the embedded root of trust with the persisted trust state (rotated-in keys,
/// revocations, last trusted time).
/// </summary>
public sealed class TrustManager
{
    private readonly RootTrustAnchor _anchor;
    private readonly ITrustStateStore _store;
    private readonly IClock _clock;
    private readonly ILauncherLogger? _logger;

    public TrustManager(RootTrustAnchor anchor, ITrustStateStore stateStore, IClock clock, ILauncherLogger? logger)
    {
        _anchor = anchor ?? throw new ArgumentNullException(nameof(anchor));
        _store = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _logger = logger;
    }

    /// <summary>The anchor's keys plus the persisted added keys, less the revoked ones.</summary>
    public TrustedKeyRing CreateEffectiveKeyRing()
    {
        // State is reloaded from the store on every call; nothing is cached.
        TrustState state = LoadState();
        TrustedKeyRing ring = _anchor.CreateKeyRing();
        foreach (PersistedTrustKey added in state.AddedKeys)
        {
            // Added keys carry no component limits, so they may sign any component. An id already
            // pinned with other material throws, and bad base64 throws FormatException.
            ring.Add(new TrustedManifestKey(added.KeyId, added.Algorithm, Convert.FromBase64String(added.PublicKeyBase64)));
        }

        // Revocations run after additions, so a revoked id is removed whether it came from the
        // anchor or the persisted state.
        foreach (string revoked in state.RevokedKeyIds)
        {
            ring.Remove(revoked);
        }

        return ring;
    }

    public bool IsRevoked(string keyId) => LoadState().RevokedKeyIds.Contains(keyId, StringComparer.Ordinal);

    /// <summary>False when <paramref name="utcNow"/> is earlier than the last trusted time, beyond the allowed skew.</summary>
    public bool IsClockConsistent(DateTimeOffset utcNow) => IsClockConsistent(LoadState(), utcNow);

    /// <summary>Moves the last trusted time forward after a manifest was authenticated.</summary>
    public void RecordSuccessfulVerification(DateTimeOffset utcNow)
    {
        TrustState state = LoadState();
        if (!IsClockConsistent(state, utcNow))
        {
            throw new LauncherException(
                LauncherErrorCode.ManifestClockRollback,
                "The system clock is earlier than the last trusted time.");
        }

        // The stored time only moves forward. An equal time, or an earlier one within the skew,
        // leaves it as it is.
        if (utcNow > state.LastKnownUtc)
        {
            _store.Save(state with { LastKnownUtc = utcNow });
            _logger?.Log(LogLevel.Debug, "The last trusted time was advanced.");
        }
    }

    public UpdateTrustSnapshot CaptureSnapshot() => UpdateTrustSnapshot.Create(LoadState());

    /// <summary>
    /// With a skew of S minutes, utcNow may fall up to S before the stored time. Empty state stores
    /// MinValue, so any clock passes.
    /// </summary>
    private static bool IsClockConsistent(TrustState state, DateTimeOffset utcNow) =>
        utcNow - state.LastKnownUtc >= -TimeSpan.FromMinutes(ManifestLimits.AllowedClockSkewMinutes);

    /// <summary>
    /// A store that returns null is treated as a fresh, empty state.
    /// </summary>
    private TrustState LoadState() => _store.Load() ?? TrustState.Empty;
}
