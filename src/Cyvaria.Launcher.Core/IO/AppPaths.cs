namespace Cyvaria.Launcher.Core.IO;

/// <summary>The launcher's data folders under one data root, and its installation folder.</summary>
public sealed class AppPaths : IAppPaths
{
    public AppPaths(string dataRoot, string installRoot)
    {
        DataRoot = SafePath.NormalizeRoot(dataRoot);
        LauncherRoot = SafePath.NormalizeRoot(installRoot);
        ClientRoot = Path.Combine(DataRoot, "Client");
        StateRoot = Path.Combine(DataRoot, "State");
        LogsDirectory = Path.Combine(DataRoot, "Logs");
        DownloadsDirectory = Path.Combine(DataRoot, "Downloads");
        StagingDirectory = Path.Combine(DataRoot, "Staging");
        BackupsDirectory = Path.Combine(DataRoot, "Backups");
        LauncherOptionsFile = Path.Combine(LauncherRoot, "appsettings.local.json");
        InstalledStateFile = Path.Combine(StateRoot, "installed-state.json");
    }

    public string DataRoot { get; }
    public string LauncherRoot { get; }
    public string ClientRoot { get; }
    public string StateRoot { get; }
    public string LogsDirectory { get; }
    public string DownloadsDirectory { get; }
    public string StagingDirectory { get; }
    public string BackupsDirectory { get; }
    public string LauncherOptionsFile { get; }
    public string InstalledStateFile { get; }

    /// <summary>%LOCALAPPDATA%\Cyvaria.</summary>
    public static string GetDefaultDataRoot() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cyvaria");

    public void EnsureDirectories()
    {
        foreach (string directory in new[]
        {
            DataRoot, ClientRoot, StateRoot, LogsDirectory, DownloadsDirectory, StagingDirectory, BackupsDirectory
        })
        {
            Directory.CreateDirectory(directory);
        }
    }
}
