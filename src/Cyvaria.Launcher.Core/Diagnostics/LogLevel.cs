/*
 * Log severities, with underlying values rising from Trace (0) to Critical (5).
 */
namespace Cyvaria.Launcher.Core.Diagnostics;

public enum LogLevel
{
    Trace,
    Debug,
    Information,
    Warning,
    Error,
    Critical
}
