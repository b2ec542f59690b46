/*
 * Reads the launcher settings from appsettings.json in the application's base directory and stops
 * the run early if something is wrong. Load throws InvalidOperationException when the file is
 * missing, when it is not valid JSON, or when CdnBaseUrl is not an absolute http or https URL.
 */
using System;
using System.IO;
using System.Text.Json;

namespace ChronoCCGLauncher.Configuration;

public sealed class LauncherConfiguration
{
    public string CdnBaseUrl { get; set; } = string.Empty;

    public static LauncherConfiguration Load()
    {
        string configurationFilePath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (!File.Exists(configurationFilePath))
        {
            throw new InvalidOperationException("Missing configuration file: " + configurationFilePath);
        }

        string json = File.ReadAllText(configurationFilePath);
        LauncherConfiguration configuration;
        try
        {
            configuration = JsonSerializer.Deserialize<LauncherConfiguration>(json)!;
        }
        catch (JsonException exc)
        {
            throw new InvalidOperationException("appsettings.json is not valid JSON: " + exc.Message);
        }

        // A body that is the JSON literal null deserializes to null, so that case is checked here
        // together with the URL rules.
        if (configuration == null || !Uri.TryCreate(configuration.CdnBaseUrl, UriKind.Absolute, out Uri? cdnUri) ||
            (cdnUri.Scheme != Uri.UriSchemeHttp && cdnUri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException("appsettings.json must contain an absolute http(s) CdnBaseUrl.");
        }

        // Trailing slashes are stripped because ManifestClient joins the base and a key with a
        // single "/".
        configuration.CdnBaseUrl = configuration.CdnBaseUrl.TrimEnd('/');
        return configuration;
    }
}
