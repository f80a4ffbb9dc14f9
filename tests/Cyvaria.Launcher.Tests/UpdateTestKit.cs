/*
 * Shared infrastructure for the update tests. TestSigner holds a fresh P-256 key, exposes it as a
 * trust anchor, and signs manifests built by TestManifests, which holds the shared current time
 * and hashes file bodies. FakeUpdateServer is an HttpMessageHandler that answers by exact request
 * path from routes the tests register, logging each path. DroppedConnectionStream imitates a
 * connection reset after a few bytes, and MemoryTrustStateStore keeps trust state in a property. A
 * typical test signs an envelope, publishes it with its files, and points the real transports at
 * the fake server.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cyvaria.Launcher.Update;
using Cyvaria.Launcher.Update.Manifests;

namespace Cyvaria.Launcher.Tests;

/// <summary>An ECDSA P-256 signing key made for one test, with the root anchor that trusts it.</summary>
public sealed class TestSigner : IDisposable
{
    public TestSigner(string keyId = "test-root")
    {
        KeyId = keyId;
        // Each instance gets its own key, so a signature from one signer fails under another
        // signer's anchor.
        Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    }

    public string KeyId { get; }
    public ECDsa Key { get; }
    /// <summary>
    /// SubjectPublicKeyInfo DER, the same bytes carried by PublicKeyBase64 and the anchor.
    /// </summary>
    public byte[] PublicKey => Key.ExportSubjectPublicKeyInfo();
    public string PublicKeyBase64 => Convert.ToBase64String(PublicKey);

    /// <summary>
    /// A one-key anchor of the form {"keys":[{...}]}; KeyRingWithSpare depends on this exact shape.
    /// </summary>
    public string AnchorJson => JsonSerializer.Serialize(new
    {
        keys = new[] { new { keyId = KeyId, algorithm = ManifestAlgorithms.EcdsaP256Sha256, publicKey = PublicKeyBase64 } }
    });

    public RootTrustAnchor Anchor => RootTrustAnchor.FromJson(AnchorJson);

    /// <summary>
    /// Hashes with SHA-256 and encodes r and s as two fixed 32-byte halves, 64 bytes in all, rather
    /// than DER.
    /// </summary>
    public string Sign(byte[] data) =>
        Convert.ToBase64String(Key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    public string Sign(string text) => Sign(Encoding.UTF8.GetBytes(text));

    /// <summary>A signed manifest envelope over the given files.</summary>
    public string Envelope(
        string version,
        IReadOnlyDictionary<string, byte[]> files,
        DateTimeOffset issuedAt,
        string channel = ManifestChannels.Production,
        string component = ManifestComponents.Client)
    {
        SignedManifest manifest = TestManifests.Create(KeyId, version, files, issuedAt, channel, component);
        // The signature covers the canonical payload bytes, and the envelope pairs that payload
        // with the signature.
        return ManifestCanonicalizer.WriteEnvelope(manifest, Sign(ManifestCanonicalizer.WritePayloadBytes(manifest)));
    }

    /// <summary>Signs a release of the given files and serves it with its files.</summary>
    public Dictionary<string, byte[]> Publish(
        FakeUpdateServer server,
        string version,
        DateTimeOffset issuedAt,
        string component,
        params (string Path, string Content)[] files)
    {
        Dictionary<string, byte[]> contents = TestManifests.Files(files);
        server.Publish(Envelope(version, contents, issuedAt, component: component), contents);
        return contents;
    }

    public void Dispose() => Key.Dispose();
}

public static class TestManifests
{
    /// <summary>
    /// Shared current time, so issue, expiry and last-known times are predictable across tests.
    /// </summary>
    public static readonly DateTimeOffset Now = new(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The manifest is issued an hour before issuedAt and expires 30 days after it, so a check at
    /// issuedAt falls inside its window; each file entry gets its byte length and hash.
    /// </summary>
    public static SignedManifest Create(
        string keyId,
        string version,
        IReadOnlyDictionary<string, byte[]> files,
        DateTimeOffset issuedAt,
        string channel = ManifestChannels.Production,
        string component = ManifestComponents.Client) =>
        new()
        {
            SchemaVersion = SignedManifest.ComponentSchemaVersion,
            Component = component,
            ReleaseId = "release-" + version,
            Channel = channel,
            Version = version,
            IssuedAtUtc = issuedAt.AddHours(-1),
            ExpiresAtUtc = issuedAt.AddDays(30),
            MinimumLauncherVersion = "0.0.0",
            KeyId = keyId,
            Files = files
                .Select(pair => new SignedManifestFile { Path = pair.Key, SizeBytes = pair.Value.Length, Sha256 = Sha256(pair.Value) })
                .ToArray()
        };

    /// <summary>
    /// Lower-case hex SHA-256, always 64 characters.
    /// </summary>
    public static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Bodies are the UTF-8 bytes of the given text; a repeated path makes ToDictionary throw.
    /// </summary>
    public static Dictionary<string, byte[]> Files(params (string Path, string Content)[] files) =>
        files.ToDictionary(file => file.Path, file => Encoding.UTF8.GetBytes(file.Content));
}

/// <summary>An in-memory update server behind the real HTTP transports.</summary>
public sealed class FakeUpdateServer : HttpMessageHandler
{
    public const string Host = "updates.cyvaria.test";
    public static readonly Uri BaseUri = new($"https://{Host}/client/");
    public static readonly Uri ManifestUri = new(BaseUri, "manifest.json");

    /// <summary>
    /// Ordinal keys, so paths must match exactly, including case.
    /// </summary>
    private readonly Dictionary<string, Func<HttpRequestMessage, HttpResponseMessage>> _routes = new(StringComparer.Ordinal);

    public List<string> Requests { get; } = [];

    /// <summary>Called before each response; a test uses it to cancel or fail mid-way.</summary>
    public Action<HttpRequestMessage>? OnRequest { get; set; }

    /// <summary>
    /// Serving the same path again replaces the earlier route, which is how tests override one file
    /// after Publish.
    /// </summary>
    public void Serve(string path, Func<HttpRequestMessage, HttpResponseMessage> respond) => _routes[path] = respond;

    public void Serve(string path, string text) => Serve(path, Encoding.UTF8.GetBytes(text));

    public void Serve(string path, byte[] body) =>
        Serve(path, _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });

    /// <summary>Serves the envelope at manifest.json and each file by path and by content hash.</summary>
    public void Publish(string envelope, IReadOnlyDictionary<string, byte[]> files)
    {
        Serve("/client/manifest.json", envelope);
        foreach ((string path, byte[] body) in files)
        {
            string sha = TestManifests.Sha256(body);
            Serve("/client/" + path, body);
            // The blob route is blobs/<first two hex digits>/<full hash>.
            Serve($"/client/blobs/{sha[..2]}/{sha}", body);
        }
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Checked both before and after OnRequest, so a hook that cancels the token makes this
        // request throw instead of answering.
        cancellationToken.ThrowIfCancellationRequested();
        Requests.Add(request.RequestUri!.AbsolutePath);
        OnRequest?.Invoke(request);
        cancellationToken.ThrowIfCancellationRequested();
        // Unregistered paths get 404; the response is built synchronously and returned as a
        // completed task.
        return Task.FromResult(_routes.TryGetValue(request.RequestUri.AbsolutePath, out var respond)
            ? respond(request)
            : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}

/// <summary>A response body that breaks off after its first bytes, as a connection reset by the server does.</summary>
public sealed class DroppedConnectionStream(byte[] head) : MemoryStream(head)
{
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        int read = await base.ReadAsync(buffer, cancellationToken);
        // Returns the head bytes normally, then throws where the stream would have ended, so a
        // reader never sees a clean end of body.
        return read > 0 ? read : throw new IOException("Connection reset by peer.", new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.ConnectionReset));
    }
}

/// <summary>A trust state store held in memory.</summary>
public sealed class MemoryTrustStateStore : ITrustStateStore
{
    /// <summary>
    /// Null means no saved state; Save replaces the whole value.
    /// </summary>
    public TrustState? State { get; set; }
    public TrustState? Load() => State;
    public void Save(TrustState state) => State = state;
}
