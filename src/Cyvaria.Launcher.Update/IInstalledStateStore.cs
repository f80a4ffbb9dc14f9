namespace Cyvaria.Launcher.Update
{
    public interface IInstalledStateStore
    {
        InstalledState? Load();

        void Save(InstalledState state);

        string? GetRecoveryManifest()
        {
            return Load()?.ManifestEnvelope;
        }
    }
}
