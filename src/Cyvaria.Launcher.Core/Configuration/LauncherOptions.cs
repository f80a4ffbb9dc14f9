using Cyvaria.Launcher.Core.Client;
using Cyvaria.Launcher.Core.Diagnostics;

namespace Cyvaria.Launcher.Core.Configuration;

/// <summary>The launcher settings read from <c>appsettings.local.json</c>; the defaults keep updates off.</summary>
public sealed class LauncherOptions
{
    public string ProductName { get; init; } = "CYVARIA Launcher";
    public string Slogan { get; init; } = string.Empty;
    public string Channel { get; init; } = "local";
    public string LauncherVersion { get; init; } = "0.1.0";
    public string? DataRoot { get; init; }
    public bool EnableUpdates { get; init; }
    public bool EnableClientLaunch { get; init; } = true;
    public bool EnableHomologationClientLaunch { get; init; } = true;
    public bool AllowUnsignedLocalManifest { get; init; }
    public string? ManifestUri { get; init; }
    public string? LauncherManifestUri { get; init; }
    public IReadOnlyList<string> ManifestTrustedHosts { get; init; } = [];
    public int ManifestTimeoutSeconds { get; init; } = 30;
    public int ManifestMaxAttempts { get; init; } = 3;
    public int ManifestMaxRedirects { get; init; } = 2;
    public long ManifestMaxResponseBytes { get; init; } = 1024 * 1024;
    public string? UpdateDownloadBaseUri { get; init; }
    public bool ContentAddressedDownloads { get; init; }
    public LogLevel MinimumLogLevel { get; init; } = LogLevel.Information;
    public int LogRetentionDays { get; init; } = 14;
    public GameStartBehavior GameStartBehavior { get; init; } = GameStartBehavior.KeepOpen;
    public ClientExecutableOptions Client { get; init; } = new();
}

/// <summary>The client executables the launcher may start.</summary>
public sealed class ClientExecutableOptions
{
    public string DirectXExecutable { get; init; } = "Cyvaria_DX.exe";
    public string OpenGlExecutable { get; init; } = "Cyvaria_GL.exe";
    public ClientRenderer PreferredRenderer { get; init; } = ClientRenderer.DirectX;
    public IReadOnlyList<string> AdditionalArguments { get; init; } = [];
}
