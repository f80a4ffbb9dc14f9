/*
 * Supplies the current UTC time through an interface so implementations can be substituted.
 */
namespace Cyvaria.Launcher.Core.Time;

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
