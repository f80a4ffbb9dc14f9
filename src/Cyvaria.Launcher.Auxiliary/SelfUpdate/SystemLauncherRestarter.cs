/*
 * Starts the launcher executable directly, without the shell, using the given arguments and
 * working directory, and returns the new process id; InvalidOperationException is thrown when
 * Process.Start yields no process.
 */
using System.Diagnostics;

namespace Cyvaria.Launcher.Auxiliary.SelfUpdate;

public sealed class SystemLauncherRestarter : ILauncherRestarter
{
    public int Start(string executablePath, string arguments, string workingDirectory)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            Arguments = arguments,
            WorkingDirectory = workingDirectory,
            UseShellExecute = false
        };
        // Disposing the Process object after reading its Id does not stop the started launcher.
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("The launcher could not be restarted.");
        return process.Id;
    }
}
