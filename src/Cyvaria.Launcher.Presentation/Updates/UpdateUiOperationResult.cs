using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Update;

namespace Cyvaria.Launcher.Presentation.Updates;

/// <summary>The outcome of an update command started from the launcher window.</summary>
public sealed record UpdateUiOperationResult(
    bool Accepted,
    bool Cancelled,
    UpdateOrchestrationState State,
    string Message,
    LauncherErrorCode ErrorCode);
