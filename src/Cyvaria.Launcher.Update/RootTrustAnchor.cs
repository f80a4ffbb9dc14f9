/*
 * Loads the launcher's root manifest signing keys from a JSON resource embedded in the assembly
 * and turns them into validated keys plus fingerprints. Parsing is strict. Unknown JSON members,
 * bad base64, invalid keys and duplicate ids each raise a configuration error instead of being
 * skipped. A document with no keys gives an anchor that is not configured, and CreateKeyRing
 * builds a new ring seeded with these keys on every call.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Update.Manifests;

namespace Cyvaria.Launcher.Update;

/// <summary>
/// The root manifest signing keys compiled into the launcher (<c>RootTrustAnchor.json</c>).
/// With no key the update paths stay disabled.
/// </summary>
public sealed class RootTrustAnchor
{
    private const string EmbeddedResourceName = "Cyvaria.Launcher.Update.RootTrustAnchor.json";
    private readonly IReadOnlyList<TrustedManifestKey> _keys;

    private RootTrustAnchor(IReadOnlyList<TrustedManifestKey> keys, IReadOnlyDictionary<string, string> fingerprints)
    {
        _keys = keys;
        Fingerprints = fingerprints;
    }

    public bool IsConfigured => _keys.Count > 0;

    public int KeyCount => _keys.Count;

    /// <summary>Key id → lowercase SHA-256 hex of the key's SubjectPublicKeyInfo.</summary>
    public IReadOnlyDictionary<string, string> Fingerprints { get; }

    public static RootTrustAnchor LoadEmbedded()
    {
        using Stream? stream = typeof(RootTrustAnchor).Assembly.GetManifestResourceStream(EmbeddedResourceName);
        if (stream is null)
        {
            throw new LauncherException(LauncherErrorCode.ConfigurationInvalid, "The embedded root trust anchor is missing.");
        }

        using StreamReader reader = new(stream);
        return FromJson(reader.ReadToEnd());
    }

    /// <summary>Reads <c>{"keys":[{"keyId","algorithm","publicKey"(base64 SPKI)[,"components"]}]}</c>.</summary>
    public static RootTrustAnchor FromJson(string json)
    {
        AnchorDocument? document;
        try
        {
            // Because unmapped members are disallowed, a misspelled or extra property becomes a
            // JsonException, which is reported below as invalid configuration.
            document = JsonSerializer.Deserialize<AnchorDocument>(json, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
            });
        }
        catch (JsonException exception)
        {
            throw new LauncherException(LauncherErrorCode.ConfigurationInvalid, "The root trust anchor is not valid JSON.", exception);
        }

        List<TrustedManifestKey> keys = [];
        Dictionary<string, string> fingerprints = new(StringComparer.Ordinal);
        // A JSON null document or a missing keys array is treated as an empty list.
        foreach (AnchorKey entry in document?.Keys ?? [])
        {
            try
            {
                byte[] spki = Convert.FromBase64String(entry.PublicKey);
                TrustedManifestKey key = new(entry.KeyId, entry.Algorithm, spki, entry.Components);
                // The fingerprint hashes the decoded SPKI bytes, not the base64 text. TryAdd fails
                // when the same id appeared earlier in the array.
                if (!fingerprints.TryAdd(key.KeyId, Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant()))
                {
                    throw new ArgumentException("The key identifier is duplicated.");
                }

                keys.Add(key);
            }
            catch (Exception exception) when (exception is FormatException or ArgumentException)
            {
                // FormatException comes from bad base64, and ArgumentException from key validation
                // or the duplicate check. Either one aborts the whole load instead of skipping the
                // entry.
                throw new LauncherException(LauncherErrorCode.ConfigurationInvalid, "The root trust anchor holds an invalid key.", exception);
            }
        }

        return new RootTrustAnchor(keys, fingerprints);
    }

    internal TrustedKeyRing CreateKeyRing()
    {
        TrustedKeyRing ring = new();
        foreach (TrustedManifestKey key in _keys)
        {
            // Ids are unique after FromJson, so Add here cannot hit the different-material
            // conflict.
            ring.Add(key);
        }

        return ring;
    }

    private sealed record AnchorDocument(IReadOnlyList<AnchorKey>? Keys);

    private sealed record AnchorKey(string KeyId, string Algorithm, string PublicKey, IReadOnlyList<string>? Components = null);
}
