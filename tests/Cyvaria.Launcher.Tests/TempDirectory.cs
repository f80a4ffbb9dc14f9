/*
 * Gives each test its own empty folder under the system temp path, with helpers to build paths
 * inside it and write text files there, and removes the whole tree on dispose.
 */
namespace Cyvaria.Launcher.Tests;

/// <summary>A folder under the system temp folder, removed with its contents on dispose.</summary>
public sealed class TempDirectory : IDisposable
{
    public TempDirectory()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cyvaria-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public string Write(string relativePath, string content)
    {
        // Splits on '/' so test paths such as "bin/game.dll" use platform separators, and creates
        // missing parent folders before writing.
        string full = Combine(relativePath.Split('/'));
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
        return full;
    }

    public void Dispose()
    {
        try
        {
            // An IOException during deletion is swallowed so Dispose does not throw on it; other
            // exception types still propagate.
            Directory.Delete(Path, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
