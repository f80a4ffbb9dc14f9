/*
 * Init-only data shapes for an update manifest and its file entries, defaulting to schema 1,
 * product CYVARIA, channel "local", version 0.0.0 and an empty file list.
 */
namespace Cyvaria.Launcher.Update;

public sealed class UpdateManifest
{
    public DateTimeOffset ReleasedAtUtc { get; init; }
    public string? SignatureBase64 { get; init; }
    public int SchemaVersion { get; init; } = 1;
    public string Product { get; init; } = "CYVARIA";
    public string Channel { get; init; } = "local";
    public string Version { get; init; } = "0.0.0";
    public IReadOnlyList<ManifestFileEntry> Files { get; init; } = Array.Empty<ManifestFileEntry>();
}

public sealed class ManifestFileEntry
{
    public long SizeBytes { get; init; }
    public bool Executable { get; init; }
    public string Path { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
}
