/*
 * Tests that the file logger filters, formats and prunes logs, and that the lock-file guard allows
 * a single holder. FixedClock, which other test files also use, is declared here.
 */
using Cyvaria.Launcher.Core.Diagnostics;
using Cyvaria.Launcher.Core.Instance;
using Cyvaria.Launcher.Core.Time;

namespace Cyvaria.Launcher.Tests.Core;

public sealed class LoggerAndInstanceTests
{
    [Fact]
    public void FileLauncherLogger_DropsEntriesBelowTheLevelAndRemovesExpiredFiles()
    {
        using TempDirectory logs = new();
        // The clock fixes the current day, which names the day's log file and is the point from
        // which retention age is measured.
        FixedClock clock = new(new DateTimeOffset(2026, 12, 10, 12, 0, 0, TimeSpan.Zero));
        string expired = logs.Write("launcher-20261101.log", "old");
        string kept = logs.Write("launcher-20261205.log", "recent");

        // Minimum level Warning and 14-day retention: the older log file falls outside the window
        // and is deleted, and the recent one is kept.
        using (FileLauncherLogger logger = new(logs.Path, LogLevel.Warning, 14, clock))
        {
            logger.Log(LogLevel.Information, "hidden");
            logger.Log(LogLevel.Error, "shown\nline", new IOException("disk"),
                new Dictionary<string, object?> { ["file"] = "a.dll" });
        }

        Assert.False(File.Exists(expired));
        Assert.True(File.Exists(kept));
        string line = Assert.Single(File.ReadAllLines(logs.Combine("launcher-20261210.log")));
        // Only the Error entry is written, on one line: the newline in the message becomes a
        // space, the property is written as key=value, and the exception as its type name and
        // message.
        Assert.Contains("Error shown line file=a.dll exception=IOException: disk", line);
    }

    [Fact]
    public void SingleInstanceGuard_RefusesASecondInstanceUntilTheFirstIsDisposed()
    {
        using TempDirectory temp = new();
        string lockFile = temp.Combine("launcher.lock");
        using LockFileSingleInstanceGuard second = new(lockFile);

        using (LockFileSingleInstanceGuard first = new(lockFile))
        {
            Assert.True(first.TryAcquire());
            Assert.False(second.TryAcquire());
        }

        // Disposing the first guard releases the lock, so the second can now acquire it.
        Assert.True(second.TryAcquire());
    }
}

/// <summary>A clock that stays where a test puts it.</summary>
public sealed class FixedClock(DateTimeOffset utcNow) : IClock
{
    /// <summary>
    /// Settable so tests can move time forward without a real delay.
    /// </summary>
    public DateTimeOffset UtcNow { get; set; } = utcNow;
}
