/*
 * Disposable guard whose TryAcquire returns whether the single-instance claim was obtained.
 */
namespace Cyvaria.Launcher.Core.Instance;

public interface ISingleInstanceGuard : IDisposable
{
    bool TryAcquire();
}
