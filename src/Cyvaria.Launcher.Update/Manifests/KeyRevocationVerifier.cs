/*
 * Checks a signed JSON document that revokes one trusted manifest key and, when every check
 * passes, returns a reduced key ring. VerifyAndApply first rejects empty, oversized or unparsable
 * input, then reads the structure through TryReadObject, ReadStatement and the field readers,
 * checks sequence, identifiers and the time window, and only then verifies the signature. The
 * signature is checked against bytes rebuilt by WriteStatement, so the signer must have signed
 * exactly that canonical text. Each rejection comes back as a result holding one ManifestIssue;
 * only a null key ring throws.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Cyvaria.Launcher.Update.Manifests;

/// <summary>
/// A signed statement that revokes one trusted manifest key. Applying it returns a new key ring
/// without the revoked key. Like a manifest, it carries a sequence number that must exceed the
/// last accepted sequence.
/// </summary>
public sealed class KeyRevocationStatement
{
    public const int CurrentSchemaVersion = 1;
    public const string StatementType = "key-revocation";

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public long Sequence { get; init; } = 1;
    public string Type { get; init; } = StatementType;
    public string Product { get; init; } = "CYVARIA";
    public DateTimeOffset IssuedAtUtc { get; init; }
    public DateTimeOffset ExpiresAtUtc { get; init; }
    public string AuthorizedByKeyId { get; init; } = string.Empty;
    public string RevokedKeyId { get; init; } = string.Empty;
}

/// <summary>Result of verifying a signed key-revocation statement.</summary>
public sealed class KeyRevocationVerificationResult
{
    private KeyRevocationVerificationResult(
        TrustedKeyRing? keyRing,
        KeyRevocationStatement? statement,
        IReadOnlyList<ManifestIssue> issues)
    {
        KeyRing = keyRing;
        Statement = statement;
        Issues = issues;
    }

    /// <summary>
    /// Success depends only on the issue list, so Failure must be given at least one issue to
    /// report failure.
    /// </summary>
    public bool Succeeded => Issues.Count == 0;
    public TrustedKeyRing? KeyRing { get; }
    public KeyRevocationStatement? Statement { get; }
    public IReadOnlyList<ManifestIssue> Issues { get; }

    public static KeyRevocationVerificationResult Success(
        TrustedKeyRing keyRing,
        KeyRevocationStatement statement)
        => new(keyRing, statement, Array.Empty<ManifestIssue>());

    /// <summary>
    /// A failed result carries no key ring and no statement; callers should read KeyRing only when
    /// Succeeded is true.
    /// </summary>
    public static KeyRevocationVerificationResult Failure(params ManifestIssue[] issues)
        => new(null, null, issues);
}

/// <summary>Verifies signed manifest-key revocation statements.</summary>
public static class KeyRevocationVerifier
{
    private static readonly string[] RootProperties = { "statement", "signature" };
    /// <summary>
    /// Property names a statement must have, in the order WriteStatement emits them; VerifyAndApply
    /// requires exactly this set.
    /// </summary>
    private static readonly string[] StatementProperties =
    {
        "schemaVersion", "sequence", "type", "product",
        "issuedAt", "expiresAt", "authorizedByKeyId", "revokedKeyId"
    };
    /// <summary>
    /// Nesting deeper than 8 levels makes Parse throw, and VerifyAndApply then reports it as
    /// invalid JSON; comments and trailing commas are also parse errors.
    /// </summary>
    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 8
    };

    /// <summary>
    /// Verifies a complete signed revocation document. It must be authorised by a trusted key
    /// other than the revoked one; a key cannot authorise its own revocation.
    /// </summary>
    /// <param name="minimumExclusiveSequence">
    /// Signed statements at or below this sequence are treated as replay/downgrade attempts.
    /// </param>
    public static KeyRevocationVerificationResult VerifyAndApply(
        TrustedKeyRing keyRing,
        string json,
        DateTimeOffset utcNow,
        long minimumExclusiveSequence = 0)
    {
        ArgumentNullException.ThrowIfNull(keyRing);

        if (string.IsNullOrWhiteSpace(json))
            return KeyRevocationVerificationResult.Failure(
                new ManifestIssue(ManifestIssueCode.RotationInvalid, "The key revocation document is empty."));
        // The limit is measured in UTF-8 bytes, not characters, so multi-byte text reaches it
        // sooner than its string length suggests.
        if (Encoding.UTF8.GetByteCount(json) > ManifestLimits.MaxRotationDocumentBytes)
            return KeyRevocationVerificationResult.Failure(
                new ManifestIssue(ManifestIssueCode.RotationInvalid,
                    $"The key revocation document exceeds the {ManifestLimits.MaxRotationDocumentBytes}-byte limit."));

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json, DocumentOptions);
        }
        catch (JsonException)
        {
            return KeyRevocationVerificationResult.Failure(
                new ManifestIssue(ManifestIssueCode.RotationInvalid,
                    "The key revocation document is not valid JSON."));
        }

        // Elements read from the document are valid only until it is disposed, so all reading and
        // the final statement construction happen inside this block.
        using (document)
        {
            if (!TryReadObject(document.RootElement, out var root))
                return KeyRevocationVerificationResult.Failure(new ManifestIssue(
                    ManifestIssueCode.RotationInvalid, "The key revocation document must be a JSON object."));

            // Count 2 plus both lookups means no extra root keys; duplicates were already rejected
            // by TryReadObject.
            if (root.Count != 2
                || !root.TryGetValue("statement", out var statementElement)
                || !root.TryGetValue("signature", out var signatureElement))
                return KeyRevocationVerificationResult.Failure(new ManifestIssue(
                    ManifestIssueCode.RotationInvalid,
                    "The key revocation document must contain exactly 'statement' and 'signature'."));
            if (signatureElement.ValueKind != JsonValueKind.String)
                return KeyRevocationVerificationResult.Failure(new ManifestIssue(
                    ManifestIssueCode.RotationInvalid, "The revocation signature must be a string."));

            var signatureEncoded = signatureElement.GetString();
            // The decoded signature must be exactly 64 bytes; a well-formed Base64 string of any
            // other length is rejected before any key is consulted.
            if (signatureEncoded is null
                || !ManifestJson.TryDecodeStrictBase64(signatureEncoded, out var signature)
                || signature.Length != 64)
                return KeyRevocationVerificationResult.Failure(new ManifestIssue(
                    ManifestIssueCode.RotationInvalid,
                    "The revocation signature must be 64 bytes encoded as canonical Base64."));

            if (!TryReadObject(statementElement, out var statementProperties))
                return KeyRevocationVerificationResult.Failure(new ManifestIssue(
                    ManifestIssueCode.RotationInvalid, "The revocation statement must be a JSON object."));

            // With duplicates excluded, an equal count plus every expected name present proves the
            // set is exactly the eight documented properties, neither more nor fewer.
            if (statementProperties.Count != StatementProperties.Length
                || StatementProperties.Any(name => !statementProperties.ContainsKey(name)))
                return KeyRevocationVerificationResult.Failure(new ManifestIssue(
                    ManifestIssueCode.RotationInvalid,
                    "The revocation statement must contain exactly the documented properties."));

            var statement = ReadStatement(statementProperties, out var parseError);
            if (statement is null)
                return KeyRevocationVerificationResult.Failure(new ManifestIssue(
                    ManifestIssueCode.RotationInvalid, parseError ?? "The revocation statement is malformed."));
            if (statement.SchemaVersion != KeyRevocationStatement.CurrentSchemaVersion)
                return KeyRevocationVerificationResult.Failure(new ManifestIssue(
                    ManifestIssueCode.RotationInvalid, "Unsupported key revocation schema version."));
            // Replay is checked before the signature, so an old but validly signed statement is
            // reported as ReplayDetected; with the default of 0, any sequence from 1 passes.
            if (statement.Sequence <= minimumExclusiveSequence)
                return KeyRevocationVerificationResult.Failure(new ManifestIssue(
                    ManifestIssueCode.ReplayDetected,
                    "The key revocation sequence was already applied or is older than the trusted sequence."));
            if (!string.Equals(statement.Type, KeyRevocationStatement.StatementType, StringComparison.Ordinal))
                return KeyRevocationVerificationResult.Failure(new ManifestIssue(
                    ManifestIssueCode.RotationInvalid, "The key revocation statement type is invalid."));
            if (!string.Equals(statement.Product, "CYVARIA", StringComparison.Ordinal))
                return KeyRevocationVerificationResult.Failure(new ManifestIssue(
                    ManifestIssueCode.RotationInvalid, "The key revocation statement product is invalid."));
            if (!TrustedManifestKey.IsValidKeyId(statement.AuthorizedByKeyId)
                || !TrustedManifestKey.IsValidKeyId(statement.RevokedKeyId))
                return KeyRevocationVerificationResult.Failure(new ManifestIssue(
                    ManifestIssueCode.RotationInvalid, "The key revocation identifiers are malformed."));
            // The self-revocation check runs before the key ring lookup, so it is reported even
            // when the key is trusted.
            if (string.Equals(statement.AuthorizedByKeyId, statement.RevokedKeyId, StringComparison.Ordinal))
                return KeyRevocationVerificationResult.Failure(new ManifestIssue(
                    ManifestIssueCode.RotationUnauthorized,
                    "A key cannot authorise its own revocation."));

            var windowIssue = ValidateTimeWindow(statement, utcNow);
            if (windowIssue is not null)
                return KeyRevocationVerificationResult.Failure(windowIssue);

            // The authorising key must be in the ring as supplied; the revoked key itself is still
            // present at this point but cannot be the authoriser after the previous check.
            if (!keyRing.TryGet(statement.AuthorizedByKeyId, out var authorizer))
                return KeyRevocationVerificationResult.Failure(new ManifestIssue(
                    ManifestIssueCode.RotationUnauthorized,
                    "The revocation statement was not signed by a trusted key."));

            // The signature covers the canonical text rebuilt from the parsed values, so
            // whitespace or property order in the received JSON does not affect verification.
            var canonical = Encoding.UTF8.GetBytes(WriteStatement(statement));
            if (!authorizer.Verify(canonical, signature))
                return KeyRevocationVerificationResult.Failure(new ManifestIssue(
                    ManifestIssueCode.RotationUnauthorized, "The revocation signature is invalid."));

            // Removal is applied to the value returned by Clone rather than to keyRing, and that
            // value is what a successful result returns.
            var remaining = keyRing.Clone();
            remaining.Remove(statement.RevokedKeyId);
            // A revocation that would empty the ring is refused, so at least one trusted key
            // always remains after a successful call.
            if (remaining.Count == 0)
                return KeyRevocationVerificationResult.Failure(new ManifestIssue(
                    ManifestIssueCode.RotationUnauthorized,
                    "The revocation would leave no trusted manifest keys."));

            return KeyRevocationVerificationResult.Success(remaining, statement);
        }
    }

    /// <summary>Serialises a revocation statement with CYVARIA canonical JSON escaping.</summary>
    public static string WriteStatement(KeyRevocationStatement statement)
    {
        ArgumentNullException.ThrowIfNull(statement);
        var builder = new StringBuilder(512);
        // Fields are written in a fixed order with invariant-culture numbers and no whitespace;
        // changing the order or formatting changes the signed bytes and invalidates existing
        // signatures.
        builder.Append("{\"schemaVersion\":");
        builder.Append(statement.SchemaVersion.ToString(CultureInfo.InvariantCulture));
        builder.Append(",\"sequence\":");
        builder.Append(statement.Sequence.ToString(CultureInfo.InvariantCulture));
        builder.Append(",\"type\":"); ManifestCanonicalizer.AppendString(builder, statement.Type);
        builder.Append(",\"product\":"); ManifestCanonicalizer.AppendString(builder, statement.Product);
        builder.Append(",\"issuedAt\":"); ManifestCanonicalizer.AppendString(builder, ManifestCanonicalizer.FormatTimestamp(statement.IssuedAtUtc));
        builder.Append(",\"expiresAt\":"); ManifestCanonicalizer.AppendString(builder, ManifestCanonicalizer.FormatTimestamp(statement.ExpiresAtUtc));
        builder.Append(",\"authorizedByKeyId\":"); ManifestCanonicalizer.AppendString(builder, statement.AuthorizedByKeyId);
        builder.Append(",\"revokedKeyId\":"); ManifestCanonicalizer.AppendString(builder, statement.RevokedKeyId);
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>Serialises a complete revocation document.</summary>
    public static string WriteDocument(KeyRevocationStatement statement, string signatureBase64)
    {
        // A null statement is caught by WriteStatement; the signature text is written as given,
        // without checking that it is Base64.
        ArgumentNullException.ThrowIfNull(signatureBase64);
        var builder = new StringBuilder(1024);
        builder.Append("{\"statement\":");
        builder.Append(WriteStatement(statement));
        builder.Append(",\"signature\":"); ManifestCanonicalizer.AppendString(builder, signatureBase64);
        builder.Append('}');
        return builder.ToString();
    }

    private static ManifestIssue? ValidateTimeWindow(
        KeyRevocationStatement statement,
        DateTimeOffset utcNow)
    {
        // Parsing "0001-01-01T00:00:00Z" yields the default value, which is treated here as a
        // missing timestamp.
        if (statement.IssuedAtUtc == default || statement.ExpiresAtUtc == default)
            return new ManifestIssue(ManifestIssueCode.RotationInvalid,
                "The revocation statement must declare issue and expiry timestamps.");
        if (statement.ExpiresAtUtc <= statement.IssuedAtUtc)
            return new ManifestIssue(ManifestIssueCode.RotationInvalid,
                "The revocation expiry must be later than its issue timestamp.");
        // A lifetime exactly equal to the limit passes; for example, if the limit were 30 days,
        // issued 1 March 00:00 and expiring 31 March 00:00 would be accepted, while one second
        // later would not.
        if (statement.ExpiresAtUtc - statement.IssuedAtUtc > TimeSpan.FromDays(ManifestLimits.MaxRotationLifetimeDays))
            return new ManifestIssue(ManifestIssueCode.RotationInvalid,
                $"The revocation validity period exceeds {ManifestLimits.MaxRotationLifetimeDays} days.");
        // Skew applies only to the issue time: with a 5-minute allowance and now at 12:00:00Z,
        // issuedAt 12:05:00Z passes and 12:05:01Z fails. Expiry gets no allowance, so expiresAt
        // equal to now already counts as expired.
        var futureSkew = TimeSpan.FromMinutes(ManifestLimits.AllowedClockSkewMinutes);
        if (statement.IssuedAtUtc > utcNow + futureSkew)
            return new ManifestIssue(ManifestIssueCode.RotationInvalid,
                "The revocation issue timestamp is in the future.");
        if (statement.ExpiresAtUtc <= utcNow)
            return new ManifestIssue(ManifestIssueCode.RotationExpired,
                "The key revocation statement has expired.");
        return null;
    }

    private static KeyRevocationStatement? ReadStatement(
        IReadOnlyDictionary<string, JsonElement> properties,
        out string? error)
    {
        // error reports the first failing field; each reader resets it, so it is checked after
        // every call before the next one.
        error = null;
        // The range test guards the later cast of the long value to int.
        if (!TryReadInteger(properties["schemaVersion"], out var schema)
            || schema is < int.MinValue or > int.MaxValue)
        {
            error = "The revocation schema version must be an integer.";
            return null;
        }
        // Zero is rejected, so the smallest accepted sequence is 1.
        if (!TryReadInteger(properties["sequence"], out var sequence) || sequence < 1)
        {
            error = "The revocation sequence must be a positive integer.";
            return null;
        }

        var type = ReadString(properties["type"], out error);
        if (error is not null) return null;
        var product = ReadString(properties["product"], out error);
        if (error is not null) return null;
        var issuedAt = ReadTimestamp(properties["issuedAt"], out error);
        if (error is not null) return null;
        var expiresAt = ReadTimestamp(properties["expiresAt"], out error);
        if (error is not null) return null;
        var authorizedBy = ReadString(properties["authorizedByKeyId"], out error);
        if (error is not null) return null;
        var revoked = ReadString(properties["revokedKeyId"], out error);
        if (error is not null) return null;

        // Besides setting error, the readers signal failure by returning null, so these values are
        // checked before being stored in non-nullable properties.
        if (type is null || product is null || authorizedBy is null || revoked is null)
        {
            error = "The revocation statement is incomplete.";
            return null;
        }

        return new KeyRevocationStatement
        {
            SchemaVersion = (int)schema,
            Sequence = sequence,
            Type = type,
            Product = product,
            IssuedAtUtc = issuedAt,
            ExpiresAtUtc = expiresAt,
            AuthorizedByKeyId = authorizedBy,
            RevokedKeyId = revoked
        };
    }

    /// <summary>
    /// Rejects non-string values, the empty string, and any text ManifestJson.IsCleanString
    /// refuses.
    /// </summary>
    private static string? ReadString(JsonElement element, out string? error)
    {
        error = null;
        if (element.ValueKind != JsonValueKind.String)
        {
            error = "A revocation string property has the wrong type.";
            return null;
        }
        var value = element.GetString();
        if (string.IsNullOrEmpty(value) || !ManifestJson.IsCleanString(value))
        {
            error = "A revocation string property is empty or contains invalid characters.";
            return null;
        }
        return value;
    }

    private static bool TryReadInteger(JsonElement element, out long value)
    {
        value = 0;
        if (element.ValueKind != JsonValueKind.Number)
            return false;
        // The raw token must be digits only, so a minus sign, decimal point or exponent is
        // rejected; 1 passes while 1.0 and 1e0 do not. Values above long.MaxValue make TryParse
        // fail.
        var raw = element.GetRawText();
        return raw.Length > 0 && raw.All(character => character is >= '0' and <= '9')
            && long.TryParse(
                raw,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out value);
    }

    private static DateTimeOffset ReadTimestamp(JsonElement element, out string? error)
    {
        error = null;
        // The non-string check comes first because GetString throws for other value kinds. The
        // exact format allows no fractional seconds and no offset other than the literal Z, and
        // the styles give a result with offset zero.
        if (element.ValueKind != JsonValueKind.String
            || !DateTimeOffset.TryParseExact(
                element.GetString(),
                "yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var value))
        {
            error = "A revocation timestamp must use the UTC format yyyy-MM-ddTHH:mm:ssZ.";
            return default;
        }
        return value;
    }

    private static bool TryReadObject(
        JsonElement element,
        out Dictionary<string, JsonElement> properties)
    {
        // The dictionary is created before the kind check, so callers always receive a non-null
        // value even on failure.
        properties = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (element.ValueKind != JsonValueKind.Object)
            return false;
        // TryAdd fails on a repeated name, so an object with duplicate properties is rejected
        // instead of letting one value overwrite the other; names are compared ordinally, so
        // "Statement" and "statement" are different.
        foreach (var property in element.EnumerateObject())
            if (!properties.TryAdd(property.Name, property.Value))
                return false;
        return true;
    }
}
