using Cyvaria.Launcher.App.Composition;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.Instance;
using Cyvaria.Launcher.Core.IO;
using Cyvaria.Launcher.Update;

namespace Cyvaria.Launcher.App;

/// <summary>The launcher's start: one instance, the composition root, the self-update check, then the window.</summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        using LockFileSingleInstanceGuard guard = new(Path.Combine(AppPaths.GetDefaultDataRoot(), "launcher.lock"));
        // A second instance exits with 0 while another instance holds the lock file.
        if (!guard.TryAcquire())
        {
            return 0;
        }

        LauncherCompositionRoot root = args.Contains("--staging")
            ? LauncherCompositionRoot.CreateStaging()
            : LauncherCompositionRoot.CreateDefault();
        // The healthy start is confirmed before the update check, so a freshly updated launcher
        // records it even if it hands off again.
        root.SelfUpdate.ConfirmStartup(args);
        try
        {
            AuthenticatedManifest? launcherUpdate = root.SelfUpdate.CheckAsync().GetAwaiter().GetResult();
            if (launcherUpdate is not null)
            {
                // The updater replaces the launcher files once this process has exited.
                root.SelfUpdate.StartHandoff(launcherUpdate);
                // The root is released before exiting, and no window is created.
                root.Dispose();
                return 0;
            }
        }
        catch (LauncherException exception)
        {
            // A failed launcher self-update leaves the current launcher in use.
            root.ErrorHandler.Handle(exception, "launcher self-update");
        }

        System.Windows.Application application = new();
        return application.Run(new LauncherWindow(root));
    }
}
