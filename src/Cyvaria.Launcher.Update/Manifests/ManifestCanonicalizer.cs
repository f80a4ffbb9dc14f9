/*
 * Writes manifests as compact JSON in one fixed property order, so that the same manifest always
 * yields the same bytes for signing and verification. WritePayload serialises the fields, and
 * AppendPolicy and AppendFiles handle nested parts. File paths are normalised and sorted, and
 * hashes are lowercased before writing. WriteEnvelope wraps the payload with a signature.
 * AppendString and FormatTimestamp are also used by KeyRotationVerifier.
 */
using System.Globalization;
using System.Text;

namespace Cyvaria.Launcher.Update.Manifests;

/// <summary>
/// Produces the one deterministic representation of a manifest that is signed.
/// </summary>
public static class ManifestCanonicalizer
{
    /// <summary>
    /// Returns the UTF-8 bytes of WritePayload, which are the bytes a signature covers.
    /// </summary>
    public static byte[] WritePayloadBytes(SignedManifest manifest) => Encoding.UTF8.GetBytes(WritePayload(manifest));

    public static string WritePayload(SignedManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var builder = new StringBuilder(1024);
        builder.Append('{');
        AppendName(builder, "schemaVersion", first: true);
        builder.Append(manifest.SchemaVersion.ToString(CultureInfo.InvariantCulture));
        AppendName(builder, "product");
        AppendString(builder, manifest.Product);
        // A null Component leaves the property out entirely, so null and empty string produce
        // different payloads.
        if (manifest.Component is not null)
        {
            AppendName(builder, "component");
            AppendString(builder, manifest.Component);
        }
        AppendName(builder, "releaseId");
        AppendString(builder, manifest.ReleaseId);
        AppendName(builder, "channel");
        AppendString(builder, manifest.Channel);
        AppendName(builder, "version");
        AppendString(builder, manifest.Version);
        AppendName(builder, "issuedAt");
        AppendString(builder, FormatTimestamp(manifest.IssuedAtUtc));
        AppendName(builder, "expiresAt");
        AppendString(builder, FormatTimestamp(manifest.ExpiresAtUtc));
        AppendName(builder, "minimumLauncherVersion");
        AppendString(builder, manifest.MinimumLauncherVersion);
        AppendName(builder, "keyId");
        AppendString(builder, manifest.KeyId);
        AppendName(builder, "signatureAlgorithm");
        AppendString(builder, manifest.SignatureAlgorithm);
        AppendName(builder, "policy");
        AppendPolicy(builder, manifest.Policy);
        AppendName(builder, "files");
        AppendFiles(builder, manifest.Files);
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// A null signature is written as the JSON literal null rather than being omitted.
    /// </summary>
    public static string WriteEnvelope(SignedManifest manifest, string? signatureBase64)
    {
        var builder = new StringBuilder(2048);
        builder.Append("{\"manifest\":");
        builder.Append(WritePayload(manifest));
        builder.Append(",\"signature\":");
        if (signatureBase64 is null) builder.Append("null");
        else AppendString(builder, signatureBase64);
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Converts to UTC and drops sub-second precision, so two values that differ only in
    /// milliseconds format identically.
    /// </summary>
    public static string FormatTimestamp(DateTimeOffset value) => value.ToUniversalTime().ToString(
        "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Turns backslashes into slashes and removes empty segments: a\b//c/ becomes a/b/c and /x
    /// becomes x. Dot segments are kept as they are.
    /// </summary>
    public static string NormalizePath(string path)
    {
        var segments = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        return string.Join('/', segments);
    }

    public static string NormalizeSha256(string sha256) => sha256.ToLowerInvariant();

    internal static void AppendString(StringBuilder builder, string value)
    {
        builder.Append('"');
        foreach (var character in value)
        {
            switch (character)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '\b': builder.Append("\\b"); break;
                case '\f': builder.Append("\\f"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                default:
                    if (character < 0x20) builder.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                    else builder.Append(character);
                    break;
            }
        }
        builder.Append('"');
    }

    private static void AppendName(StringBuilder builder, string name, bool first = false)
    {
        if (!first) builder.Append(',');
        AppendString(builder, name);
        builder.Append(':');
    }

    private static void AppendPolicy(StringBuilder builder, ManifestUpdatePolicy policy)
    {
        builder.Append("{\"allowDowngrade\":");
        builder.Append(policy.AllowDowngrade ? "true" : "false");
        // A null or empty MinimumVersion leaves the property out, so the two cases sign
        // identically.
        if (!string.IsNullOrEmpty(policy.MinimumVersion))
        {
            builder.Append(',');
            AppendString(builder, "minimumVersion");
            builder.Append(':');
            AppendString(builder, policy.MinimumVersion);
        }
        builder.Append('}');
    }

    private static void AppendFiles(StringBuilder builder, IReadOnlyList<SignedManifestFile> files)
    {
        builder.Append('[');
        // Sorting by normalised path with ordinal comparison makes the input order irrelevant;
        // B.txt sorts before a.txt because uppercase letters come first in ordinal order. OrderBy
        // is stable, so entries with equal paths keep their input order.
        var ordered = files.OrderBy(static file => NormalizePath(file.Path), StringComparer.Ordinal).ToArray();
        for (var index = 0; index < ordered.Length; index++)
        {
            if (index > 0) builder.Append(',');
            var file = ordered[index];
            builder.Append("{\"path\":");
            AppendString(builder, NormalizePath(file.Path));
            builder.Append(",\"size\":");
            builder.Append(file.SizeBytes.ToString(CultureInfo.InvariantCulture));
            builder.Append(",\"sha256\":");
            AppendString(builder, NormalizeSha256(file.Sha256));
            builder.Append(",\"executable\":");
            builder.Append(file.Executable ? "true" : "false");
            builder.Append('}');
        }
        builder.Append(']');
    }
}
