/*
 * Supplies the launcher's directory and file locations, from the data root through logs,
 * downloads, staging and backups to state files, and creates the directories on request.
 */
namespace Cyvaria.Launcher.Core.IO;

public interface IAppPaths
{
    string DataRoot { get; }
    string LauncherRoot { get; }
    string ClientRoot { get; }
    string StateRoot { get; }
    string LogsDirectory { get; }
    string DownloadsDirectory { get; }
    string StagingDirectory { get; }
    string BackupsDirectory { get; }
    string LauncherOptionsFile { get; }
    string InstalledStateFile { get; }

    void EnsureDirectories();
}
