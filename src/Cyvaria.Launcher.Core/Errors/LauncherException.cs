namespace Cyvaria.Launcher.Core.Errors;

/// <summary>A launcher failure with a stable code and a product-safe message.</summary>
public class LauncherException : Exception
{
    public LauncherException(LauncherErrorCode code, string message)
        : base(message)
    {
        Code = code;
    }

    public LauncherException(LauncherErrorCode code, string message, Exception innerException)
        : base(message, innerException)
    {
        Code = code;
    }

    public LauncherErrorCode Code { get; }
}

/// <summary>A path that would leave its root, or is otherwise unsafe to use.</summary>
public sealed class PathSecurityException : LauncherException
{
    public PathSecurityException(string message)
        : base(LauncherErrorCode.PathSecurity, message)
    {
    }
}
