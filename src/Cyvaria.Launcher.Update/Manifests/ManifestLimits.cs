/*
 * Fixed bounds for manifests, signatures, key-rotation documents and lifetimes, held as
 * compile-time constants. Byte sizes are written as products of 1024.
 */
namespace Cyvaria.Launcher.Update.Manifests;

public static class ManifestLimits
{
    public const int MaxManifestBytes = 8 * 1024 * 1024;
    public const int MaxFileCount = 50_000;
    /// <summary>
    /// The 4L makes the product a long, because 4 × 1024³ = 4,294,967,296 overflows int.
    /// </summary>
    public const long MaxFileSizeBytes = 4L * 1024 * 1024 * 1024;
    public const long MaxTotalSizeBytes = 64L * 1024 * 1024 * 1024;
    public const int MaxPathLength = 240;
    public const int MaxReleaseIdLength = 64;
    public const int MinReleaseIdLength = 8;
    public const int MaxVersionLength = 64;
    public const int MaxKeyIdLength = 64;
    public const int MaxSignatureBase64Length = 4096;
    public const int MaxRotationDocumentBytes = 64 * 1024;
    public const int MaxRotationLifetimeDays = 180;
    public const int MaxManifestLifetimeDays = 180;
    public const int AllowedClockSkewMinutes = 5;
}
