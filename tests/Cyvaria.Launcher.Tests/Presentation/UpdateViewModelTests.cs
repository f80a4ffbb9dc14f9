/*
 * Drives UpdateViewModel over a composition root built with the orchestrator from ComposedUpdates,
 * the way the launcher window does. The constructor publishes 2.0.0, writes settings with updates
 * on, composes the pipeline and hands its orchestrator to CreateDefault. InlineDispatcher runs
 * posted UI work on the calling thread, so view-model state can be asserted straight after each
 * await. Dispose tears down in reverse order: view model, root, settings file, then the fixture.
 */
using Cyvaria.Launcher.App.Composition;
using Cyvaria.Launcher.Core.Client;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Presentation.Composition;
using Cyvaria.Launcher.Presentation.Updates;
using Cyvaria.Launcher.Update;

namespace Cyvaria.Launcher.Tests.Presentation;

/// <summary>Jobs 2–6 as the launcher window drives them: the view model over the root composed with updates on.</summary>
[Collection(LauncherSettings.Collection)]
public sealed class UpdateViewModelTests : IDisposable
{
    private readonly ComposedUpdates _updates = new();
    private readonly LauncherSettings _settings;
    private readonly LauncherCompositionRoot _root;
    private readonly UpdateViewModel _viewModel;

    public UpdateViewModelTests()
    {
        _updates.Publish("2.0.0", ("Cyvaria_DX.exe", "client v2"));
        _settings = new LauncherSettings(new { dataRoot = _updates.DataRoot, enableUpdates = true, channel = "production" });
        UpdateCompositionResult composition = _updates.Create();
        // CreateDefault receives the orchestrator composed above, and the view model uses the
        // root's orchestrator and launch policy.
        _root = LauncherCompositionRoot.CreateDefault(composition.Orchestrator);
        _viewModel = new UpdateViewModel(new InlineDispatcher(), _root.UpdateOrchestrator, _root.LaunchAuthorizationPolicy);
    }

    public void Dispose()
    {
        _viewModel.Dispose();
        _root.Dispose();
        _settings.Dispose();
        _updates.Dispose();
    }

    [Fact]
    public async Task CheckThenInstall_UnblocksPlay()
    {
        await _viewModel.CheckForUpdatesAsync();

        Assert.True(_viewModel.HasPendingUpdate);
        Assert.Equal("Version 2.0.0 available", _viewModel.AvailableVersionText);
        // A known but uninstalled update blocks play, and the policy reports UpdateRequired.
        Assert.False(_viewModel.CanLaunchClient);
        Assert.Equal(LauncherErrorCode.UpdateRequired, _root.LaunchAuthorizationPolicy.Evaluate().ErrorCode);

        UpdateUiOperationResult apply = await _viewModel.ApplyPendingUpdateAsync();

        Assert.Equal(UpdateOrchestrationState.Completed, apply.State);
        // After completion, progress is at 100 and play is allowed again.
        Assert.Equal(100, _viewModel.ProgressPercent);
        Assert.False(_viewModel.HasPendingUpdate);
        Assert.True(_viewModel.CanLaunchClient);
    }

    [Fact]
    public async Task AnInstalledClient_IsAllowedOnlyWhileItMatchesTheReceipt()
    {
        await _viewModel.CheckForUpdatesAsync();
        await _viewModel.ApplyPendingUpdateAsync();
        ClientLaunchRequest request = new(ClientRenderer.DirectX);
        Assert.True(_root.LaunchAuthorizationPolicy.Evaluate(request).IsAllowed);

        // Appending changes the installed executable so it no longer matches the receipt, and
        // launch is refused even though the policy allowed it just before.
        File.AppendAllText(Path.Combine(_root.Paths.ClientRoot, "Cyvaria_DX.exe"), " patched");

        LauncherException refused = Assert.Throws<LauncherException>(() => _root.ClientLauncher.Launch(request));
        Assert.Equal(LauncherErrorCode.IntegrityFailure, refused.Code);
    }

    [Fact]
    public async Task ApplyWithAStalePlan_ClearsThePendingPlan()
    {
        await _viewModel.CheckForUpdatesAsync();
        // Advancing the shared clock 11 minutes between check and apply is enough for the plan to
        // be stale. Apply then reports UpdatePlanStale and drops the pending plan.
        _updates.Clock.UtcNow += TimeSpan.FromMinutes(11);

        UpdateUiOperationResult apply = await _viewModel.ApplyPendingUpdateAsync();

        Assert.Equal(LauncherErrorCode.UpdatePlanStale, apply.ErrorCode);
        Assert.False(_viewModel.HasPendingUpdate);
    }

    [Fact]
    public async Task Cancel_StopsTheRunningInstall()
    {
        await _viewModel.CheckForUpdatesAsync();
        // Cancel is called from inside the server's handling of the executable's download. The
        // assertion below shows that the executable never lands in the client folder.
        _updates.Server.OnRequest = request =>
        {
            if (request.RequestUri!.AbsolutePath.EndsWith(".exe")) _viewModel.Cancel();
        };

        UpdateUiOperationResult apply = await _viewModel.ApplyPendingUpdateAsync();

        Assert.True(apply.Cancelled);
        Assert.Equal(LauncherErrorCode.Cancelled, _viewModel.ErrorCode);
        Assert.False(File.Exists(Path.Combine(_root.Paths.ClientRoot, "Cyvaria_DX.exe")));
    }

    [Fact]
    public async Task WhileAnUpdateRuns_ASecondOperationAndPlayAreRefused()
    {
        using ManualResetEventSlim entered = new();
        using ManualResetEventSlim release = new();
        // Every server request signals entered and then blocks until release, holding the check in
        // flight.
        _updates.Server.OnRequest = _ =>
        {
            entered.Set();
            release.Wait();
        };
        // Task.Run keeps the check off the test thread, so the test can continue while the request
        // is held.
        Task<UpdateUiOperationResult> running = Task.Run(() => _viewModel.CheckForUpdatesAsync());
        entered.Wait();

        // While the check holds the operation, recovery is refused with UpdateTransactionBusy and
        // launching is refused with ClientLaunchDisabled.
        UpdateUiOperationResult second = await _viewModel.RecoverAsync();
        LauncherException launch = Assert.Throws<LauncherException>(
            () => _root.ClientLauncher.Launch(new ClientLaunchRequest(ClientRenderer.DirectX)));

        // Released before awaiting the check, which otherwise could never finish.
        release.Set();
        Assert.Equal((false, LauncherErrorCode.UpdateTransactionBusy), (second.Accepted, second.ErrorCode));
        Assert.Equal(LauncherErrorCode.ClientLaunchDisabled, launch.Code);
        Assert.Equal(UpdateOrchestrationState.UpdateAvailable, (await running).State);
    }
}
