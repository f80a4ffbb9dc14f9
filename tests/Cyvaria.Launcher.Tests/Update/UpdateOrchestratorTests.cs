/*
 * Tests the orchestrator end to end on a client update stack: check, apply with the returned
 * token, and recover an interrupted apply. The constructor puts "game v1" in the client folder and
 * publishes 2.0.0 with a changed game.dll and a new map file, so a plan writes two files. Fault
 * hooks throw at chosen transaction phases to force a rollback or leave a pending recovery.
 * AssertClientUnchanged checks for the old file, no new file, no receipt and no pending
 * transaction.
 */
using System.Text;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Update;

namespace Cyvaria.Launcher.Tests.Update;

/// <summary>Jobs 2–5 through the orchestrator on the real transaction engine.</summary>
public sealed class UpdateOrchestratorTests : IDisposable
{
    private readonly ClientUpdateStack _stack = new();

    public UpdateOrchestratorTests()
    {
        File.WriteAllText(Path.Combine(_stack.ClientRoot, "game.dll"), "game v1");
        _stack.Publish("2.0.0", ("game.dll", "game v2"), ("data/map.otbm", "map v2"));
    }

    public void Dispose() => _stack.Dispose();

    private async Task<UpdateOrchestrationResult> CheckAndApplyAsync()
    {
        UpdateOrchestrationResult check = await _stack.Orchestrator.CheckForUpdatesAsync();
        // An apply needs the token from a check that found an update.
        Assert.Equal(UpdateOrchestrationState.UpdateAvailable, check.State);
        return await _stack.Orchestrator.ApplyAsync(check.Token!);
    }

    private void AssertClientUnchanged()
    {
        Assert.Equal("game v1", _stack.ReadClient("game.dll"));
        Assert.Null(_stack.ReadClient("data/map.otbm"));
        Assert.Null(_stack.StateStore.Load());
        Assert.False(_stack.Manager.HasPendingTransaction);
    }

    [Fact]
    public async Task CheckThenApply_InstallsTheRelease()
    {
        UpdateOrchestrationResult check = await _stack.Orchestrator.CheckForUpdatesAsync();
        Assert.Equal(UpdateOrchestrationState.UpdateAvailable, check.State);
        Assert.Equal(2, check.Plan!.FilesToWrite);

        UpdateOrchestrationResult apply = await _stack.Orchestrator.ApplyAsync(check.Token!);

        Assert.Equal(UpdateOrchestrationState.Completed, apply.State);
        Assert.Equal("game v2", _stack.ReadClient("game.dll"));
        Assert.Equal("map v2", _stack.ReadClient("data/map.otbm"));
        Assert.Equal("2.0.0", _stack.StateStore.Load()!.Version);
        Assert.False(_stack.Manager.HasPendingTransaction);
        // The replaced game.dll is kept under the backup root in a folder named by the transaction
        // id.
        string backup = Path.Combine(_stack.BackupRoot, apply.Apply!.TransactionId!, "game.dll");
        Assert.Equal("game v1", File.ReadAllText(backup));

        UpdateOrchestrationResult again = await _stack.Orchestrator.CheckForUpdatesAsync();
        // A second check after the completed apply finds nothing to do.
        Assert.Equal((UpdateOrchestrationState.Completed, "The client is up to date."), (again.State, again.Message));
    }

    [Fact]
    public async Task Apply_RefusesAServedFileThatDoesNotMatchTheManifest()
    {
        // Overrides the path route after publishing, so the served map no longer matches its
        // manifest hash.
        _stack.Server.Serve("/client/data/map.otbm", "map v666");

        UpdateOrchestrationResult apply = await CheckAndApplyAsync();

        Assert.Equal((UpdateOrchestrationState.Failed, LauncherErrorCode.UpdateDownloadFailed), (apply.State, apply.ErrorCode));
        AssertClientUnchanged();
    }

    [Fact]
    public async Task Apply_RollsBackWhenAFaultFollowsTheFirstCommittedFile()
    {
        _stack.Faults.OnPhaseAction = (phase, _) =>
        {
            // Throwing after the first committed file forces the transaction to undo what it
            // already wrote.
            if (phase == UpdateFaultPhase.AfterCommit) throw new IOException("disk removed");
        };

        UpdateOrchestrationResult apply = await CheckAndApplyAsync();

        Assert.Equal(UpdateOrchestrationState.Failed, apply.State);
        Assert.True(apply.Apply!.RolledBack);
        Assert.Equal(LauncherErrorCode.UpdateCommitFailed, apply.ErrorCode);
        AssertClientUnchanged();
    }

    [Fact]
    public async Task AnInterruptedApply_IsRecoveredExplicitlyOrBeforeTheNextCheck()
    {
        foreach (bool explicitRecovery in new[] { true, false })
        {
            _stack.Faults.OnPhaseAction = (phase, _) =>
            {
                // Failing both after commit and before rollback leaves a half-updated client and a
                // pending recovery. The loop then recovers once through RecoverAsync and once
                // through a plain check.
                if (phase is UpdateFaultPhase.AfterCommit or UpdateFaultPhase.BeforeRollback) throw new IOException("power lost");
            };
            UpdateOrchestrationResult apply = await CheckAndApplyAsync();
            Assert.Equal(LauncherErrorCode.UpdateRollbackFailed, apply.ErrorCode);
            Assert.True(_stack.Orchestrator.HasPendingRecovery);
            // The client must differ from its old state, showing the fault left work to recover.
            Assert.NotEqual(("game v1", null), (_stack.ReadClient("game.dll"), _stack.ReadClient("data/map.otbm")));
            // Clears the fault so the recovery itself can complete.
            _stack.Faults.OnPhaseAction = null;

            UpdateOrchestrationResult result = explicitRecovery
                ? await _stack.Orchestrator.RecoverAsync()
                : await _stack.Orchestrator.CheckForUpdatesAsync();

            Assert.True(result.Succeeded, result.Message);
            Assert.False(_stack.Orchestrator.HasPendingRecovery);
            Assert.Equal("game v1", _stack.ReadClient("game.dll"));
            Assert.Null(_stack.ReadClient("data/map.otbm"));
        }
    }

    [Fact]
    public async Task AnApplyInterruptedAfterItsReceipt_IsRecoveredToThePreviousReceipt()
    {
        await CheckAndApplyAsync();
        _stack.Publish("3.0.0", ("game.dll", "game v3"), ("data/map.otbm", "map v2"));
        string journal = Path.Combine(_stack.StateRoot, "update-journal.json");
        // Receives the journal text captured just before the 3.0.0 receipt is written.
        string? committing = null;
        _stack.Faults.OnPhaseAction = (phase, _) =>
        {
            if (phase == UpdateFaultPhase.BeforeReceipt) committing = File.ReadAllText(journal);
        };
        Assert.Equal(UpdateOrchestrationState.Completed, (await CheckAndApplyAsync()).State);
        // Puts that journal back after the apply completed, as if the process stopped before the
        // receipt. Recovery must then restore the 2.0.0 file and receipt, and a check offers the
        // update again.
        File.WriteAllText(journal, committing);

        Assert.True((await _stack.Orchestrator.RecoverAsync()).Succeeded);

        Assert.Equal(("game v2", "2.0.0"), (_stack.ReadClient("game.dll"), _stack.StateStore.Load()!.Version));
        Assert.Equal(UpdateOrchestrationState.UpdateAvailable, (await _stack.Orchestrator.CheckForUpdatesAsync()).State);
    }

    [Fact]
    public async Task Apply_IsRefusedWhileTheClientRunsOrWhenTheTrustChanged()
    {
        UpdateOrchestrationResult check = await _stack.Orchestrator.CheckForUpdatesAsync();
        // While the client is marked running, apply is refused even with a fresh token.
        _stack.Running.Value = true;
        Assert.Equal(LauncherErrorCode.UpdateClientRunning, (await _stack.Orchestrator.ApplyAsync(check.Token!)).ErrorCode);
        _stack.Running.Value = false;

        check = await _stack.Orchestrator.CheckForUpdatesAsync();
        // Changing the saved trust state after the check makes the token's plan stale.
        _stack.TrustStore.Save(_stack.TrustStore.Load()! with { RevokedKeyIds = ["retired-key"] });
        Assert.Equal(LauncherErrorCode.UpdatePlanStale, (await _stack.Orchestrator.ApplyAsync(check.Token!)).ErrorCode);
        AssertClientUnchanged();
    }
}
