/*
 * Defines a pinned manifest signing key and the ring of keys trusted at a time. A key is validated
 * once, at construction: it needs a well-formed id, an allowed algorithm name and exactly one
 * P-256 SubjectPublicKeyInfo. After that it verifies fixed-size SHA-256 ECDSA signatures and can
 * be limited to named components. The ring maps key ids to keys and refuses to re-pin an id with
 * different key material.
 */
using System.Security.Cryptography;
using Cyvaria.Launcher.Core.Errors;

namespace Cyvaria.Launcher.Update.Manifests;

/// <summary>A pinned ECDSA P-256 manifest signing key, optionally limited to some components.</summary>
public sealed class TrustedManifestKey
{
    private readonly byte[] _publicKey;
    private readonly IReadOnlyList<string>? _components;

    /// <param name="publicKey">The key's SubjectPublicKeyInfo bytes.</param>
    public TrustedManifestKey(
        string keyId,
        string algorithm,
        byte[] publicKey,
        IReadOnlyList<string>? components = null)
    {
        if (!IsValidKeyId(keyId))
        {
            throw new ArgumentException("The key identifier is malformed.", nameof(keyId));
        }

        if (!ManifestAlgorithms.IsAllowed(algorithm))
        {
            throw new ArgumentException("The key algorithm is not authorised.", nameof(algorithm));
        }

        ArgumentNullException.ThrowIfNull(publicKey);
        try
        {
            using ECDsa key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out int read);
            // Checking read against the length refuses trailing bytes after the encoded key. Both
            // the key size and the curve OID are checked, so another 256-bit curve is refused.
            // This ArgumentException is not a CryptographicException, so it leaves the method as
            // it is.
            if (read != publicKey.Length || key.KeySize != 256
                || key.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
            {
                throw new ArgumentException("The public key is not a P-256 key.", nameof(publicKey));
            }
        }
        catch (CryptographicException exception)
        {
            throw new ArgumentException("The public key is not a valid P-256 key.", nameof(publicKey), exception);
        }

        KeyId = keyId;
        Algorithm = algorithm;
        // Both inputs are copied, so later changes to the caller's array or list do not alter the
        // pinned key.
        _publicKey = (byte[])publicKey.Clone();
        _components = components?.ToArray();
    }

    public string KeyId { get; }

    public string Algorithm { get; }

    internal ReadOnlySpan<byte> PublicKey => _publicKey;

    /// <summary>1–64 characters of letters, digits, '.', '_' and '-'.</summary>
    public static bool IsValidKeyId(string? keyId) =>
        !string.IsNullOrEmpty(keyId)
        && keyId.Length <= ManifestLimits.MaxKeyIdLength
        && keyId.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-');

    /// <summary>Whether the key may sign manifests of <paramref name="component"/>.</summary>
    public bool AllowsComponent(string component) =>
        _components is null || _components.Contains(component, StringComparer.Ordinal);

    /// <summary>Verifies a 64-byte r‖s ECDSA P-256 / SHA-256 signature.</summary>
    public bool Verify(byte[] data, byte[] signature)
    {
        ArgumentNullException.ThrowIfNull(data);
        // A null signature, or one that is not 64 bytes, returns false before the key is imported.
        // The IEEE P1363 form for P-256 is always 32 bytes of r followed by 32 bytes of s.
        if (signature is null || signature.Length != 64)
        {
            return false;
        }

        using ECDsa key = ECDsa.Create();
        // A fresh ECDsa object is built from the stored bytes on each call, so the instance holds
        // no disposable state.
        key.ImportSubjectPublicKeyInfo(_publicKey, out _);
        return key.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    /// <summary>
    /// Components are not compared, so the same algorithm and key bytes with a different component
    /// list count as the same material.
    /// </summary>
    internal bool HasSameMaterial(TrustedManifestKey other) =>
        string.Equals(Algorithm, other.Algorithm, StringComparison.Ordinal)
        && PublicKey.SequenceEqual(other.PublicKey);
}

/// <summary>The set of manifest signing keys trusted right now, by key id.</summary>
public sealed class TrustedKeyRing
{
    private readonly Dictionary<string, TrustedManifestKey> _keys = new(StringComparer.Ordinal);

    public int Count => _keys.Count;

    /// <summary>Pins a key; the same id with other material is refused.</summary>
    public void Add(TrustedManifestKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Re-adding identical material changes nothing and keeps the first instance, including its
        // component limit.
        if (_keys.TryGetValue(key.KeyId, out TrustedManifestKey? existing))
        {
            if (!existing.HasSameMaterial(key))
            {
                throw new LauncherException(
                    LauncherErrorCode.ManifestUntrustedKey,
                    $"The key '{key.KeyId}' is already pinned with different material.");
            }

            return;
        }

        _keys.Add(key.KeyId, key);
    }

    public void Remove(string keyId) => _keys.Remove(keyId);

    public bool TryGet(string keyId, out TrustedManifestKey key) =>
        _keys.TryGetValue(keyId, out key!);

    public TrustedKeyRing Clone()
    {
        TrustedKeyRing clone = new();
        foreach (TrustedManifestKey key in _keys.Values)
        {
            // The clone copies the dictionary but shares the key objects, so adding to or removing
            // from one ring leaves the other unchanged.
            clone._keys.Add(key.KeyId, key);
        }

        return clone;
    }
}
