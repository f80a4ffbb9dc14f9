/*
 * Exercises LauncherCompositionRoot as the launcher starts it. CreateDefault reads
 * appsettings.local.json beside the test assembly, which LauncherSettings writes and deletes, so
 * these tests share one collection and run one at a time rather than overwriting each other's
 * file. The tests cover a default start with updates off, a staging start refused without its
 * pinned key, and a real client process started through the composed launcher.
 */
using Cyvaria.Launcher.App.Composition;
using Cyvaria.Launcher.Core.Client;
using Cyvaria.Launcher.Core.Diagnostics;
using Cyvaria.Launcher.Presentation.Composition;
using Cyvaria.Launcher.Update;

namespace Cyvaria.Launcher.Tests.Presentation;

/// <summary>Jobs 1 and 6: the launcher's start with updates off.</summary>
[Collection(LauncherSettings.Collection)]
public sealed class CompositionRootTests : IDisposable
{
    private readonly TempDirectory _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void CreateDefault_ReadsTheSettingsAndComposesTheLauncherWithUpdatesOff()
    {
        using LauncherSettings settings = new(new { dataRoot = _temp.Combine("data") });

        using (LauncherCompositionRoot root = LauncherCompositionRoot.CreateDefault())
        {
            Assert.Equal(UpdateCompositionStatus.Disabled, root.UpdateStatus);
            Assert.IsType<StubUpdateService>(root.UpdateService);
            Assert.Null(root.UpdateOrchestrator);
            Assert.False(root.SelfUpdate.IsEnabled);
            // Composition creates the client and state folders under the configured data root.
            Assert.True(Directory.Exists(root.Paths.ClientRoot) && Directory.Exists(root.Paths.StateRoot));
            root.Logger.Log(LogLevel.Information, "composition test entry");
        }

        // The log is read only after the using block has disposed the root. Exactly one file is
        // expected under data/Logs.
        string log = Assert.Single(Directory.GetFiles(_temp.Combine("data", "Logs")));
        Assert.Contains("composition test entry", File.ReadAllText(log));
    }

    [Fact]
    public void CreateStaging_RefusesToStartWithoutThePinnedLabKey()
    {
        try
        {
            // CreateStaging is passed as a method group, and any IOException subtype satisfies
            // ThrowsAny.
            Assert.ThrowsAny<IOException>(LauncherCompositionRoot.CreateStaging);
        }
        finally
        {
            // Directory.Delete throws if the folder is absent, so this cleanup expects the staging
            // attempt to have created Staging beside the assembly.
            Directory.Delete(Path.Combine(AppContext.BaseDirectory, "Staging"), recursive: true);
        }
    }

    [Fact]
    public async Task ClientLauncher_StartsTheLocalClient()
    {
        using LauncherSettings settings = new(new { dataRoot = _temp.Combine("data") });
        using LauncherCompositionRoot root = LauncherCompositionRoot.CreateDefault();
        string client = Path.Combine(root.Paths.ClientRoot, "Cyvaria_DX.exe");
        // A shell script stands in for the executable and writes its arguments to started.txt in
        // its working directory. SetUnixFileMode makes this test Unix-only.
        File.WriteAllText(client, "#!/bin/sh\necho \"$@\" > started.txt\n");
        File.SetUnixFileMode(client, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        ClientLaunchResult result = root.ClientLauncher.Launch(new ClientLaunchRequest(ClientRenderer.DirectX, ["--profile=test"]));

        Assert.True(result.Started);
        string started = Path.Combine(root.Paths.ClientRoot, "started.txt");
        // The process runs on its own, so the test polls up to 100 times at 50 ms, about 5
        // seconds, for the output file.
        for (int wait = 0; wait < 100 && !File.Exists(started); wait++)
        {
            await Task.Delay(50);
        }

        Assert.Contains("--profile=test", File.ReadAllText(started));
    }
}
