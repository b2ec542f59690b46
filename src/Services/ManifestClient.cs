/*
 * Fetches the game and launcher manifests from fixed keys under the configured CDN base and checks
 * their required fields. It throws InvalidOperationException for invalid JSON or missing values,
 * while network errors from HttpClient reach the caller. Manifest URLs carry a cache-busting
 * query, but download URLs from BuildDownloadUrl do not. All instances share one static
 * HttpClient, which has a 30-second timeout and a versioned User-Agent.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using ChronoCCGLauncher.Configuration;
using ChronoCCGLauncher.Models;

namespace ChronoCCGLauncher.Services;

public sealed class ManifestClient
{
    private const int ManifestTimeoutSeconds = 30;

    private const string CacheBusterParameterName = "cb";

    private const string GameManifestKey = "GameBuilds/Current/latest.json";

    private const string LauncherManifestKey = "Launcher/Current/latest.json";

    /// <summary>
    /// The client is static, so every ManifestClient reuses one client and its connections.
    /// </summary>
    private static readonly HttpClient ManifestHttpClient = CreateHttpClient();

    private readonly LauncherConfiguration _configuration;

    public ManifestClient(LauncherConfiguration configuration)
    {
        _configuration = configuration;
    }

    public async Task<GameBuildManifest> GetGameManifestAsync()
    {
        LogService.Info("Fetching the game manifest.");
        string json = await ManifestHttpClient.GetStringAsync(BuildManifestUrl(GameManifestKey));
        GameBuildManifest manifest = DeserializeManifest<GameBuildManifest>(json, "game manifest");
        // manifest is null when the body is the JSON literal null, even though DeserializeManifest
        // declares a non-null return type.
        if (manifest == null ||
            string.IsNullOrWhiteSpace(manifest.BuildVersion) ||
            string.IsNullOrWhiteSpace(manifest.File) ||
            string.IsNullOrWhiteSpace(manifest.Sha256) ||
            string.IsNullOrWhiteSpace(manifest.GameExecutable) ||
            manifest.SizeBytes <= 0)
        {
            throw new InvalidOperationException("The game manifest is missing required fields.");
        }

        LogService.Info(
            $"Game manifest: buildVersion={manifest.BuildVersion}, displayVersion={manifest.DisplayVersion}, sizeBytes={manifest.SizeBytes}.");
        return manifest;
    }

    public async Task<LauncherUpdateManifest> GetLauncherManifestAsync()
    {
        LogService.Info("Fetching the launcher manifest.");
        string json = await ManifestHttpClient.GetStringAsync(BuildManifestUrl(LauncherManifestKey));
        LauncherUpdateManifest manifest = DeserializeManifest<LauncherUpdateManifest>(json, "launcher manifest");
        if (manifest == null ||
            string.IsNullOrWhiteSpace(manifest.LauncherVersion) ||
            string.IsNullOrWhiteSpace(manifest.File) ||
            string.IsNullOrWhiteSpace(manifest.Sha256) ||
            manifest.SizeBytes <= 0)
        {
            throw new InvalidOperationException("The launcher manifest is missing required fields.");
        }

        LogService.Info("Launcher manifest: launcherVersion=" + manifest.LauncherVersion + ".");
        return manifest;
    }

    /// <summary>
    /// Joins the base and the key with one slash, which relies on Load having stripped trailing
    /// slashes from the base.
    /// </summary>
    public string BuildDownloadUrl(string bucketKey)
    {
        return _configuration.CdnBaseUrl + "/" + bucketKey;
    }

    private string BuildManifestUrl(string bucketKey)
    {
        // The cb value is the current Unix time in seconds, so requests made in different seconds
        // use different URLs and an intermediate cache cannot return a stale copy.
        return $"{_configuration.CdnBaseUrl}/{bucketKey}?{CacheBusterParameterName}={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
    }

    private static TManifest DeserializeManifest<TManifest>(string json, string manifestDescription) where TManifest : class
    {
        try
        {
            return JsonSerializer.Deserialize<TManifest>(json)!;
        }
        catch (JsonException exc)
        {
            throw new InvalidOperationException("The " + manifestDescription + " is not valid JSON: " + exc.Message);
        }
    }

    private static HttpClient CreateHttpClient()
    {
        // The timeout applies to each whole request made through this shared client.
        HttpClient client = new() { Timeout = TimeSpan.FromSeconds(ManifestTimeoutSeconds) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ChronoCCGLauncher/" + LauncherVersion.Full);
        return client;
    }
}
