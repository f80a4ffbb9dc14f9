namespace Cyvaria.Launcher.Presentation.Composition;

public sealed record StagingClientHomologationOptions(
    bool Enabled,
    string ApprovedRoot,
    string PublicKeyPath,
    string DataRoot,
    string ClientRoot,
    string StateRoot,
    string InstalledStateFile,
    string ManifestUri = "https://staging-updates.example/client/manifest.json",
    string DownloadBaseUri = "https://staging-updates.example/client/packages/1.1.0/",
    string LauncherVersion = "0.1.0",
    string ExpectedKeyId = "cyvaria-lab-r510h",
    string ExpectedKeySha256 = "921def3bd34f89e2483e29a6278b24ae5d1d5aa31f588fe59081edf68d4e0152");
