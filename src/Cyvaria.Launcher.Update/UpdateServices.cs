/*
 * Supplies two system-backed services for the updater: free space on the drive holding a path, and
 * a check for whether any client process is running. The detector is fail-closed: if process
 * enumeration throws one of the listed exceptions, it reports the client as running, so callers
 * treat the directory as busy.
 */
using System.Diagnostics;
using Cyvaria.Launcher.Core.IO;

namespace Cyvaria.Launcher.Update
{
    public sealed class DriveDiskSpaceProvider : IDiskSpaceProvider
    {
        public long GetAvailableFreeSpace(string path)
        {
            // A relative path is resolved against the current directory first; a path that yields
            // no root reports 0 bytes free.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root))
            {
                return 0;
            }

            var drive = new DriveInfo(root);
            return drive.AvailableFreeSpace;
        }
    }

    /// <summary>
    /// Official gate that blocks updates while the game is running. It compares
    /// against a set of process names (the primary one and any known alternatives).
    /// </summary>
    public sealed class ProcessClientRunningDetector : IClientRunningDetector
    {
        private readonly IReadOnlyList<string> _processNames;

        public ProcessClientRunningDetector(IEnumerable<string> executableNames)
        {
            ArgumentNullException.ThrowIfNull(executableNames);

            // Names are reduced to file names without extension and deduplicated
            // case-insensitively, so "Game.exe", "bin\game.exe" and "game" leave only "Game", the
            // first kept.
            _processNames = executableNames
                .Where(static name => !string.IsNullOrWhiteSpace(name))
                .Select(Path.GetFileNameWithoutExtension)
                .Where(static name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        public bool IsRunning()
        {
            foreach (var name in _processNames)
            {
                try
                {
                    var processes = Process.GetProcessesByName(name);
                    try
                    {
                        if (processes.Length > 0)
                        {
                            return true;
                        }
                    }
                    finally
                    {
                        // Every returned Process is disposed, including when the method returns
                        // true from inside the try block.
                        foreach (var process in processes)
                        {
                            process.Dispose();
                        }
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException
                                               or System.ComponentModel.Win32Exception
                                               or NotSupportedException)
                {
                    // If we cannot verify the process inventory, we do not allow
                    // mutating the client directory.
                    return true;
                }
            }

            // Reached only when every name was queried with no matches; with an empty name list,
            // the result is immediately false.
            return false;
        }
    }
}
