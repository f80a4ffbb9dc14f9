/*
 * Wraps another update orchestrator so that checking, applying and recovering each run only while
 * an update lease from the client operation coordinator is held. Events and state are passed
 * straight through to the inner orchestrator, so subscribers see its events unchanged. Each public
 * operation goes through one private helper, which awaits the lease, runs the inner call with the
 * same cancellation token and releases the lease when that call finishes.
 */
using Cyvaria.Launcher.Core.Client;

namespace Cyvaria.Launcher.Update.Authorization;

/// <summary>Runs every update operation while holding the client operation gate, so an update never overlaps a launch.</summary>
public sealed class CoordinatedUpdateOrchestrator : IUpdateOrchestrator
{
    private readonly IUpdateOrchestrator _inner;
    private readonly IClientOperationCoordinator _coordinator;

    public CoordinatedUpdateOrchestrator(IUpdateOrchestrator inner, IClientOperationCoordinator coordinator)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
    }

    public event EventHandler<UpdateStateChangedEventArgs>? StateChanged
    {
        // Handlers are registered on the inner orchestrator itself, so this wrapper keeps no
        // subscription list of its own.
        add => _inner.StateChanged += value;
        remove => _inner.StateChanged -= value;
    }

    public event EventHandler<UpdateProgressEventArgs>? ProgressChanged
    {
        add => _inner.ProgressChanged += value;
        remove => _inner.ProgressChanged -= value;
    }

    public event EventHandler<UpdateFailedEventArgs>? Failed
    {
        add => _inner.Failed += value;
        remove => _inner.Failed -= value;
    }

    public event EventHandler<UpdateCompletedEventArgs>? Completed
    {
        add => _inner.Completed += value;
        remove => _inner.Completed -= value;
    }

    public UpdateOrchestrationState CurrentState => _inner.CurrentState;

    public bool HasPendingRecovery => _inner.HasPendingRecovery;

    public Task<UpdateOrchestrationResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default) =>
        RunAsync(token => _inner.CheckForUpdatesAsync(token), cancellationToken);

    public Task<UpdateOrchestrationResult> ApplyAsync(UpdatePlanToken token, CancellationToken cancellationToken = default) =>
        RunAsync(cancellation => _inner.ApplyAsync(token, cancellation), cancellationToken);

    public Task<UpdateOrchestrationResult> RecoverAsync(CancellationToken cancellationToken = default) =>
        RunAsync(token => _inner.RecoverAsync(token), cancellationToken);

    private async Task<UpdateOrchestrationResult> RunAsync(
        Func<CancellationToken, Task<UpdateOrchestrationResult>> operation,
        CancellationToken cancellationToken)
    {
        using IDisposable lease = await _coordinator.AcquireUpdateAsync(cancellationToken).ConfigureAwait(false);
        // The lease is disposed only after the inner task completes or throws, so the gate stays
        // closed for the whole operation, not just its start.
        return await operation(cancellationToken).ConfigureAwait(false);
    }
}
