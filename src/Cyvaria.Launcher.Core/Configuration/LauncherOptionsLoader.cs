using System.Text.Json;
using System.Text.Json.Serialization;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.IO;

namespace Cyvaria.Launcher.Core.Configuration;

/// <summary>Reads the launcher settings; a missing file gives the defaults.</summary>
public sealed class LauncherOptionsLoader
{
    private const int MaxSettingsBytes = 64 * 1024;
    private static readonly string[] KnownChannels = ["local", "staging", "production"];

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false) }
    };

    public LauncherOptions Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!File.Exists(path))
        {
            return new LauncherOptions();
        }

        LauncherOptions? options;
        try
        {
            options = JsonSerializer.Deserialize<LauncherOptions>(
                BoundedJsonFile.Read(path, MaxSettingsBytes),
                SerializerOptions);
        }
        catch (JsonException exception)
        {
            throw Invalid("The launcher settings file is not valid.", exception);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new LauncherException(
                LauncherErrorCode.IoFailure,
                "The launcher settings file could not be read.",
                exception);
        }

        if (options is null || options.Client is null || options.ManifestTrustedHosts is null
            || !KnownChannels.Contains(options.Channel))
        {
            throw Invalid("The launcher settings name an unknown channel or miss a required section.", null);
        }

        return options;
    }

    private static LauncherException Invalid(string message, Exception? inner) =>
        inner is null
            ? new LauncherException(LauncherErrorCode.ConfigurationInvalid, message)
            : new LauncherException(LauncherErrorCode.ConfigurationInvalid, message, inner);
}
