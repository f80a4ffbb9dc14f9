/*
 * Logging contract taking a level, a message, and an optional exception and structured properties.
 */
namespace Cyvaria.Launcher.Core.Diagnostics;

public interface ILauncherLogger
{
    void Log(
        LogLevel level,
        string message,
        Exception? exception = null,
        IReadOnlyDictionary<string, object?>? properties = null);
}
