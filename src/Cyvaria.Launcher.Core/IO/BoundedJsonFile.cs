using Cyvaria.Launcher.Core.Errors;

namespace Cyvaria.Launcher.Core.IO;

/// <summary>Reads a small local JSON document without trusting its size.</summary>
public static class BoundedJsonFile
{
    public static byte[] Read(string path, int maxBytes)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > maxBytes)
        {
            throw new LauncherException(
                LauncherErrorCode.StateInvalid,
                $"The file exceeds its {maxBytes}-byte limit.");
        }

        byte[] buffer = new byte[stream.Length];
        stream.ReadExactly(buffer);
        return buffer;
    }
}
