/*
 * Settings for composing a staging client update: an on/off flag and local paths for the approved
 * root, public key, data, client and state. The remote manifest and download endpoints, launcher
 * version and expected key identity default to staging constants.
 */
namespace Cyvaria.Launcher.Presentation.Composition;

public sealed record StagingClientHomologationOptions(
    bool Enabled,
    string ApprovedRoot,
    string PublicKeyPath,
    string DataRoot,
    string ClientRoot,
    string StateRoot,
    string InstalledStateFile,
    string ManifestUri = StagingClientHomologationComposition.StagingManifestUri,
    string DownloadBaseUri = StagingClientHomologationComposition.StagingDownloadBaseUri,
    string LauncherVersion = "0.1.0",
    string ExpectedKeyId = StagingClientHomologationComposition.StagingKeyId,
    string ExpectedKeySha256 = StagingClientHomologationComposition.StagingKeySha256);
