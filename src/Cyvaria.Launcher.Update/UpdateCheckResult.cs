namespace Cyvaria.Launcher.Update;

/// <summary>The result of an update check, with the manifest and plan when an update is available.</summary>
public sealed record UpdateCheckResult(UpdateCheckStatus Status, string Message, UpdateManifest? Manifest = null, UpdatePlan? Plan = null)
{
    /// <summary>
    /// Only UpdateAvailable counts; Manifest and Plan default to null when not passed.
    /// </summary>
    public bool HasUpdate => Status == UpdateCheckStatus.UpdateAvailable;
}
