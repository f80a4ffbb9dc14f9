/*
 * Supplies the real current UTC time through IClock, using one shared instance.
 */
namespace Cyvaria.Launcher.Core.Time;

/// <summary>The machine's UTC clock.</summary>
public sealed class SystemClock : IClock
{
    public static SystemClock Instance { get; } = new();

    private SystemClock()
    {
    }

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
