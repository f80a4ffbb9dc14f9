/*
 * Tests the homologation self-update gate with fake collaborators. Creating it without Enabled
 * throws. An untrusted Authenticode result throws SignatureInvalid before any lifecycle call. A
 * trusted one shuts down and then restarts, in that order.
 */
using Cyvaria.Launcher.Auxiliary;
using Cyvaria.Launcher.Core.Errors;

namespace Cyvaria.Launcher.Tests.Auxiliary;

/// <summary>Job 9: the homologation self-update.</summary>
public sealed class HomologationTests
{
    [Fact]
    public async Task RunAsync_RestartsOnlyIntoAnAuthenticodeTrustedLauncher()
    {
        using TempDirectory temp = new();
        string launcher = temp.Write("approved/Cyvaria.Launcher.exe", "launcher v2");
        RecordingLifecycle lifecycle = new();
        LauncherSelfUpdateHomologationOptions options = new() { Enabled = true, ApprovedLauncherPath = launcher };

        // Options that set only the path leave Enabled false, and Create then refuses with
        // InvalidOperationException before anything runs.
        Assert.Throws<InvalidOperationException>(() => LauncherSelfUpdateHomologation.Create(
            new LauncherSelfUpdateHomologationOptions { ApprovedLauncherPath = launcher }, new Verifier(true), lifecycle));

        using (LauncherSelfUpdateHomologation untrusted = LauncherSelfUpdateHomologation.Create(options, new Verifier(false), lifecycle))
        {
            LauncherException refused = await Assert.ThrowsAsync<LauncherException>(() => untrusted.RunAsync());
            Assert.Equal(LauncherErrorCode.SignatureInvalid, refused.Code);
            // No shutdown or restart was recorded, so the signature is checked before the launcher
            // is asked to stop.
            Assert.Empty(lifecycle.Calls);
        }

        using LauncherSelfUpdateHomologation trusted = LauncherSelfUpdateHomologation.Create(options, new Verifier(true), lifecycle);
        await trusted.RunAsync();
        Assert.Equal(["shutdown", "restart"], lifecycle.Calls);
    }

    private sealed class Verifier(bool trusted) : IAuxiliaryAuthenticodeVerifier
    {
        /// <summary>
        /// Trust also needs the file to exist, so a trusted verifier still refuses a missing
        /// launcher path.
        /// </summary>
        public bool IsTrusted(string filePath) => trusted && File.Exists(filePath);
    }

    private sealed class RecordingLifecycle : ILauncherSelfUpdateLifecycle
    {
        public List<string> Calls { get; } = [];

        public Task RequestShutdownAsync(CancellationToken cancellationToken = default)
        {
            Calls.Add("shutdown");
            return Task.CompletedTask;
        }

        public Task RestartUpdatedLauncherAsync(CancellationToken cancellationToken = default)
        {
            Calls.Add("restart");
            return Task.CompletedTask;
        }
    }
}
