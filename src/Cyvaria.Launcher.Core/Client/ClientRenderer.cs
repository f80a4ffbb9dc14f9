/*
 * Lists the two graphics back ends that a client executable can be chosen for.
 */
namespace Cyvaria.Launcher.Core.Client;

public enum ClientRenderer
{
    DirectX,
    OpenGl
}
