/*
 * Maps a renderer choice to its configured executable name and turns that name into a checked full
 * path under the client folder. Resolve calls GetConfiguredFileName, joins the name onto the given
 * root through SafePath, then confirms that the file exists and is not a reparse point. Each
 * failure along the way surfaces as a LauncherException with ClientNotFound, keeping the inner
 * exception where there is one.
 */
using Cyvaria.Launcher.Core.Configuration;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.IO;

namespace Cyvaria.Launcher.Core.Client;

public sealed class ClientExecutableResolver : IClientExecutableResolver
{
    private readonly ClientExecutableOptions _options;

    public ClientExecutableResolver(ClientExecutableOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// Any renderer value other than the two named ones, such as an integer cast to the enum,
    /// throws instead of falling back to a default.
    /// </summary>
    public string GetConfiguredFileName(ClientRenderer renderer)
    {
        return renderer switch
        {
            ClientRenderer.DirectX => _options.DirectXExecutable,
            ClientRenderer.OpenGl => _options.OpenGlExecutable,
            _ => throw new LauncherException(
                LauncherErrorCode.ClientNotFound,
                "The requested client renderer is not supported.")
        };
    }

    public string Resolve(string clientRoot, ClientRenderer renderer)
    {
        string fileName = GetConfiguredFileName(renderer);

        string fullPath;
        try
        {
            fullPath = SafePath.CombineUnderRoot(clientRoot, fileName);
        }
        catch (PathSecurityException exception)
        {
            // A path rejected by SafePath gets the same ClientNotFound code as a missing file, so
            // callers can tell them apart only by message.
            throw new LauncherException(
                LauncherErrorCode.ClientNotFound,
                "The configured client executable path is not safe.",
                exception);
        }

        if (!File.Exists(fullPath))
        {
            throw new LauncherException(
                LauncherErrorCode.ClientNotFound,
                "The CYVARIA client executable was not found.");
        }

        try
        {
            // A reparse point such as a symbolic link or junction is refused even when its target
            // exists. If the file vanishes after the Exists check, the resulting
            // FileNotFoundException is an IOException and is wrapped below.
            if ((File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0)
            {
                throw new LauncherException(
                    LauncherErrorCode.ClientNotFound,
                    "The CYVARIA client executable is not a regular file.");
            }
        }
        catch (LauncherException)
        {
            // Rethrows the refusal above unchanged, so the filter below wraps only IO and access
            // errors.
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new LauncherException(
                LauncherErrorCode.ClientNotFound,
                "The CYVARIA client executable could not be accessed.",
                exception);
        }

        return fullPath;
    }
}
