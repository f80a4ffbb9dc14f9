/*
 * Follows the orchestrator's state-change events to track three things that launch decisions read:
 * whether an update operation is running, whether an available update is still uninstalled, and
 * whether installing it failed. The constructor copies the current state and subscribes, and
 * Dispose unsubscribes. The event handler writes all three facts, and they are read under one
 * lock, so a reader never sees a transition half applied.
 */
using Cyvaria.Launcher.Core.Client;

namespace Cyvaria.Launcher.Update.Authorization;

/// <summary>
/// The update facts that client launch depends on, followed from the orchestrator's events.
/// Every client update is mandatory: an available update blocks launch until it is installed.
/// </summary>
public sealed class OrchestratorLaunchState : IUpdateLaunchState, IDisposable
{
    private readonly IUpdateOrchestrator _orchestrator;
    private readonly object _gate = new();
    private UpdateOrchestrationState _state;
    private bool _updatePending;
    private bool _updateFailed;

    public OrchestratorLaunchState(IUpdateOrchestrator orchestrator)
    {
        _orchestrator = orchestrator ?? throw new ArgumentNullException(nameof(orchestrator));
        _state = orchestrator.CurrentState;
        _orchestrator.StateChanged += OnStateChanged;
    }

    public bool IsOperationInProgress
    {
        get
        {
            lock (_gate)
            {
                return _state is UpdateOrchestrationState.Checking or UpdateOrchestrationState.Downloading
                    or UpdateOrchestrationState.Verifying or UpdateOrchestrationState.Applying
                    or UpdateOrchestrationState.Recovering or UpdateOrchestrationState.RollingBack;
            }
        }
    }

    public bool IsMandatoryUpdatePending
    {
        get
        {
            lock (_gate)
            {
                return _updatePending;
            }
        }
    }

    public bool HasFailedMandatoryUpdate
    {
        get
        {
            lock (_gate)
            {
                return _updateFailed;
            }
        }
    }

    public bool HasPendingRecovery => _orchestrator.HasPendingRecovery;

    public void Dispose() => _orchestrator.StateChanged -= OnStateChanged;

    /// <summary>
    /// Only three states change the flags. UpdateAvailable sets pending; Completed clears both
    /// flags; Failed marks a failure only while an update is pending, so a failed check with
    /// nothing pending leaves both false. For example, UpdateAvailable, then Downloading, then
    /// Failed leaves pending and failed both true until a later Completed.
    /// </summary>
    private void OnStateChanged(object? sender, UpdateStateChangedEventArgs e)
    {
        lock (_gate)
        {
            _state = e.State;
            switch (e.State)
            {
                case UpdateOrchestrationState.UpdateAvailable:
                    _updatePending = true;
                    break;
                case UpdateOrchestrationState.Completed:
                    (_updatePending, _updateFailed) = (false, false);
                    break;
                case UpdateOrchestrationState.Failed when _updatePending:
                    _updateFailed = true;
                    break;
            }
        }
    }
}
