using System.Text.Json;
using Cyvaria.Launcher.Presentation.Updates;

namespace Cyvaria.Launcher.Tests.Presentation;

/// <summary>Writes <c>appsettings.local.json</c> beside the test assembly, where CreateDefault reads it, and removes it.</summary>
public sealed class LauncherSettings : IDisposable
{
    /// <summary>
    /// Tests in this collection share one settings file, so xUnit runs them one after another.
    /// </summary>
    public const string Collection = "appsettings.local.json beside the test assembly";
    private static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.local.json");

    public LauncherSettings(object settings) => File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));

    public void Dispose() => File.Delete(SettingsPath);
}

/// <summary>Runs view-model updates on the calling thread.</summary>
public sealed class InlineDispatcher : IUpdateUiDispatcher
{
    /// <summary>
    /// This always claims the UI thread, so posted work runs inline and the view model is settled
    /// when an await returns.
    /// </summary>
    public bool CheckAccess() => true;

    public void Post(Action action) => action();
}
