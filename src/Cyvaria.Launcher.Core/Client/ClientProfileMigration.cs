/*
 * Decides which profile folder under the application data directory a given client version reads.
 * When the installed client is new enough, it copies an existing profile from the older location
 * to the newer one. MigrateIfNeeded checks, in order, the version, whether the new folder already
 * exists and whether the old one exists, returning an outcome for each early exit. The copy is
 * built in a hidden staging folder beside the destination and then renamed into place, so the
 * destination never appears half copied.
 */
namespace Cyvaria.Launcher.Core.Client;

public enum ClientProfileMigrationOutcome
{
    ClientTooOld,
    AlreadyPresent,
    NothingToMigrate,
    Copied
}

/// <summary>
/// Copies a player's configuration from OTClient V8's shared folder into CYVARIA's own.
/// </summary>
public static class ClientProfileMigration
{
    /// <summary>
    /// The first client version that looks in <c>%APPDATA%\Dravok\Cyvaria</c>. Older
    /// clients only read the folder they always used, so their configuration stays put.
    /// </summary>
    public static readonly Version FirstVersionWithOwnFolder = new(1, 3, 2);

    public static string OldProfileFolder(string appData) =>
        Path.Combine(appData, "OTClientV8", "Cyvaria");

    public static string NewProfileFolder(string appData) =>
        Path.Combine(appData, "Cyvaria", "Cyvaria");

    public static string ProfileFolderFor(string appData, string? installedClientVersion) =>
        UsesOwnFolder(installedClientVersion)
            ? NewProfileFolder(appData)
            : OldProfileFolder(appData);

    /// <summary>
    /// Version.TryParse fails on null, malformed text or text without at least a major and minor
    /// part, and the old folder is then used. Example: "1.3.2" and "1.4" pass, while "1.3" parses
    /// with no build number, compares below 1.3.2 and fails.
    /// </summary>
    public static bool UsesOwnFolder(string? installedClientVersion) =>
        Version.TryParse(installedClientVersion, out Version? version)
        && version >= FirstVersionWithOwnFolder;

    /// <summary>
    /// Copies the profile into its own folder, leaving the original untouched.
    /// </summary>
    public static ClientProfileMigrationOutcome MigrateIfNeeded(
        string appData,
        string? installedClientVersion)
    {
        if (string.IsNullOrWhiteSpace(appData))
        {
            throw new ArgumentException("The application data folder is required.", nameof(appData));
        }

        if (!UsesOwnFolder(installedClientVersion))
        {
            return ClientProfileMigrationOutcome.ClientTooOld;
        }

        string destination = NewProfileFolder(appData);
        // An existing destination is never merged into or overwritten, so running this again after
        // a copy returns AlreadyPresent.
        if (Directory.Exists(destination))
        {
            return ClientProfileMigrationOutcome.AlreadyPresent;
        }

        string source = OldProfileFolder(appData);
        if (!Directory.Exists(source))
        {
            return ClientProfileMigrationOutcome.NothingToMigrate;
        }

        string parent = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(parent);

        // Staging sits in the destination's own parent, so the final Move is a rename within one
        // directory. The random suffix keeps concurrent runs from sharing a staging folder.
        string staging = Path.Combine(parent, $".Cyvaria.migrating-{Guid.NewGuid():N}");
        try
        {
            CopyDirectory(source, staging);
            Directory.Move(staging, destination);
        }
        finally
        {
            // After a successful Move the staging path no longer exists. It remains only if the
            // copy or the move threw, for example because the destination appeared after the check
            // above; it is then removed and the exception still propagates.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }
        }

        return ClientProfileMigrationOutcome.Copied;
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);

        foreach (string path in Directory.EnumerateFiles(source))
        {
            FileInfo file = new(path);
            // Files and folders that are reparse points are skipped rather than followed, so links
            // are not copied and the recursion does not leave the source tree. overwrite: false
            // cannot clash here because the staging tree is new.
            if ((file.Attributes & FileAttributes.ReparsePoint) == 0)
            {
                File.Copy(path, Path.Combine(destination, file.Name), overwrite: false);
            }
        }

        foreach (string path in Directory.EnumerateDirectories(source))
        {
            DirectoryInfo directory = new(path);
            if ((directory.Attributes & FileAttributes.ReparsePoint) == 0)
            {
                CopyDirectory(path, Path.Combine(destination, directory.Name));
            }
        }
    }
}
