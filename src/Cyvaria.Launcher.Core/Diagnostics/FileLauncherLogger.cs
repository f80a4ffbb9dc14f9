using System.Globalization;
using System.Text;
using Cyvaria.Launcher.Core.Time;

namespace Cyvaria.Launcher.Core.Diagnostics;

/// <summary>
/// Writes one line per entry into a dated file (<c>launcher-yyyyMMdd.log</c>); files older
/// than the retention period are removed when it starts.
/// </summary>
public sealed class FileLauncherLogger : ILauncherLogger, IDisposable
{
    private const string FilePrefix = "launcher-";
    private readonly string _logsDirectory;
    private readonly LogLevel _minimumLevel;
    private readonly IClock _clock;
    private readonly object _gate = new();
    private bool _disposed;

    public FileLauncherLogger(string logsDirectory, LogLevel minimumLevel, int retentionDays, IClock clock)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logsDirectory);
        _logsDirectory = Path.GetFullPath(logsDirectory);
        _minimumLevel = minimumLevel;
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        Directory.CreateDirectory(_logsDirectory);
        RemoveExpiredFiles(Math.Max(1, retentionDays));
    }

    public void Log(
        LogLevel level,
        string message,
        Exception? exception = null,
        IReadOnlyDictionary<string, object?>? properties = null)
    {
        if (level < _minimumLevel)
        {
            return;
        }

        DateTimeOffset now = _clock.UtcNow;
        StringBuilder line = new();
        line.Append(now.ToString("O", CultureInfo.InvariantCulture))
            .Append(' ').Append(level).Append(' ').Append(OneLine(message));
        if (properties is not null)
        {
            foreach (KeyValuePair<string, object?> property in properties)
            {
                line.Append(' ').Append(property.Key).Append('=')
                    .Append(OneLine(Convert.ToString(property.Value, CultureInfo.InvariantCulture) ?? "null"));
            }
        }

        if (exception is not null)
        {
            line.Append(" exception=").Append(exception.GetType().Name)
                .Append(": ").Append(OneLine(exception.Message));
        }

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                File.AppendAllText(
                    Path.Combine(_logsDirectory, FilePrefix + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log"),
                    line.AppendLine().ToString());
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
            {
                // Logging must never take the launcher down.
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
        }
    }

    private void RemoveExpiredFiles(int retentionDays)
    {
        DateTime cutoff = _clock.UtcNow.UtcDateTime.Date.AddDays(-retentionDays);
        foreach (string file in Directory.EnumerateFiles(_logsDirectory, FilePrefix + "*.log"))
        {
            string stamp = Path.GetFileNameWithoutExtension(file)[FilePrefix.Length..];
            if (DateTime.TryParseExact(stamp, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day)
                && day < cutoff)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
                {
                    // A locked old log is removed on a later start.
                }
            }
        }
    }

    private static string OneLine(string text) => text.Replace('\r', ' ').Replace('\n', ' ');
}
