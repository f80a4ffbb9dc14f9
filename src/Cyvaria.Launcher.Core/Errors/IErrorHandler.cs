/*
 * Maps an exception and its operation name to a LauncherError; isFatal defaults to false.
 */
namespace Cyvaria.Launcher.Core.Errors;

public interface IErrorHandler
{
    LauncherError Handle(Exception exception, string operation, bool isFatal = false);
}
