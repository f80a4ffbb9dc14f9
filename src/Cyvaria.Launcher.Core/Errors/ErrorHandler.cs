using Cyvaria.Launcher.Core.Diagnostics;
using Cyvaria.Launcher.Core.Time;

namespace Cyvaria.Launcher.Core.Errors;

/// <summary>A handled failure as it may be shown to the player.</summary>
public sealed record LauncherError(
    LauncherErrorCode Code,
    string Message,
    string Operation,
    bool IsFatal,
    DateTimeOffset OccurredAtUtc);

/// <summary>Logs failures and turns them into product-safe <see cref="LauncherError"/> values.</summary>
public sealed class ErrorHandler : IErrorHandler
{
    private readonly ILauncherLogger _logger;
    private readonly IClock _clock;

    public ErrorHandler(ILauncherLogger logger, IClock clock)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public LauncherError Handle(Exception exception, string operation, bool isFatal = false)
    {
        ArgumentNullException.ThrowIfNull(exception);

        (LauncherErrorCode code, string message) = exception switch
        {
            LauncherException launcher => (launcher.Code, launcher.Message),
            OperationCanceledException => (LauncherErrorCode.Cancelled, "The operation was cancelled."),
            UnauthorizedAccessException => (LauncherErrorCode.AccessDenied, "Access to a launcher file was denied."),
            IOException => (LauncherErrorCode.IoFailure, "A launcher file could not be read or written."),
            _ => (LauncherErrorCode.Unexpected, "An unexpected error occurred.")
        };

        _logger.Log(
            isFatal ? LogLevel.Critical : LogLevel.Error,
            $"Operation '{operation}' failed.",
            exception,
            new Dictionary<string, object?> { ["code"] = code.ToString() });

        return new LauncherError(code, message, operation, isFatal, _clock.UtcNow);
    }
}
