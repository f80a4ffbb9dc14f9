/*
 * Starts the game client as a separate process once an authorization policy has approved it.
 * Launch takes a lease from the policy, asks the policy to evaluate the request, resolves the
 * executable, assembles validated arguments and hands a ProcessStartInfo to an IProcessStarter.
 * The lease is held until the process has been started and is then released. The starter interface
 * lets the real Process.Start be replaced, and only the new process's id is kept.
 */
using System.Diagnostics;
using Cyvaria.Launcher.Core.Configuration;
using Cyvaria.Launcher.Core.Diagnostics;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.IO;

namespace Cyvaria.Launcher.Core.Client;

/// <summary>
/// AdditionalArguments are appended after the arguments from configuration; null means none.
/// </summary>
public sealed record ClientLaunchRequest(
    ClientRenderer Renderer,
    IReadOnlyList<string>? AdditionalArguments = null);

public sealed record ClientLaunchResult(bool Started, int? ProcessId);

public interface IClientProcessLauncher
{
    ClientLaunchResult Launch(ClientLaunchRequest request);
}

public interface IClientExecutableResolver
{
    string GetConfiguredFileName(ClientRenderer renderer);
    string Resolve(string clientRoot, ClientRenderer renderer);
}

public interface IProcessStarter
{
    IStartedProcess Start(ProcessStartInfo startInfo);
}

public interface IStartedProcess
{
    int Id { get; }
}

public sealed class SystemProcessStarter : IProcessStarter
{
    /// <summary>
    /// Wraps Process.Start. A null result, an InvalidOperationException and a Win32Exception all
    /// become ClientLaunchFailed, while exceptions of any other type pass through unwrapped.
    /// </summary>
    public IStartedProcess Start(ProcessStartInfo startInfo)
    {
        ArgumentNullException.ThrowIfNull(startInfo);

        try
        {
            using Process? process = Process.Start(startInfo);
            if (process is null)
            {
                throw new LauncherException(
                    LauncherErrorCode.ClientLaunchFailed,
                    "The CYVARIA client process could not be started.");
            }

            // The Process object is disposed when this method returns, so only its id is copied
            // out; the child process itself keeps running.
            return new StartedProcess(process.Id);
        }
        catch (LauncherException)
        {
            throw;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            throw new LauncherException(
                LauncherErrorCode.ClientLaunchFailed,
                "The CYVARIA client could not be started.",
                exception);
        }
    }

    private sealed record StartedProcess(int Id) : IStartedProcess;
}

public sealed class ClientProcessLauncher : IClientProcessLauncher
{
    private readonly LauncherOptions _options;
    private readonly IAppPaths _paths;
    private readonly IClientExecutableResolver _executableResolver;
    private readonly IProcessStarter _processStarter;
    private readonly ILauncherLogger _logger;
    private readonly ILaunchAuthorizationPolicy _authorizationPolicy;

    public ClientProcessLauncher(
        LauncherOptions options,
        IAppPaths paths,
        IClientExecutableResolver executableResolver,
        IProcessStarter processStarter,
        ILauncherLogger logger)
        : this(options, paths, executableResolver, processStarter, logger,
            CreateDefaultPolicy(options, paths, executableResolver))
    {
    }

    public ClientProcessLauncher(
        LauncherOptions options,
        IAppPaths paths,
        IClientExecutableResolver executableResolver,
        IProcessStarter processStarter,
        ILauncherLogger logger,
        ILaunchAuthorizationPolicy authorizationPolicy)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _executableResolver = executableResolver ?? throw new ArgumentNullException(nameof(executableResolver));
        _processStarter = processStarter ?? throw new ArgumentNullException(nameof(processStarter));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _authorizationPolicy = authorizationPolicy
            ?? throw new ArgumentNullException(nameof(authorizationPolicy));
    }

    /// <summary>
    /// Each launcher built this way gets its own coordinator and no update state. Launches are
    /// therefore serialized only through this policy, and Evaluate denies whenever EnableUpdates is
    /// on.
    /// </summary>
    private static ILaunchAuthorizationPolicy CreateDefaultPolicy(
        LauncherOptions options,
        IAppPaths paths,
        IClientExecutableResolver executableResolver)
    {
        return new LaunchAuthorizationPolicy(
            options,
            paths,
            executableResolver,
            new BasicClientIntegrityVerifier(),
            new ClientOperationCoordinator());
    }

    public ClientLaunchResult Launch(ClientLaunchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The lease is taken before evaluation, so no second launch can slip in between the checks
        // and the process start. Failing to get it is reported at once as ClientLaunchDisabled
        // instead of waiting.
        if (!_authorizationPolicy.TryAcquireLaunch(out IDisposable? lease))
        {
            throw new LauncherException(
                LauncherErrorCode.ClientLaunchDisabled,
                "Another client launch or update operation is already in progress.");
        }

        // Disposing the lease releases the gate on every exit path, including the exceptions
        // thrown below.
        using (lease)
        {
            LaunchAuthorizationResult authorization = _authorizationPolicy.Evaluate(request);
            if (!authorization.IsAllowed)
            {
                throw new LauncherException(authorization.ErrorCode, authorization.Reason);
            }

            // The path is resolved again here, separately from the resolution inside Evaluate, and
            // this second result is the one that is started.
            string executablePath = _executableResolver.Resolve(
                _paths.ClientRoot,
                request.Renderer);

            // With UseShellExecute false the file is run directly, and the client folder is its
            // working directory.
            ProcessStartInfo startInfo = new()
            {
                FileName = executablePath,
                WorkingDirectory = _paths.ClientRoot,
                UseShellExecute = false,
                CreateNoWindow = false
            };

            // Each entry goes into ArgumentList as its own argument, so no quoting or escaping is
            // built by hand.
            foreach (string argument in BuildArguments(request))
            {
                startInfo.ArgumentList.Add(argument);
            }

            // If Start throws, nothing is logged and the exception leaves through the using block,
            // which releases the lease.
            IStartedProcess process = _processStarter.Start(startInfo);
            _logger.Log(
                LogLevel.Information,
                "CYVARIA client process started.",
                properties: new Dictionary<string, object?>
                {
                    ["renderer"] = request.Renderer.ToString(),
                    ["processId"] = process.Id
                });

            return new ClientLaunchResult(true, process.Id);
        }
    }

    /// <summary>
    /// Configuration arguments come first, then request arguments, each in its original order. One
    /// bad entry aborts the whole launch before any process is started.
    /// </summary>
    private IReadOnlyList<string> BuildArguments(ClientLaunchRequest request)
    {
        List<string> arguments = [];

        foreach (string argument in _options.Client.AdditionalArguments)
        {
            AddValidatedArgument(arguments, argument);
        }

        if (request.AdditionalArguments is not null)
        {
            foreach (string argument in request.AdditionalArguments)
            {
                AddValidatedArgument(arguments, argument);
            }
        }

        return arguments;
    }

    private static void AddValidatedArgument(List<string> arguments, string argument)
    {
        // Rejects null, empty and whitespace-only values, values longer than 512 characters
        // (exactly 512 passes), and any value containing NUL, carriage return or line feed.
        if (string.IsNullOrWhiteSpace(argument)
            || argument.Length > 512
            || argument.Contains('\0')
            || argument.Contains('\r')
            || argument.Contains('\n'))
        {
            throw new LauncherException(
                LauncherErrorCode.ClientLaunchFailed,
                "The client launch arguments are invalid.");
        }

        arguments.Add(argument);
    }
}
