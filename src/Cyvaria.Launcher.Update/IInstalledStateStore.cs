/*
 * Contract for loading, saving and deleting installed state; GetRecoveryManifest defaults to the
 * loaded envelope, or null.
 */
namespace Cyvaria.Launcher.Update
{
    public interface IInstalledStateStore
    {
        InstalledState? Load();

        void Save(InstalledState state);

        void Delete();

        string? GetRecoveryManifest()
        {
            return Load()?.ManifestEnvelope;
        }
    }
}
