/*
 * Tests LauncherOptionsLoader.Load. A missing file gives the defaults, and a full file maps its
 * camelCase keys onto the options, including nested client settings and enum values written as
 * names. An unaccepted channel or an unrecognised key makes the load throw LauncherException with
 * ConfigurationInvalid instead of loading partially.
 */
using Cyvaria.Launcher.Core.Client;
using Cyvaria.Launcher.Core.Configuration;
using Cyvaria.Launcher.Core.Diagnostics;
using Cyvaria.Launcher.Core.Errors;

namespace Cyvaria.Launcher.Tests.Core;

public sealed class LauncherOptionsLoaderTests
{
    [Fact]
    public void Load_WithoutAFile_GivesTheDefaults()
    {
        using TempDirectory temp = new();
        // The path does not exist; Load returns defaults rather than failing.
        LauncherOptions options = new LauncherOptionsLoader().Load(temp.Combine("appsettings.local.json"));

        // Defaults: updates off, channel "local", both client-launch switches on, and the DirectX
        // executable name shown.
        Assert.False(options.EnableUpdates);
        Assert.Equal("local", options.Channel);
        Assert.True(options.EnableClientLaunch && options.EnableHomologationClientLaunch);
        Assert.Equal("Cyvaria_DX.exe", options.Client.DirectXExecutable);
    }

    [Fact]
    public void Load_ReadsAFullFile()
    {
        using TempDirectory temp = new();
        string path = temp.Write("appsettings.local.json", """
            {
              "channel": "production",
              "enableUpdates": true,
              "manifestUri": "https://updates.cyvaria.test/client/manifest.json",
              "manifestTrustedHosts": [ "updates.cyvaria.test" ],
              "minimumLogLevel": "Warning",
              "gameStartBehavior": "Minimize",
              "client": { "preferredRenderer": "OpenGl", "additionalArguments": [ "--windowed" ] }
            }
            """);

        // "Warning", "Minimize" and "OpenGl" are read by enum name into LogLevel,
        // GameStartBehavior and ClientRenderer.
        LauncherOptions options = new LauncherOptionsLoader().Load(path);

        Assert.Equal("production", options.Channel);
        Assert.True(options.EnableUpdates);
        Assert.Equal(["updates.cyvaria.test"], options.ManifestTrustedHosts);
        Assert.Equal(LogLevel.Warning, options.MinimumLogLevel);
        Assert.Equal(GameStartBehavior.Minimize, options.GameStartBehavior);
        Assert.Equal(ClientRenderer.OpenGl, options.Client.PreferredRenderer);
        Assert.Equal(["--windowed"], options.Client.AdditionalArguments);
    }

    /// <summary>
    /// "beta" is a channel the loader refuses, and "enableUpdate" is a misspelling of
    /// "enableUpdates", so an unknown key is an error rather than being ignored.
    /// </summary>
    [Theory]
    [InlineData("""{ "channel": "beta" }""")]
    [InlineData("""{ "enableUpdate": true }""")]
    public void Load_RefusesAnInvalidFile(string json)
    {
        using TempDirectory temp = new();
        string path = temp.Write("appsettings.local.json", json);

        // Both bad files come out as LauncherException with ConfigurationInvalid, not as a JSON
        // parser exception.
        LauncherException exception = Assert.Throws<LauncherException>(() => new LauncherOptionsLoader().Load(path));
        Assert.Equal(LauncherErrorCode.ConfigurationInvalid, exception.Code);
    }
}
