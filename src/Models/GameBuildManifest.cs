/*
 * Maps the game build manifest JSON onto properties by camelCase name. ManifestClient rejects the
 * manifest unless BuildVersion, File, Sha256 and GameExecutable are non-blank and SizeBytes is
 * positive.
 */
using System.Text.Json.Serialization;

namespace ChronoCCGLauncher.Models;

public sealed class GameBuildManifest
{
    [JsonPropertyName("buildVersion")]
    public string BuildVersion { get; set; } = string.Empty;

    [JsonPropertyName("buildNumber")]
    public long BuildNumber { get; set; }

    [JsonPropertyName("displayVersion")]
    public string DisplayVersion { get; set; } = string.Empty;

    [JsonPropertyName("file")]
    public string File { get; set; } = string.Empty;

    [JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("gameExecutable")]
    public string GameExecutable { get; set; } = string.Empty;

    [JsonPropertyName("uploadedAtUtc")]
    public string UploadedAtUtc { get; set; } = string.Empty;
}
