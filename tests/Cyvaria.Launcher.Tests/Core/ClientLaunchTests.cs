/*
 * Tests client launching against a temp data and install root. Each Launcher call builds a fresh
 * resolver and authorization policy over the shared coordinator. RecordingStarter records the
 * ProcessStartInfo instead of starting anything, so tests can check the file name, working
 * directory and argument list. A refusal surfaces as a LauncherException whose Code is asserted.
 */
using System.Diagnostics;
using Cyvaria.Launcher.Core.Client;
using Cyvaria.Launcher.Core.Configuration;
using Cyvaria.Launcher.Core.Diagnostics;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.IO;

namespace Cyvaria.Launcher.Tests.Core;

public sealed class ClientLaunchTests : IDisposable
{
    private readonly TempDirectory _temp = new();
    private readonly AppPaths _paths;
    private readonly RecordingStarter _starter = new();
    /// <summary>
    /// One coordinator is shared by every policy built in a test and is disposed with the fixture.
    /// </summary>
    private readonly ClientOperationCoordinator _coordinator = new();

    public ClientLaunchTests()
    {
        // EnsureDirectories creates the client folder that WriteClient writes into.
        _paths = new AppPaths(_temp.Combine("data"), _temp.Combine("install"));
        _paths.EnsureDirectories();
    }

    public void Dispose()
    {
        _coordinator.Dispose();
        _temp.Dispose();
    }

    private ClientProcessLauncher Launcher(LauncherOptions options)
    {
        ClientExecutableResolver resolver = new(options.Client);
        LaunchAuthorizationPolicy policy = new(
            options, _paths, resolver, new BasicClientIntegrityVerifier(), _coordinator);
        return new ClientProcessLauncher(options, _paths, resolver, _starter, new NullLogger(), policy);
    }

    /// <summary>
    /// Defaults are launch enabled, channel "local" and no extra arguments. Each test overrides
    /// only the value it is checking.
    /// </summary>
    private static LauncherOptions Options(
        bool enableClientLaunch = true, string channel = "local", params string[] arguments) =>
        new()
        {
            EnableClientLaunch = enableClientLaunch,
            Channel = channel,
            Client = new ClientExecutableOptions { AdditionalArguments = arguments }
        };

    /// <summary>
    /// The default content is non-empty; an empty file is what makes the integrity check refuse at
    /// 191.
    /// </summary>
    private void WriteClient(string name, string content = "MZ") =>
        File.WriteAllText(Path.Combine(_paths.ClientRoot, name), content);

    [Fact]
    public void Launch_StartsTheClientWithConfiguredAndRequestedArguments()
    {
        WriteClient("Cyvaria_DX.exe");

        ClientLaunchResult result = Launcher(Options(arguments: "--configured"))
            .Launch(new ClientLaunchRequest(ClientRenderer.DirectX, ["--requested"]));

        Assert.True(result.Started);
        ProcessStartInfo started = Assert.Single(_starter.Started);
        Assert.Equal(Path.Combine(_paths.ClientRoot, "Cyvaria_DX.exe"), started.FileName);
        Assert.Equal(_paths.ClientRoot, started.WorkingDirectory);
        // Configured arguments come first and requested ones are appended after them.
        Assert.Equal(["--configured", "--requested"], started.ArgumentList);
    }

    [Fact]
    public void Launch_IsRefusedWithItsCode()
    {
        WriteClient("Cyvaria_DX.exe");
        ClientLaunchRequest request = new(ClientRenderer.DirectX);

        // In order: launch switched off, a channel the policy refuses, an OpenGL request when only
        // the DirectX executable exists (an explicit renderer request does not fall back), and an
        // argument containing a newline.
        AssertRefused(LauncherErrorCode.ClientLaunchDisabled, Options(enableClientLaunch: false), request);
        AssertRefused(LauncherErrorCode.ConfigurationInvalid, Options(channel: "staging"), request);
        AssertRefused(LauncherErrorCode.ClientNotFound, Options(), new ClientLaunchRequest(ClientRenderer.OpenGl));
        AssertRefused(LauncherErrorCode.ClientLaunchFailed, Options(arguments: "a\nb"), request);

        // Emptying the same executable turns an allowed launch into IntegrityFailure.
        WriteClient("Cyvaria_DX.exe", string.Empty);
        AssertRefused(LauncherErrorCode.IntegrityFailure, Options(), request);
        // None of the refused attempts reached the process starter.
        Assert.Empty(_starter.Started);
    }

    [Fact]
    public void Evaluate_FallsBackToTheOtherRendererOnlyWhenThePreferredIsMissing()
    {
        LauncherOptions options = Options();
        LaunchAuthorizationPolicy policy = new(
            options, _paths, new ClientExecutableResolver(options.Client),
            new BasicClientIntegrityVerifier(), _coordinator);

        // With no executable at all, Evaluate reports ClientNotFound. After only the OpenGL
        // executable is written, the same policy allows the launch with no request given.
        Assert.Equal(LauncherErrorCode.ClientNotFound, policy.Evaluate().ErrorCode);
        WriteClient("Cyvaria_GL.exe");
        Assert.True(policy.Evaluate().IsAllowed);
    }

    private void AssertRefused(LauncherErrorCode expected, LauncherOptions options, ClientLaunchRequest request)
    {
        // A new launcher is built from the given options on every call, so the cases do not share
        // resolver or policy state.
        LauncherException exception = Assert.Throws<LauncherException>(() => Launcher(options).Launch(request));
        Assert.Equal(expected, exception.Code);
    }

    private sealed class RecordingStarter : IProcessStarter
    {
        public List<ProcessStartInfo> Started { get; } = [];

        public IStartedProcess Start(ProcessStartInfo startInfo)
        {
            Started.Add(startInfo);
            // Returns a fixed id without starting a process.
            return new StartedProcess(4242);
        }

        private sealed record StartedProcess(int Id) : IStartedProcess;
    }
}

/// <summary>A logger that drops every entry.</summary>
public sealed class NullLogger : ILauncherLogger
{
    public void Log(LogLevel level, string message, Exception? exception = null,
        IReadOnlyDictionary<string, object?>? properties = null)
    {
    }
}
