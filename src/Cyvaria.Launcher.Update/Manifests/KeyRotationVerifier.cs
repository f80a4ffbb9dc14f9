/*
 * Checks a JSON key rotation document and, if every check passes, returns a copy of the trusted
 * key ring with one new key added. VerifyAndApply runs its checks in a fixed order: size and JSON
 * syntax, exact property shape, field parsing through ReadStatement, schema, sequence, type,
 * product, identifiers, algorithm, time window, and finally the signature from a pinned key. The
 * signature is checked over WriteStatement's canonical text of the parsed fields, not over the
 * received bytes. WriteStatement must therefore stay byte-identical to whatever signers produce.
 * The first failing check returns a single issue, so issues are never accumulated.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cyvaria.Launcher.Core.Errors;

namespace Cyvaria.Launcher.Update.Manifests;

/// <summary>
/// Verifies a root-signed transition from one pinned key to exactly one
/// replacement key.
/// It returns a new ring, never mutating the trusted input.
/// </summary>
public static class KeyRotationVerifier
{
    private static readonly string[] RootProperties = ["statement", "signature"];
    private static readonly string[] StatementProperties =
    [
        "schemaVersion", "sequence", "type", "product", "issuedAt", "expiresAt",
        "authorizedByKeyId", "newKeyId", "newAlgorithm", "newPublicKey",
    ];
    /// <summary>
    /// Trailing commas, comments and nesting deeper than 8 levels make JsonDocument.Parse throw
    /// JsonException, which is reported as invalid JSON.
    /// </summary>
    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 8,
    };

    /// <summary>
    /// minimumExclusiveSequence is the last accepted sequence: only statements with a strictly
    /// greater Sequence pass. On success, passing the returned statement's Sequence here on a later
    /// call makes the same document fail with ReplayDetected.
    /// </summary>
    public static KeyRotationVerificationResult VerifyAndApply(
        TrustedKeyRing keyRing,
        string json,
        DateTimeOffset utcNow,
        long minimumExclusiveSequence = 0)
    {
        ArgumentNullException.ThrowIfNull(keyRing);
        if (string.IsNullOrWhiteSpace(json))
            return KeyRotationVerificationResult.Failure([new ManifestIssue(ManifestIssueCode.RotationInvalid, "The key rotation document is empty.")]);
        // The size is measured as UTF-8 bytes, not as UTF-16 characters, before any parsing work
        // is done.
        if (Encoding.UTF8.GetByteCount(json) > ManifestLimits.MaxRotationDocumentBytes)
            return KeyRotationVerificationResult.Failure([new ManifestIssue(ManifestIssueCode.RotationInvalid, $"The key rotation document exceeds the {ManifestLimits.MaxRotationDocumentBytes}-byte limit.")]);

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json, DocumentOptions);
        }
        catch (JsonException)
        {
            return KeyRotationVerificationResult.Failure([new ManifestIssue(ManifestIssueCode.RotationInvalid, "The key rotation document is not valid JSON.")]);
        }

        // Disposes the pooled document on every return path below, including the failure returns.
        using (document)
        {
            if (!TryReadObject(document.RootElement, out var rootProperties))
                return KeyRotationVerificationResult.Failure([new ManifestIssue(ManifestIssueCode.RotationInvalid, "The key rotation document must be a JSON object.")]);
            // Duplicate names were already rejected by TryReadObject, so a count of exactly two
            // plus both lookups means no extra or repeated properties.
            if (rootProperties.Count != 2 ||
                !rootProperties.TryGetValue("statement", out var statementElement) ||
                !rootProperties.TryGetValue("signature", out var signatureElement))
            {
                return KeyRotationVerificationResult.Failure([new ManifestIssue(ManifestIssueCode.RotationInvalid, "The key rotation document must contain exactly 'statement' and 'signature'.")]);
            }
            if (signatureElement.ValueKind != JsonValueKind.String)
                return KeyRotationVerificationResult.Failure([new ManifestIssue(ManifestIssueCode.RotationInvalid, "The rotation signature must be a string.")]);
            var signatureBase64 = signatureElement.GetString();
            // The length check rejects a decodable signature of any other size before it ever
            // reaches Verify.
            if (signatureBase64 is null ||
                !ManifestJson.TryDecodeStrictBase64(signatureBase64, out var signatureBytes) ||
                signatureBytes.Length != 64)
            {
                return KeyRotationVerificationResult.Failure([new ManifestIssue(ManifestIssueCode.RotationInvalid, "The rotation signature must be 64 bytes encoded as canonical Base64.")]);
            }

            if (!TryReadObject(statementElement, out var statementProperties))
                return KeyRotationVerificationResult.Failure([new ManifestIssue(ManifestIssueCode.RotationInvalid, "The rotation statement must be a JSON object.")]);
            // Keys are unique, so an equal count plus every required name being present proves the
            // set is exact. An eleventh unknown key makes the count 11, and a renamed key keeps
            // the count at 10 but fails Any.
            if (statementProperties.Count != StatementProperties.Length ||
                StatementProperties.Any(name => !statementProperties.ContainsKey(name)))
            {
                return KeyRotationVerificationResult.Failure([new ManifestIssue(ManifestIssueCode.RotationInvalid, "The rotation statement must contain exactly the documented properties.")]);
            }

            // ReadStatement relies on the exact-property check above, because it indexes each name
            // without checking that it exists.
            var statement = ReadStatement(statementProperties, out var readError);
            if (statement is null)
                return KeyRotationVerificationResult.Failure([new ManifestIssue(ManifestIssueCode.RotationInvalid, readError ?? "The rotation statement is malformed.")]);
            if (statement.SchemaVersion != KeyRotationStatement.CurrentSchemaVersion)
                return KeyRotationVerificationResult.Failure([new ManifestIssue(ManifestIssueCode.RotationInvalid, "Unsupported key rotation schema version.")]);
            // With minimumExclusiveSequence 5, a sequence of 5 is reported as a replay and 6
            // passes.
            if (statement.Sequence <= minimumExclusiveSequence)
            {
                return KeyRotationVerificationResult.Failure([new ManifestIssue(
                    ManifestIssueCode.ReplayDetected,
                    "The key rotation sequence was already applied or is older than the trusted sequence.")]);
            }
            if (!string.Equals(statement.Type, KeyRotationStatement.StatementType, StringComparison.Ordinal))
                return KeyRotationVerificationResult.Failure([new ManifestIssue(ManifestIssueCode.RotationInvalid, "The key rotation statement type is invalid.")]);
            if (!string.Equals(statement.Product, "CYVARIA", StringComparison.Ordinal))
                return KeyRotationVerificationResult.Failure([new ManifestIssue(ManifestIssueCode.RotationInvalid, "The key rotation statement product is invalid.")]);
            if (!TrustedManifestKey.IsValidKeyId(statement.AuthorizedByKeyId) ||
                !TrustedManifestKey.IsValidKeyId(statement.NewKeyId))
            {
                return KeyRotationVerificationResult.Failure([new ManifestIssue(ManifestIssueCode.RotationInvalid, "The key rotation identifiers are malformed.")]);
            }
            if (!ManifestAlgorithms.IsAllowed(statement.NewAlgorithm))
                return KeyRotationVerificationResult.Failure([new ManifestIssue(ManifestIssueCode.RotationInvalid, "The new key algorithm is not authorised.")]);

            var timeIssue = ValidateTimeWindow(statement, utcNow);
            if (timeIssue is not null)
                return KeyRotationVerificationResult.Failure([timeIssue]);

            // Key lookup and signature checks come after all field checks, so malformed or expired
            // statements are rejected without any cryptographic work.
            if (!keyRing.TryGet(statement.AuthorizedByKeyId, out var authorisingKey))
            {
                return KeyRotationVerificationResult.Failure([new ManifestIssue(
                    ManifestIssueCode.RotationUnauthorized,
                    "The rotation statement was not signed by a pinned key.")]);
            }

            // Re-serialising means whitespace or property order in the received statement do not
            // affect verification. Only the field values, written back in canonical form, are
            // covered by the signature.
            var statementBytes = Encoding.UTF8.GetBytes(WriteStatement(statement));
            if (!authorisingKey.Verify(statementBytes, signatureBytes))
                return KeyRotationVerificationResult.Failure([new ManifestIssue(ManifestIssueCode.RotationUnauthorized, "The rotation signature is invalid.")]);

            // The new key is decoded only after the signature proves the statement came from a
            // pinned key.
            if (!ManifestJson.TryDecodeStrictBase64(statement.NewPublicKeyBase64, out var publicKeyBytes))
            {
                return KeyRotationVerificationResult.Failure([new ManifestIssue(
                    ManifestIssueCode.RotationInvalid,
                    "The new public key is not valid Base64.")]);
            }

            TrustedManifestKey nextKey;
            try
            {
                // Any ArgumentException from the key constructor, such as key material the
                // algorithm does not accept, becomes RotationInvalid.
                nextKey = new TrustedManifestKey(statement.NewKeyId, statement.NewAlgorithm, publicKeyBytes);
            }
            catch (ArgumentException)
            {
                return KeyRotationVerificationResult.Failure([new ManifestIssue(
                    ManifestIssueCode.RotationInvalid,
                    "The new public key is not an authorised P-256 key.")]);
            }

            // The new key is added to a clone rather than to the caller's ring. Any
            // LauncherException from Add is reported as KeyDuplicate.
            var nextRing = keyRing.Clone();
            try
            {
                nextRing.Add(nextKey);
            }
            catch (LauncherException)
            {
                return KeyRotationVerificationResult.Failure([new ManifestIssue(
                    ManifestIssueCode.KeyDuplicate,
                    "The new key identifier is already pinned with different material.")]);
            }

            return KeyRotationVerificationResult.Success(nextRing, statement);
        }
    }

    /// <summary>
    /// Writes compact JSON with no whitespace, in the same property order as StatementProperties.
    /// Integers use the invariant culture, and timestamps use FormatTimestamp, which matches the
    /// exact format ReadTimestamp accepts. Because of this, a parsed statement writes back the same
    /// text that was signed.
    /// </summary>
    public static string WriteStatement(KeyRotationStatement statement)
    {
        ArgumentNullException.ThrowIfNull(statement);
        var builder = new StringBuilder(512);
        builder.Append("{\"schemaVersion\":").Append(statement.SchemaVersion.ToString(CultureInfo.InvariantCulture));
        builder.Append(",\"sequence\":").Append(statement.Sequence.ToString(CultureInfo.InvariantCulture));
        builder.Append(",\"type\":"); ManifestCanonicalizer.AppendString(builder, statement.Type);
        builder.Append(",\"product\":"); ManifestCanonicalizer.AppendString(builder, statement.Product);
        builder.Append(",\"issuedAt\":"); ManifestCanonicalizer.AppendString(builder, ManifestCanonicalizer.FormatTimestamp(statement.IssuedAtUtc));
        builder.Append(",\"expiresAt\":"); ManifestCanonicalizer.AppendString(builder, ManifestCanonicalizer.FormatTimestamp(statement.ExpiresAtUtc));
        builder.Append(",\"authorizedByKeyId\":"); ManifestCanonicalizer.AppendString(builder, statement.AuthorizedByKeyId);
        builder.Append(",\"newKeyId\":"); ManifestCanonicalizer.AppendString(builder, statement.NewKeyId);
        builder.Append(",\"newAlgorithm\":"); ManifestCanonicalizer.AppendString(builder, statement.NewAlgorithm);
        builder.Append(",\"newPublicKey\":"); ManifestCanonicalizer.AppendString(builder, statement.NewPublicKeyBase64);
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>Creates the signed transition document.</summary>
    public static string WriteDocument(KeyRotationStatement statement, string signatureBase64)
    {
        ArgumentNullException.ThrowIfNull(signatureBase64);
        var builder = new StringBuilder(1024);
        builder.Append("{\"statement\":").Append(WriteStatement(statement));
        builder.Append(",\"signature\":");
        ManifestCanonicalizer.AppendString(builder, signatureBase64);
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Returns the first failing time rule, or null. Only the issue time gets clock-skew tolerance:
    /// an issue time up to AllowedClockSkewMinutes ahead of utcNow is accepted. Expiry has no
    /// tolerance, so an ExpiresAtUtc equal to utcNow already counts as expired.
    /// </summary>
    private static ManifestIssue? ValidateTimeWindow(KeyRotationStatement statement, DateTimeOffset utcNow)
    {
        // A timestamp parsed as the minimum representable UTC instant compares equal to default
        // and is rejected here.
        if (statement.IssuedAtUtc == default || statement.ExpiresAtUtc == default)
            return new ManifestIssue(ManifestIssueCode.RotationInvalid, "The rotation statement must declare issue and expiry timestamps.");
        if (statement.ExpiresAtUtc <= statement.IssuedAtUtc)
            return new ManifestIssue(ManifestIssueCode.RotationInvalid, "The rotation expiry must be later than its issue timestamp.");
        // A lifetime of exactly MaxRotationLifetimeDays days is allowed; one second more is
        // rejected.
        if (statement.ExpiresAtUtc - statement.IssuedAtUtc > TimeSpan.FromDays(ManifestLimits.MaxRotationLifetimeDays))
            return new ManifestIssue(ManifestIssueCode.RotationInvalid, $"The rotation validity period exceeds {ManifestLimits.MaxRotationLifetimeDays} days.");
        var tolerance = TimeSpan.FromMinutes(ManifestLimits.AllowedClockSkewMinutes);
        if (statement.IssuedAtUtc > utcNow + tolerance)
            return new ManifestIssue(ManifestIssueCode.RotationInvalid, "The rotation issue timestamp is in the future.");
        if (statement.ExpiresAtUtc <= utcNow)
            return new ManifestIssue(ManifestIssueCode.RotationExpired, "The key rotation statement has expired.");
        return null;
    }

    private static KeyRotationStatement? ReadStatement(
        IReadOnlyDictionary<string, JsonElement> properties,
        out string? error)
    {
        error = null;
        // The schema version is read as a long and narrowed to int only after this range check, so
        // the cast in the initializer cannot overflow.
        if (!TryReadInteger(properties["schemaVersion"], out var schemaLong) || schemaLong is < int.MinValue or > int.MaxValue)
        { error = "The rotation schema version must be an integer."; return null; }
        // TryReadInteger already rejects negative numbers, so this check only adds the rejection
        // of zero.
        if (!TryReadInteger(properties["sequence"], out var sequence) || sequence < 1)
        { error = "The rotation sequence must be a positive integer."; return null; }
        // Each reader resets the shared error, and the first one that sets it stops parsing with
        // that message.
        var type = ReadString(properties["type"], out error); if (error is not null) return null;
        var product = ReadString(properties["product"], out error); if (error is not null) return null;
        var issuedAt = ReadTimestamp(properties["issuedAt"], out error); if (error is not null) return null;
        var expiresAt = ReadTimestamp(properties["expiresAt"], out error); if (error is not null) return null;
        var authorizedBy = ReadString(properties["authorizedByKeyId"], out error); if (error is not null) return null;
        var newKeyId = ReadString(properties["newKeyId"], out error); if (error is not null) return null;
        var newAlgorithm = ReadString(properties["newAlgorithm"], out error); if (error is not null) return null;
        var newPublicKey = ReadString(properties["newPublicKey"], out error); if (error is not null) return null;
        if (type is null || product is null || authorizedBy is null || newKeyId is null || newAlgorithm is null || newPublicKey is null)
        { error = "The rotation statement is incomplete."; return null; }
        return new KeyRotationStatement
        {
            SchemaVersion = (int)schemaLong, Sequence = sequence, Type = type, Product = product,
            IssuedAtUtc = issuedAt, ExpiresAtUtc = expiresAt, AuthorizedByKeyId = authorizedBy,
            NewKeyId = newKeyId, NewAlgorithm = newAlgorithm, NewPublicKeyBase64 = newPublicKey,
        };
    }

    /// <summary>
    /// Rejects non-string values, empty strings, and any value that ManifestJson.IsCleanString
    /// refuses. The error message does not name which property failed.
    /// </summary>
    private static string? ReadString(JsonElement element, out string? error)
    {
        error = null;
        if (element.ValueKind != JsonValueKind.String) { error = "A rotation string property has the wrong type."; return null; }
        var value = element.GetString();
        if (string.IsNullOrEmpty(value) || !ManifestJson.IsCleanString(value))
        { error = "A rotation string property is empty or contains invalid characters."; return null; }
        return value;
    }

    /// <summary>
    /// Only plain digit sequences are accepted, so -1, 1.0 and 1e3 all fail even though they are
    /// valid JSON numbers. Digits that overflow, such as 9223372036854775808, fail in long.TryParse
    /// with NumberStyles.None.
    /// </summary>
    private static bool TryReadInteger(JsonElement element, out long value)
    {
        value = 0;
        if (element.ValueKind != JsonValueKind.Number) return false;
        var raw = element.GetRawText();
        return raw.Length > 0 && raw.All(static character => character is >= '0' and <= '9') &&
               long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Requires whole seconds and a literal Z, so fractional seconds or an explicit +00:00 offset
    /// are rejected. The style flags yield a UTC offset of zero. On failure it returns default
    /// together with an error.
    /// </summary>
    private static DateTimeOffset ReadTimestamp(JsonElement element, out string? error)
    {
        error = null;
        if (element.ValueKind != JsonValueKind.String ||
            !DateTimeOffset.TryParseExact(element.GetString(), "yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var timestamp))
        {
            error = "A rotation timestamp must use the UTC format yyyy-MM-ddTHH:mm:ssZ.";
            return default;
        }
        return timestamp;
    }

    /// <summary>
    /// Names are compared ordinally and case-sensitively. A repeated name such as two statement
    /// keys returns false instead of letting the last value win. A non-object value yields an empty
    /// dictionary.
    /// </summary>
    private static bool TryReadObject(JsonElement element, out Dictionary<string, JsonElement> properties)
    {
        properties = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (element.ValueKind != JsonValueKind.Object) return false;
        foreach (var property in element.EnumerateObject())
            if (!properties.TryAdd(property.Name, property.Value)) return false;
        return true;
    }
}
