// STAND-IN for the CYVARIA release/update server (an HTTPS host publishing the release
// pipeline's signed manifest and files). It is not part of the launcher. It signs a manifest
// over a local content folder with a key kept in its state folder and serves it, with the
// files, on https://127.0.0.1 only, so the launcher's update and self-update can run locally.
//
// dotnet run --project stubs/UpdateServer -- --content <folder> --state <folder>
//     --channel <local|staging|production> --component <client|launcher> --version <semver> [--port 443]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using Cyvaria.Launcher.Update.Manifests;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

// Signs and serves a release over a local content folder on loopback HTTPS. It reuses or creates a
// P-256 signing key and a localhost certificate in the state folder, and writes the matching root
// anchor JSON there. It hashes every content file into a signed manifest that expires after 30
// days, then serves that manifest along with the files by path or by hash.
Dictionary<string, string> options = ParseArguments(args);
string contentRoot = Path.GetFullPath(options["--content"]);
string stateRoot = Path.GetFullPath(options["--state"]);
string channel = options["--channel"];
string component = options["--component"];
string version = options["--version"];
int port = int.Parse(options.GetValueOrDefault("--port", "443"), System.Globalization.CultureInfo.InvariantCulture);
if (!ManifestChannels.IsKnown(channel) || !ManifestComponents.IsKnown(component) || !ManifestVersion.TryParse(version, out _))
{
    Console.Error.WriteLine("--channel must be local, staging or production, --component client or launcher, --version a semantic version.");
    return 2;
}

Directory.CreateDirectory(stateRoot);
using ECDsa signingKey = LoadOrCreateSigningKey(Path.Combine(stateRoot, "signing-key.pem"));
byte[] publicKey = signingKey.ExportSubjectPublicKeyInfo();
string keyId = "local-" + Convert.ToHexString(SHA256.HashData(publicKey))[..12].ToLowerInvariant();
string anchorPath = Path.Combine(stateRoot, "root-anchor.json");
File.WriteAllText(anchorPath, JsonSerializer.Serialize(new
{
    keys = new[] { new { keyId, algorithm = ManifestAlgorithms.EcdsaP256Sha256, publicKey = Convert.ToBase64String(publicKey) } }
}, new JsonSerializerOptions { WriteIndented = true }));
X509Certificate2 certificate = LoadOrCreateCertificate(Path.Combine(stateRoot, "localhost.pem"), Path.Combine(stateRoot, "localhost.key.pem"));

// Every file under the content folder, by relative path and by content hash.
Dictionary<string, string> filesByPath = new(StringComparer.Ordinal);
Dictionary<string, string> filesByHash = new(StringComparer.Ordinal);
List<SignedManifestFile> manifestFiles = [];
foreach (string file in Directory.EnumerateFiles(contentRoot, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
{
    string relative = Path.GetRelativePath(contentRoot, file).Replace('\\', '/');
    string sha256;
    using (FileStream stream = File.OpenRead(file))
    {
        sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    filesByPath[relative] = file;
    filesByHash[sha256] = file;
    manifestFiles.Add(new SignedManifestFile { Path = relative, SizeBytes = new FileInfo(file).Length, Sha256 = sha256 });
}

DateTimeOffset now = DateTimeOffset.UtcNow;
SignedManifest manifest = new()
{
    SchemaVersion = SignedManifest.ComponentSchemaVersion,
    Component = component,
    ReleaseId = $"{component}-{Regex.Replace(version, "[^A-Za-z0-9._-]", "-")}-{now:yyyyMMddHHmmss}",
    Channel = channel,
    Version = version,
    IssuedAtUtc = now,
    ExpiresAtUtc = now.AddDays(30),
    MinimumLauncherVersion = "0.0.0",
    KeyId = keyId,
    Files = manifestFiles
};
byte[] signature = signingKey.SignData(
    ManifestCanonicalizer.WritePayloadBytes(manifest),
    HashAlgorithmName.SHA256,
    DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
string envelope = ManifestCanonicalizer.WriteEnvelope(manifest, Convert.ToBase64String(signature));

WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
WebApplication app = builder.Build();
app.MapGet("/manifest.json", () => Results.Text(envelope, "application/json"));
app.MapGet("/blobs/{prefix}/{sha256}", (string prefix, string sha256) =>
    filesByHash.TryGetValue(sha256, out string? file) && sha256.StartsWith(prefix, StringComparison.Ordinal)
        ? Results.File(file, "application/octet-stream", enableRangeProcessing: true)
        : Results.NotFound());
app.MapGet("/{**path}", (string path) =>
    filesByPath.TryGetValue(path, out string? file)
        ? Results.File(file, "application/octet-stream", enableRangeProcessing: true)
        : Results.NotFound());

Console.WriteLine($"Serving {manifestFiles.Count} file(s) of {component} {version} ({channel}) at https://localhost:{port}/manifest.json");
Console.WriteLine($"Root anchor: {anchorPath}");
Console.WriteLine($"TLS certificate to trust: {Path.Combine(stateRoot, "localhost.pem")}");
app.Run();
return 0;

static Dictionary<string, string> ParseArguments(string[] args)
{
    Dictionary<string, string> parsed = new(StringComparer.Ordinal);
    for (int index = 0; index + 1 < args.Length; index += 2)
    {
        parsed[args[index]] = args[index + 1];
    }

    foreach (string required in new[] { "--content", "--state", "--channel", "--component", "--version" })
    {
        if (!parsed.ContainsKey(required))
        {
            Console.Error.WriteLine("Usage: --content <folder> --state <folder> --channel <local|staging|production> --component <client|launcher> --version <semver> [--port 443]");
            Environment.Exit(2);
        }
    }

    return parsed;
}

static ECDsa LoadOrCreateSigningKey(string path)
{
    ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    if (File.Exists(path))
    {
        key.ImportFromPem(File.ReadAllText(path));
    }
    else
    {
        File.WriteAllText(path, key.ExportPkcs8PrivateKeyPem());
    }

    return key;
}

static X509Certificate2 LoadOrCreateCertificate(string certificatePath, string keyPath)
{
    if (!File.Exists(certificatePath) || !File.Exists(keyPath))
    {
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        CertificateRequest request = new("CN=localhost", key, HashAlgorithmName.SHA256);
        SubjectAlternativeNameBuilder names = new();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        File.WriteAllText(certificatePath, created.ExportCertificatePem());
        File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
    }

    // A PKCS#12 round trip gives the TLS stack a key it can use on every platform.
    using X509Certificate2 pem = X509Certificate2.CreateFromPemFile(certificatePath, keyPath);
    return X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
}
