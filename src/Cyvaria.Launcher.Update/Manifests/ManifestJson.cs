/*
 * Turns an envelope JSON string into a SignedManifest plus its raw signature text, checking only
 * shape and syntax, not trust, and writes envelopes back through ManifestCanonicalizer.
 * ParseEnvelope applies cheap text checks, parses with strict JsonDocument options, then walks the
 * tree through TryReadObject, RejectUnknown and the ReadRequired/ReadOptional helpers. Each helper
 * appends to one shared issue list and returns a placeholder on failure, so one pass can report
 * several problems. Callers see either a success holding the manifest and signature or a failure
 * holding the collected issues.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Cyvaria.Launcher.Update.Manifests;

/// <summary>
/// Parses and serializes release manifests without applying trust or staging rules.
/// </summary>
public static class ManifestJson
{
    /// <summary>
    /// Matches only plain decimal integers without sign, fraction, exponent or leading zero, so
    /// "-1", "1.0", "1e3" and "01" are all rejected even though JSON allows them.
    /// </summary>
    private static readonly Regex IntegerPattern = new("^(0|[1-9][0-9]*)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Allow-lists for RejectUnknown; any property name not listed for its level is reported as an
    /// issue.
    /// </summary>
    private static readonly string[] RootProperties = ["manifest", "signature"];
    /// <summary>
    /// Names are compared ordinally, so "SchemaVersion" is treated as unknown rather than as
    /// "schemaVersion".
    /// </summary>
    private static readonly string[] ManifestProperties =
    [
        "schemaVersion", "product", "component", "releaseId", "channel", "version", "issuedAt", "expiresAt",
        "minimumLauncherVersion", "keyId", "signatureAlgorithm", "policy", "files"
    ];
    private static readonly string[] PolicyProperties = ["allowDowngrade", "minimumVersion"];
    private static readonly string[] FileProperties = ["path", "size", "sha256", "executable"];

    /// <summary>
    /// The envelope nests only a few levels (root, manifest, files array, file entry), so a depth
    /// limit of 16 leaves headroom while deeper input fails to parse and is reported as invalid
    /// JSON.
    /// </summary>
    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 16
    };

    /// <summary>Parses an envelope and returns the exact signature text that must be verified.</summary>
    public static ManifestParseResult ParseEnvelope(string json)
    {
        // Every check below appends here; an early return hands back everything recorded so far.
        List<ManifestIssue> issues = [];
        if (string.IsNullOrWhiteSpace(json))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.StructureInvalid, "The manifest document is empty."));
            return ManifestParseResult.Failure(issues);
        }

        // The comparison is on the first UTF-16 character, so this catches a BOM that was decoded
        // into the string, not one in the raw bytes.
        if (json[0] == '\uFEFF')
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.StructureInvalid, "The manifest document must not start with a byte-order mark."));
            return ManifestParseResult.Failure(issues);
        }

        // The limit is on the UTF-8 byte count, not on characters, so a non-ASCII character counts
        // as two to four bytes.
        if (Encoding.UTF8.GetByteCount(json) > ManifestLimits.MaxManifestBytes)
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.ManifestTooLarge, $"The manifest exceeds the {ManifestLimits.MaxManifestBytes}-byte limit."));
            return ManifestParseResult.Failure(issues);
        }

        JsonDocument document;
        try
        {
            // Comments, trailing commas and nesting beyond MaxDepth all raise JsonException here
            // and end up as StructureInvalid issues.
            document = JsonDocument.Parse(json, DocumentOptions);
        }
        catch (JsonException exception)
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.StructureInvalid, "The manifest is not valid JSON: " + exception.Message));
            return ManifestParseResult.Failure(issues);
        }

        // Elements stored in the dictionaries below belong to this document, so every read and
        // GetString call has to finish inside this block, before the document is disposed.
        using (document)
        {
            // A root that is not an object, or that repeats a property, ends parsing at once
            // because the dictionary would be incomplete.
            if (!TryReadObject(document.RootElement, "the manifest document", issues, out Dictionary<string, JsonElement> root))
            {
                return ManifestParseResult.Failure(issues);
            }

            // Unknown root properties are recorded but not fatal yet, so missing-property issues
            // can be reported in the same pass.
            RejectUnknown(root, RootProperties, "the manifest document", issues);
            if (!root.TryGetValue("manifest", out JsonElement manifestElement))
            {
                issues.Add(new ManifestIssue(ManifestIssueCode.StructureInvalid, "The manifest document is missing the 'manifest' property."));
            }

            if (!root.TryGetValue("signature", out JsonElement signatureElement))
            {
                issues.Add(new ManifestIssue(ManifestIssueCode.StructureInvalid, "The manifest document is missing the 'signature' property."));
            }

            // Stops before the lookups below, which would otherwise run on default JsonElement
            // values.
            if (issues.Count > 0)
            {
                return ManifestParseResult.Failure(issues);
            }

            // A JSON null signature is accepted and passed through as a null signature; any other
            // non-string kind is an error.
            string? signature = null;
            if (signatureElement.ValueKind == JsonValueKind.String)
            {
                signature = signatureElement.GetString();
                // The length bound runs before decoding so oversized text is never decoded; a
                // 64-byte value encodes to 88 Base64 characters ending in "==".
                if (signature is not null && signature.Length <= ManifestLimits.MaxSignatureBase64Length
                    && TryDecodeStrictBase64(signature, out byte[] decoded) && decoded.Length == 64)
                {
                    // Structurally valid.
                }
                else
                {
                    issues.Add(new ManifestIssue(ManifestIssueCode.SignatureMalformed, "The manifest signature must be 64 bytes encoded as canonical Base64."));
                }
            }
            else if (signatureElement.ValueKind != JsonValueKind.Null)
            {
                issues.Add(new ManifestIssue(ManifestIssueCode.StructureInvalid, "The 'signature' property must be a string or null."));
            }

            // Signature issues do not stop this step, so a bad signature and a bad manifest shape
            // are reported together.
            if (!TryReadObject(manifestElement, "manifest", issues, out Dictionary<string, JsonElement> manifest))
            {
                return ManifestParseResult.Failure(issues);
            }

            RejectUnknown(manifest, ManifestProperties, "manifest", issues);
            // Catches unknown manifest properties and any signature issue before field reading
            // starts.
            if (issues.Count > 0)
            {
                return ManifestParseResult.Failure(issues);
            }

            // ReadManifest returns null whenever it adds an issue, but issues are checked too so a
            // caller never gets a manifest alongside recorded problems.
            SignedManifest? value = ReadManifest(manifest, issues);
            if (value is null || issues.Count > 0)
            {
                return ManifestParseResult.Failure(issues);
            }

            // The signature is returned as the exact text from the document, not re-encoded from
            // its decoded bytes.
            return ManifestParseResult.Success(value, signature);
        }
    }

    /// <summary>Serializes an envelope holding the manifest and the given signature.</summary>
    public static string SerializeEnvelope(SignedManifest manifest, string signatureBase64) =>
        ManifestCanonicalizer.WriteEnvelope(manifest, signatureBase64);

    /// <summary>
    /// Reads every field before checking for issues, so one bad document yields one issue per
    /// faulty field rather than only the first.
    /// </summary>
    private static SignedManifest? ReadManifest(IReadOnlyDictionary<string, JsonElement> properties, List<ManifestIssue> issues)
    {
        long schemaVersion = ReadRequiredInteger(properties, "schemaVersion", "manifest", issues);
        string? product = ReadRequiredString(properties, "product", "manifest", issues);
        string? component = ReadOptionalString(properties, "component", "manifest", issues);
        string? releaseId = ReadRequiredString(properties, "releaseId", "manifest", issues);
        string? channel = ReadRequiredString(properties, "channel", "manifest", issues);
        string? version = ReadRequiredString(properties, "version", "manifest", issues);
        DateTimeOffset issuedAt = ReadRequiredTimestamp(properties, "issuedAt", "manifest", issues);
        DateTimeOffset expiresAt = ReadRequiredTimestamp(properties, "expiresAt", "manifest", issues);
        string? minimumLauncher = ReadRequiredString(properties, "minimumLauncherVersion", "manifest", issues);
        string? keyId = ReadRequiredString(properties, "keyId", "manifest", issues);
        string? algorithm = ReadRequiredString(properties, "signatureAlgorithm", "manifest", issues);
        ManifestUpdatePolicy policy = ReadPolicy(properties, issues);
        IReadOnlyList<SignedManifestFile> files = ReadFiles(properties, issues);
        // When nothing was recorded, every required string is non-null, which makes the
        // null-forgiving operators below hold.
        if (issues.Count > 0)
        {
            return null;
        }

        // ReadRequiredInteger returns a long, so a value such as 3000000000 parses but is rejected
        // here instead of wrapping on the int cast.
        if (schemaVersion < int.MinValue || schemaVersion > int.MaxValue)
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.StructureInvalid, "The manifest schema version is out of range."));
            return null;
        }

        return new SignedManifest
        {
            SchemaVersion = (int)schemaVersion,
            Product = product!,
            Component = component,
            ReleaseId = releaseId!,
            Channel = channel!,
            Version = version!,
            IssuedAtUtc = issuedAt,
            ExpiresAtUtc = expiresAt,
            MinimumLauncherVersion = minimumLauncher!,
            KeyId = keyId!,
            SignatureAlgorithm = algorithm!,
            Policy = policy,
            Files = files
        };
    }

    /// <summary>
    /// On a missing or non-object policy an issue is recorded and a default policy is returned only
    /// as a placeholder; ReadManifest discards it.
    /// </summary>
    private static ManifestUpdatePolicy ReadPolicy(IReadOnlyDictionary<string, JsonElement> properties, List<ManifestIssue> issues)
    {
        if (!properties.TryGetValue("policy", out JsonElement element))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.StructureInvalid, "The manifest is missing the 'policy' property."));
            return new ManifestUpdatePolicy();
        }

        if (!TryReadObject(element, "policy", issues, out Dictionary<string, JsonElement> policy))
        {
            return new ManifestUpdatePolicy();
        }

        // Unknown policy properties are recorded but the known ones are still read, so all
        // problems appear together.
        RejectUnknown(policy, PolicyProperties, "policy", issues);
        bool allowDowngrade = ReadRequiredBoolean(policy, "allowDowngrade", "policy", issues);
        string? minimumVersion = ReadOptionalString(policy, "minimumVersion", "policy", issues);
        return new ManifestUpdatePolicy
        {
            AllowDowngrade = allowDowngrade,
            MinimumVersion = minimumVersion
        };
    }

    /// <summary>
    /// Returns whatever entries were read before the first problem; because issues is shared, a
    /// problem recorded earlier in ReadManifest also stops the loop after the first entry, and
    /// ReadManifest then discards the partial list.
    /// </summary>
    private static IReadOnlyList<SignedManifestFile> ReadFiles(IReadOnlyDictionary<string, JsonElement> properties, List<ManifestIssue> issues)
    {
        if (!properties.TryGetValue("files", out JsonElement element) || element.ValueKind != JsonValueKind.Array)
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.StructureInvalid, "The manifest 'files' property must be an array."));
            return Array.Empty<SignedManifestFile>();
        }

        List<SignedManifestFile> files = [];
        foreach (JsonElement item in element.EnumerateArray())
        {
            // The count is checked before each add, so exactly MaxFileCount entries are accepted
            // and one more triggers the issue.
            if (files.Count >= ManifestLimits.MaxFileCount)
            {
                issues.Add(new ManifestIssue(ManifestIssueCode.FileCountInvalid, $"The manifest contains more than {ManifestLimits.MaxFileCount} files."));
                return files;
            }

            if (!TryReadObject(item, "file entry", issues, out Dictionary<string, JsonElement> file))
            {
                return files;
            }

            RejectUnknown(file, FileProperties, "file entry", issues);
            string? path = ReadRequiredString(file, "path", "file entry", issues);
            long size = ReadRequiredInteger(file, "size", "file entry", issues);
            string? hash = ReadRequiredString(file, "sha256", "file entry", issues);
            bool executable = ReadOptionalBoolean(file, "executable", false, "file entry", issues);
            // Checks the shared list, so this stops on any recorded issue, including one from this
            // entry's unknown properties.
            if (issues.Count > 0)
            {
                return files;
            }

            files.Add(new SignedManifestFile { Path = path!, SizeBytes = size, Sha256 = hash!, Executable = executable });
        }

        return files;
    }

    /// <summary>
    /// Copies an object's properties into an ordinal dictionary; on false the out dictionary is
    /// empty or partial and must not be used.
    /// </summary>
    private static bool TryReadObject(
        JsonElement element,
        string context,
        List<ManifestIssue> issues,
        out Dictionary<string, JsonElement> properties)
    {
        // Ordinal comparison means "path" and "Path" both fit; the second is then caught by
        // RejectUnknown rather than as a duplicate.
        properties = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (element.ValueKind != JsonValueKind.Object)
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.StructureInvalid, Capitalize(context) + " must be a JSON object."));
            return false;
        }

        foreach (JsonProperty property in element.EnumerateObject())
        {
            // JsonDocument keeps repeated property names, so duplicates are caught here; the first
            // one found ends the read.
            if (!properties.TryAdd(property.Name, property.Value))
            {
                issues.Add(new ManifestIssue(ManifestIssueCode.StructureInvalid, Capitalize(context) + " contains the duplicate property '" + property.Name + "'."));
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Records one issue per unknown name and never stops the caller; the allow-lists are short
    /// enough for a linear Contains.
    /// </summary>
    private static void RejectUnknown(
        IReadOnlyDictionary<string, JsonElement> properties,
        IReadOnlyList<string> allowed,
        string context,
        List<ManifestIssue> issues)
    {
        foreach (string name in properties.Keys)
        {
            if (!allowed.Contains(name, StringComparer.Ordinal))
            {
                issues.Add(new ManifestIssue(ManifestIssueCode.StructureInvalid, Capitalize(context) + " contains the unknown property '" + name + "'."));
            }
        }
    }

    /// <summary>
    /// A missing property gets its own message; a present one goes through ReadString's type and
    /// character checks.
    /// </summary>
    private static string? ReadRequiredString(IReadOnlyDictionary<string, JsonElement> properties, string name, string context, List<ManifestIssue> issues)
    {
        if (!properties.TryGetValue(name, out JsonElement element))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.StructureInvalid, Capitalize(context) + " is missing the '" + name + "' property."));
            return null;
        }

        return ReadString(element, name, context, issues, allowEmpty: false);
    }

    /// <summary>
    /// An absent property gives null with no issue, but a present one must still be a non-empty,
    /// clean string.
    /// </summary>
    private static string? ReadOptionalString(IReadOnlyDictionary<string, JsonElement> properties, string name, string context, List<ManifestIssue> issues)
    {
        if (!properties.TryGetValue(name, out JsonElement element))
        {
            return null;
        }

        return ReadString(element, name, context, issues, allowEmpty: false);
    }

    /// <summary>
    /// Returns null after recording an issue for a non-string, an empty value when allowEmpty is
    /// false, or a value failing IsCleanString.
    /// </summary>
    private static string? ReadString(JsonElement element, string name, string context, List<ManifestIssue> issues, bool allowEmpty)
    {
        if (element.ValueKind != JsonValueKind.String)
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.StructureInvalid, $"The '{name}' property of {context} must be a string."));
            return null;
        }

        string? value = element.GetString();
        if (value is null || (!allowEmpty && value.Length == 0) || !IsCleanString(value))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.StructureInvalid, $"The '{name}' property of {context} is empty or contains invalid characters."));
            return null;
        }

        return value;
    }

    /// <summary>
    /// Missing and non-number values share one message and return 0 as a placeholder that
    /// ReadManifest discards.
    /// </summary>
    private static long ReadRequiredInteger(IReadOnlyDictionary<string, JsonElement> properties, string name, string context, List<ManifestIssue> issues)
    {
        if (!properties.TryGetValue(name, out JsonElement element) || element.ValueKind != JsonValueKind.Number)
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.StructureInvalid, $"The '{name}' property of {context} must be an integer."));
            return 0;
        }

        string raw = element.GetRawText();
        // The raw token text is tested rather than a numeric reading, so 1.0 cannot pass as 1;
        // TryParse then rejects digit strings too large for a long.
        if (!IntegerPattern.IsMatch(raw) || !long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out long value))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.StructureInvalid, $"The '{name}' property of {context} must be a plain non-negative integer."));
            return 0;
        }

        return value;
    }

    /// <summary>
    /// Only JSON true or false is accepted; strings such as "true" and numbers are reported.
    /// </summary>
    private static bool ReadRequiredBoolean(IReadOnlyDictionary<string, JsonElement> properties, string name, string context, List<ManifestIssue> issues)
    {
        if (!properties.TryGetValue(name, out JsonElement element) || element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.StructureInvalid, $"The '{name}' property of {context} must be a boolean."));
            return false;
        }

        return element.GetBoolean();
    }

    /// <summary>
    /// Absence yields the fallback silently, while a present non-boolean records an issue and also
    /// yields the fallback.
    /// </summary>
    private static bool ReadOptionalBoolean(
        IReadOnlyDictionary<string, JsonElement> properties,
        string name,
        bool fallback,
        string context,
        List<ManifestIssue> issues)
    {
        if (!properties.TryGetValue(name, out JsonElement element))
        {
            return fallback;
        }

        if (element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.StructureInvalid, $"The '{name}' property of {context} must be a boolean."));
            return fallback;
        }

        return element.GetBoolean();
    }

    /// <summary>
    /// The value has to be a clean string first and then match the exact pattern, so fractional
    /// seconds, numeric offsets or a missing Z are all rejected.
    /// </summary>
    private static DateTimeOffset ReadRequiredTimestamp(
        IReadOnlyDictionary<string, JsonElement> properties,
        string name,
        string context,
        List<ManifestIssue> issues)
    {
        string? raw = ReadRequiredString(properties, name, context, issues);
        if (raw is null)
        {
            return default;
        }

        // AssumeUniversal with AdjustToUniversal gives the result a zero offset, so later
        // comparisons with UTC clock values need no conversion.
        if (!DateTimeOffset.TryParseExact(
                raw,
                "yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out DateTimeOffset value))
        {
            issues.Add(new ManifestIssue(ManifestIssueCode.StructureInvalid, $"The '{name}' property of {context} must use the UTC format yyyy-MM-ddTHH:mm:ssZ."));
            return default;
        }

        return value;
    }

    /// <summary>
    /// Rejects C0 control characters, DEL and any UTF-16 surrogate that is not part of a
    /// high-then-low pair.
    /// </summary>
    internal static bool IsCleanString(string value)
    {
        for (int index = 0; index < value.Length; index++)
        {
            char character = value[index];
            // The space character is the lowest code allowed, so tab, CR and LF are rejected as
            // well.
            if (character < ' ' || character == '\u007f')
            {
                return false;
            }

            // A high surrogate must be followed directly by a low one; the pair is then skipped as
            // a unit.
            if (char.IsHighSurrogate(character))
            {
                if (index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1]))
                {
                    return false;
                }

                index++;
            }
            else if (char.IsLowSurrogate(character))
            {
                // A low surrogate reached here had no high surrogate before it.
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Accepts only the standard Base64 alphabet with padding limited to the final characters;
    /// whitespace and URL-safe characters are rejected, though Convert.FromBase64String alone would
    /// skip whitespace.
    /// </summary>
    internal static bool TryDecodeStrictBase64(string value, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        // Padded Base64 always comes in 4-character groups, so any other length is rejected before
        // decoding.
        if (value.Length == 0 || value.Length % 4 != 0)
        {
            return false;
        }

        // For example "QUI=" gives padding 1 and "QQ==" gives 2; a third '=' falls into the
        // alphabet loop and fails there.
        int padding = value.EndsWith("==", StringComparison.Ordinal) ? 2 : value.EndsWith('=') ? 1 : 0;
        for (int index = 0; index < value.Length - padding; index++)
        {
            char c = value[index];
            bool allowed = c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '+' or '/';
            if (!allowed)
            {
                return false;
            }
        }

        // Confirms the trailing padding slots counted above hold only '='.
        for (int index = value.Length - padding; index < value.Length; index++)
        {
            if (value[index] != '=')
            {
                return false;
            }
        }

        // The decoder still throws on inputs the character checks allow, such as a lone data
        // character before "=="; that is turned into false.
        try
        {
            bytes = Convert.FromBase64String(value);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Used to begin messages with context names such as "file entry", giving "File entry must be a
    /// JSON object."
    /// </summary>
    private static string Capitalize(string value) => value.Length == 0 ? value : char.ToUpperInvariant(value[0]) + value[1..];
}
