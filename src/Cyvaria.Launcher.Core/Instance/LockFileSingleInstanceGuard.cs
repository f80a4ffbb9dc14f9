/*
 * Keeps one launcher process running at a time by opening a lock file with no sharing and holding
 * the stream open until Dispose. TryAcquire returns true at once when the lock is already held,
 * and false when another holder makes the open fail.
 */
namespace Cyvaria.Launcher.Core.Instance;

/// <summary>Holds an exclusive lock on a file for as long as this launcher instance runs.</summary>
public sealed class LockFileSingleInstanceGuard : ISingleInstanceGuard
{
    private readonly string _lockFilePath;
    private FileStream? _lock;

    public LockFileSingleInstanceGuard(string lockFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(lockFilePath);
        // The path is resolved once, against the current directory at construction.
        _lockFilePath = Path.GetFullPath(lockFilePath);
    }

    public bool TryAcquire()
    {
        if (_lock is not null)
        {
            return true;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_lockFilePath)!);
            // FileShare.None makes any other open of this file fail with IOException while this
            // stream stays open.
            _lock = new FileStream(_lockFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        _lock?.Dispose();
        _lock = null;
    }
}
