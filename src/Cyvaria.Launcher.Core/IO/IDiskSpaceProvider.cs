namespace Cyvaria.Launcher.Core.IO;

public interface IDiskSpaceProvider
{
    long GetAvailableFreeSpace(string path);
}
