/*
 * Choices for what the launcher window does once the game starts.
 */
namespace Cyvaria.Launcher.Core.Configuration;

public enum GameStartBehavior
{
    KeepOpen,
    Minimize,
    Close
}
