/*
 * Checks that profile migration copies an old profile to the new location once, leaving the source
 * in place. It reports ClientTooOld for version 1.3.1, NothingToMigrate for 1.3.2 when no old
 * profile exists, Copied on the first run after the old profile appears, and AlreadyPresent on the
 * next run.
 */
using Cyvaria.Launcher.Core.Client;

namespace Cyvaria.Launcher.Tests.Core;

public sealed class ClientProfileMigrationTests
{
    [Fact]
    public void MigrateIfNeeded_CopiesOnceAndLeavesTheOriginal()
    {
        using TempDirectory appData = new();
        Assert.Equal(ClientProfileMigrationOutcome.ClientTooOld, ClientProfileMigration.MigrateIfNeeded(appData.Path, "1.3.1"));
        Assert.Equal(ClientProfileMigrationOutcome.NothingToMigrate, ClientProfileMigration.MigrateIfNeeded(appData.Path, "1.3.2"));

        appData.Write("OTClientV8/Cyvaria/settings/config.otml", "volume=3");

        Assert.Equal(ClientProfileMigrationOutcome.Copied, ClientProfileMigration.MigrateIfNeeded(appData.Path, "1.4.0"));
        Assert.Equal("volume=3", File.ReadAllText(appData.Combine("Cyvaria", "Cyvaria", "settings", "config.otml")));
        // The original under the old folder still exists after the copy.
        Assert.True(File.Exists(appData.Combine("OTClientV8", "Cyvaria", "settings", "config.otml")));
        Assert.Equal(ClientProfileMigrationOutcome.AlreadyPresent, ClientProfileMigration.MigrateIfNeeded(appData.Path, "1.4.0"));
    }
}
