/*
 * Contract for asking whether the caller has dispatcher access and for posting actions to run
 * through it.
 */
namespace Cyvaria.Launcher.Presentation.Updates;

public interface IUpdateUiDispatcher
{
    bool CheckAccess();

    void Post(Action action);
}
