/*
 * Tests the planner that compares a manifest with the install receipt and the files on disk, and
 * the download service that answers disabled. The planner test expects install, update and skip in
 * manifest order, with two files to write. Another test expects a manifest for any channel other
 * than local to be refused.
 */
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Update;

namespace Cyvaria.Launcher.Tests.Update;

/// <summary>Jobs 12 and 13: the legacy local-channel planner and the disabled download service.</summary>
public sealed class LocalUpdateTests
{
    private static UpdateManifest Manifest(string channel = "local") => new()
    {
        Channel = channel,
        Version = "1.1.0",
        ReleasedAtUtc = TestManifests.Now,
        Files =
        [
            new ManifestFileEntry { Path = "new.dll", SizeBytes = 3, Sha256 = TestManifests.Sha256("new"u8.ToArray()) },
            new ManifestFileEntry { Path = "bin/changed.dll", SizeBytes = 3, Sha256 = TestManifests.Sha256("two"u8.ToArray()) },
            new ManifestFileEntry { Path = "bin/same.dll", SizeBytes = 4, Sha256 = TestManifests.Sha256("same"u8.ToArray()) }
        ]
    };

    [Fact]
    public void CreatePlan_InstallsUpdatesAndSkipsByTheReceipt()
    {
        using TempDirectory client = new();
        // Disk and receipt hold "one" for changed.dll while the manifest wants "two", so it is
        // updated. same.dll matches and is skipped, and new.dll is absent, so it is installed.
        client.Write("bin/changed.dll", "one");
        client.Write("bin/same.dll", "same");
        InstalledState receipt = new()
        {
            Files =
            [
                new InstalledFile { Path = "bin/changed.dll", SizeBytes = 3, Sha256 = TestManifests.Sha256("one"u8.ToArray()) },
                new InstalledFile { Path = "bin/same.dll", SizeBytes = 4, Sha256 = TestManifests.Sha256("same"u8.ToArray()) }
            ]
        };

        UpdatePlan plan = new UpdatePlanner().CreatePlan(Manifest(), receipt, client.Path);

        Assert.Equal(
            [UpdatePlanAction.Install, UpdatePlanAction.Update, UpdatePlanAction.Skip],
            plan.Items.Select(item => item.Action));
        Assert.Equal(2, plan.FilesToWrite);
    }

    [Fact]
    public void CreatePlan_RefusesAnotherChannel()
    {
        using TempDirectory client = new();
        LauncherException exception = Assert.Throws<LauncherException>(
            () => new UpdatePlanner().CreatePlan(Manifest("production"), null!, client.Path));
        Assert.Equal(LauncherErrorCode.ManifestInvalid, exception.Code);
    }

    [Fact]
    public async Task DisabledDownloadService_AnswersDisabledAndWritesNothing()
    {
        using TempDirectory temp = new();
        string destination = temp.Combine("file.dll");

        DownloadResult result = await new DisabledDownloadService().DownloadAsync(
            new DownloadRequest("https://updates.cyvaria.test/file.dll", destination, new string('a', 64), 1));

        Assert.Equal(DownloadOutcome.Disabled, result.Outcome);
        Assert.False(File.Exists(destination));
    }
}
